/*
 * Keeps a TCP client link to a remote SECS endpoint and passes raw bytes between it and a
 * SecsDriver. OpenPort starts one background thread running Connect, which retries until the
 * socket connects, reports it through driver.addConnect and then sleeps on the auto-reset
 * waitConnect event. When Receive, either Send or available throws, it calls driver.addDisconnect,
 * clears isOpen and signals waitConnect, so the thread wakes and reconnects. ClosePort and Dispose
 * stop that thread by setting stopReconnectThread, signalling the event and joining the thread.
 * isOpen gates every I/O call, while IsConnected reports connected.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Timers;
using System.Net.NetworkInformation;
using System.Net;
using System.Threading;
using log4net;


namespace Torvonix.SECS.Driver
{
    public class SecsITcp : SecsICarrier, IDisposable
    {

        private ILog logger = LogManager.GetLogger("Torvonix.SECS.Driver");

        
        /// <summary>
        /// Read by IPAddress.Parse on every attempt, so it must be a literal IP address; a string
        /// Parse rejects makes each attempt fail and be retried forever.
        /// </summary>
        private string networkAddressRemote = "0.0.0.0";


        private int networkPortRemote;

        internal string NetworkAddressRemote
        {
            get
            {
                return networkAddressRemote;
            }
            set
            {
                networkAddressRemote = value;
            }
        }

        internal int NetworkPortRemote
        {
            get
            {
                return networkPortRemote;
            }
            set
            {
                networkPortRemote = value;
            }
        }



        /// <summary>
        /// Secs driver
        /// </summary>
        private SecsDriver driver;
        
        private Socket socket = null;


        /// <summary>
        /// tcp初始化线程
        /// </summary>
        private Thread reconnectThread = null;
        /// <summary>
        /// tcp是否连接
        /// </summary>
        private bool isOpen = false;
        /// <summary>
        /// 等待连接
        /// </summary>
        private EventWaitHandle waitConnect = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// 停止连接线程的标志位
        /// </summary>
        private bool stopReconnectThread = false;


        private bool isDisposed = false;

        /// <summary>
        /// Only stores the endpoint and driver; nothing connects until OpenPort starts the thread.
        /// </summary>
        internal SecsITcp(string address, int port, SecsDriver driver)
        {
            NetworkPortRemote = port;
            NetworkAddressRemote= address;
            this.driver = driver;
        }

        internal override bool IsConnected
        {
            get { return connected; }
        }

       


        /// <summary>
        /// The outer loop survives every reconnect and ends only when stopReconnectThread is set;
        /// the inner loop retries until one attempt succeeds.
        /// </summary>
        internal void Connect()
        {
            logger.Debug("Start SecsITcp Connect Thread");
            while (!stopReconnectThread)
            {
                while (!isOpen && !stopReconnectThread)
                {
                    try
                    {
                        logger.Debug("reconnect start !");
                        // The socket of a failed attempt or of a broken link is closed before the next one.
                        if (socket != null)
                            socket.Close();
                        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                        IPAddress ipAddress = IPAddress.Parse(networkAddressRemote);
                        
                        IPEndPoint endPoint = new IPEndPoint(ipAddress, networkPortRemote);
                        socket.Connect(endPoint);
                        // isOpen is set before driver.addConnect, so Send and Receive already pass
                        // their isOpen check when the driver is told.
                        isOpen = true;
                        driver.addConnect();
                        connected=true;
                    }
                    catch (Exception exception)
                    {
                        isOpen = false;
                        // Each failure waits 500 ms before the next attempt, so a refused port is
                        // tried about twice a second.
                        Thread.Sleep(500);
                        logger.Debug("reconnect fail");
                        connected=false;
                    }
                }

                logger.Debug("Connect completed!");

                // Because the event is auto-reset, a Set made while the thread was still retrying
                // stays pending, and this wait returns at once; the outer loop then finds isOpen
                // true and simply waits again.
                waitConnect.WaitOne();
            }
        }
        /// <summary>
        /// Starts the reconnect thread when none is running; later calls just wake it and always
        /// return true, even before the socket is connected.
        /// </summary>
        internal override bool OpenPort()
        {
            if (reconnectThread == null)
            {
                reconnectThread = new Thread(Connect);
                isOpen = false;
                stopReconnectThread = false;
                reconnectThread.Start();
            }
            waitConnect.Set();
            return true;

        }

        /// <summary>
        /// Closes the socket first and then stops the thread; each half has its own try so a
        /// failure in one still lets the other run.
        /// </summary>
        internal override void ClosePort()
        {
            //关闭连接
            try
            {
                socket.Close();
                isOpen = false;
                socket = null;
                connected = false;

            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            //关闭线程
            try
            {
                // The stop flag is set before the event is signalled, so the woken thread leaves
                // both loops instead of reconnecting the socket just closed.
                stopReconnectThread = true;
                waitConnect.Set();
                // Blocks until the thread's current attempt, including any 500 ms pause, has
                // finished.
                reconnectThread.Join();
                reconnectThread = null;
                connected = false;
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

        }

        /// <summary>
        /// Returns the byte count from Socket.Receive, or -1 when the link is down or the call
        /// threw; a throw also starts reconnection.
        /// </summary>
        internal override int Receive(byte[] b)
        {
            try
            {
                if (isOpen == true)
                    return socket.Receive(b);
                else
                    return -1;
            }
            catch (Exception e)
            {
                driver.addDisconnect();
                isOpen = false;
                waitConnect.Set();
            }
            return -1;
        }

        /// <summary>
        /// While isOpen is false the bytes are not sent and the caller gets no sign of it.
        /// </summary>
        internal override void Send(byte[] b)
        {
            try
            {
                if (isOpen == true)
                    socket.Send(b);
            }
            catch (Exception e)
            {
                driver.addDisconnect();
                isOpen = false;
                waitConnect.Set();
            }
            
        }

        /// <summary>
        /// The byte is wrapped in a one-element array, so Send(0x05) writes exactly one byte.
        /// </summary>
        internal override void Send(byte b)
        {
            try
            {
                if (isOpen == true)
                {
                    byte[] buff = new byte[1];
                    buff[0] = b;
                    socket.Send(buff);
                }
            }
            catch (Exception e)
            {
                driver.addDisconnect();
                isOpen = false;
                waitConnect.Set();
            }
            
        }

        /// <summary>
        /// Returns how many received bytes can be read without blocking, or -1 when the link is
        /// down or the query threw.
        /// </summary>
        internal override int available()
        {

            try
            {
                if (isOpen == true)
                    return socket.Available;
                else
                    return -1;
            }
            catch (Exception e)
            {
                driver.addDisconnect();
                isOpen = false;
                waitConnect.Set();
            }
            return -1;
        }



        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// isDisposed guards only the thread shutdown; the socket is closed on every call,
        /// including Dispose(false) from the finalizer.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    try
                    {
                        if (reconnectThread != null)
                        {
                            stopReconnectThread = true;
                            waitConnect.Set();
                            reconnectThread.Join();
                            reconnectThread = null;
                        }

                        driver = null;
                    }
                    catch (Exception e)
                    {
                        logger.Error(e);
                    }
                }
            }
            try
            {
                //释放非托管资源
                isOpen = false;
                socket.Close();
                socket = null;

            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            isDisposed = true;
        }

        /// <summary>
        /// Runs only when Dispose was never called, and then skips the thread shutdown and the
        /// driver release.
        /// </summary>
        ~SecsITcp()
        {
            Dispose(false);
        }
    }


}
