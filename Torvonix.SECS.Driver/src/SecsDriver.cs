/*
 * Puts a SECS link object (SecsII) behind a set of configuration properties and a group of
 * background dispatcher threads. Internal callers push incoming and outgoing primary and secondary
 * messages, connect and disconnect notices, errors, warnings and monitor text into one queue per
 * kind through the add methods. Each add method enqueues under the queue's own lock and then sets
 * an auto-reset wait handle. OpenPort starts one worker thread per queue; each worker drains its
 * queue and hands every item to each subscriber of the matching event on a new thread. ClosePort,
 * a failed open, or a disconnect outside passive HSMS stops the workers through SetClosePortState,
 * so events reach subscribers only between an OpenPort and the next close.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Threading;
using log4net;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Resources;

namespace Torvonix.SECS.Driver
{
    /// <summary>
    /// Configuration properties are plain stored fields with no validation. Only MonitorEnabled,
    /// PortState, Direction and IsConnected carry logic of their own; the rest of the class is the
    /// queue, wait-handle and thread machinery that turns link activity into events.
    /// </summary>
    public class SecsDriver : IDisposable
    {
        #region Properties

        public object Tag { get; set; }

        /// <summary>
        /// Obtained by name from log4net, so every SecsDriver writes to the same logger, including
        /// the short-lived instances that the dispatchers create to call handlers.
        /// </summary>
        private ILog logger = LogManager.GetLogger("Torvonix.SECS.Driver");

        private bool allowDuplicatedBlocks;
        public bool AllowtDuplicatedBlocks
        {
            get { return allowDuplicatedBlocks; }
            set { allowDuplicatedBlocks = value; }
        }

        private int baudRate;
        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }

        private HSMSConnectionMode connectionMode;
        public HSMSConnectionMode ConnectionMode
        {
            get { return connectionMode; }
            set { connectionMode = value; }
        }

        private long t6;
        public long T6
        {
            get { return t6; }
            set { t6 = value; }
        }

        private bool allowInterleave = true;
        public bool AllowInterleave
        {
            get { return allowInterleave; }
            set { allowInterleave = value; }
        }

        private int networkPortRemote;
        public int NetworkPortRemote
        {
            get { return networkPortRemote; }
            set { networkPortRemote = value; }
        }

        private bool allowMultipleOpen;
        public bool AllowMultipleOpen
        {
            get { return allowMultipleOpen; }
            set { allowMultipleOpen = value; }
        }

        private bool isSecsHost;
        public bool IsSecsHost
        {
            get { return isSecsHost; }
            set { isSecsHost = value; }
        }

        /// <summary>
        /// Maps the host flag to a SecsTransaction direction: true gives RecieveMessage and false
        /// gives SendMessage, returned as the enum's int value.
        /// </summary>
        internal int Direction
        {
            get
            {
                if (isSecsHost)
                    return (int)SecsTransaction.DirectionType.RecieveMessage;
                else
                    return (int)SecsTransaction.DirectionType.SendMessage;
            }
        }

        private int deviceID = 0;
        public int DeviceID
        {
            get { return deviceID; }
            set { deviceID = value; }
        }

        private string networkAddressLocal = "0.0.0.0";
        public string NetworkAddressLocal
        {
            get { return networkAddressLocal; }
            set { networkAddressLocal = value; }
        }

        private int networkPortLocal = 5000;
        public int NetworkPortLocal
        {
            get { return networkPortLocal; }
            set { networkPortLocal = value; }
        }

        /// <summary>
        /// NewTransaction looks up transactions here and Dispose disposes it, so it must be set
        /// before either one is called.
        /// </summary>
        private SecsLibrary library;
        public SecsLibrary Library
        {
            get { return library; }
            set { library = value; }
        }



        private int t1;
        public int T1
        {
            get { return t1; }
            set { t1 = value; }
        }

        private int t2;
        public int T2
        {
            get { return t2; }
            set { t2 = value; }
        }

        private int t3;
        public int T3
        {
            get { return t3; }
            set { t3 = value; }
        }

        private int t4;
        public int T4
        {
            get { return t4; }
            set { t4 = value; }
        }

        private int t5;
        public int T5
        {
            get { return t5; }
            set { t5 = value; }
        }

        private bool autoBaudRate = false;
        public bool AutoBaudRate
        {
            get { return autoBaudRate; }
            set { autoBaudRate = value; }
        }

        private string serialPortName;
        public string SerialPortName
        {
            get { return serialPortName; }
            set { serialPortName = value; }
        }

        private bool autoDevice = false;
        public bool AutoDevice
        {
            get { return autoDevice; }
            set { autoDevice = value; }
        }



        /// <summary>
        /// Written with a short text at each state change and after each handler call; the Status
        /// property is private, so callers outside the class cannot read it.
        /// </summary>
        private string status = "idle";
        private string Status
        {
            get { return status; }
            set { status = value; }
        }



        /// <summary>
        /// The state machine that OpenPort and ClosePort follow is PortClose to OpeningPort to
        /// PortOpen, and anything else to ClosingPort; SetClosePortState is the only place that
        /// sets PortClose.
        /// </summary>
        private SecsPortState portState;
        public SecsPortState PortState
        {
            get { return portState; }
            // Synchronized on an instance setter takes the lock on this object for each write;
            // reads take no lock.
            [MethodImpl(MethodImplOptions.Synchronized)]
            private set { portState = value; }
        }



        private int t7;
        public int T7

        {
            get { return t7; }
            set { t7 = value; }
        }



        private int t8;
        public int T8
        {
            get { return t8; }
            set { t8 = value; }
        }



        private string networkAddressRemote = "0.0.0.0";
        public string NetworkAddressRemote
        {
            get { return networkAddressRemote; }
            set { networkAddressRemote = value; }
        }

        private int linkTestInterval;
        public int LinkTestInterval
        {
            get { return linkTestInterval; }
            set { linkTestInterval = value; }
        }

        private SecsProtocolType protocol;
        public SecsProtocolType Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }

        private bool isSimulateMode = false;
        private bool IsSimulateMode
        {
            get { return isSimulateMode; }
            set { isSimulateMode = value; }
        }



        private bool ignoreSystemByte;
        public bool IgnoreSystemByte
        {
            get { return ignoreSystemByte; }
            set { ignoreSystemByte = value; }
        }


        private bool monitorEnabled;
        public bool MonitorEnabled
        {
            get { return monitorEnabled; }
            // Turning monitoring on starts a monitor thread at once if none is alive, even before
            // OpenPort, so monitor text can be delivered without an open port. Turning it off
            // stops nothing here. The running monitor loop sees the flag the next time its handle
            // wakes it, then drops its queue and exits.
            set
            {
                monitorEnabled = value;
                if (monitorEnabled)
                {
                    // The IsAlive check keeps a second monitor thread from starting while one
                    // runs. The Reset discards a Set left over from earlier, so the new thread
                    // does not make an empty first pass.
                    if (monitorThread == null || !monitorThread.IsAlive)
                    {
                        monitorThread = new Thread(new ThreadStart(processMonitor));
                        monitorThread.IsBackground = true;
                        notifyMonitorDataInOut.Reset();
                        monitorThread.Start();
                    }
                }
            }
        }

        private int retryLimit = 3;
        public int RetryLimit
        {
            get { return retryLimit; }
            set { retryLimit = value; }
        }


        /// <summary>
        /// False until the first OpenPort has created the link; after that it reports the link's
        /// own isConnected flag, whatever PortState says.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (secsii == null)
                    return false;
                else
                    return secsii.isConnected;
            }
        }

        public bool IsPortOpen
        {
            get { return false; }
        }
        #endregion


        #region instance variable
        private void createConnection()
        {

        }

        #region Thread

        /// <summary>
        /// Each of these threads is created and started by OpenPort, then signalled, joined and set
        /// to null by SetClosePortState.
        /// </summary>
        private Thread primaryInThread = null;
        private Thread primaryOutThread = null;
        private Thread secondaryInThread = null;
        private Thread secondaryOutThread = null;
        private Thread connectThread = null;
        private Thread disconnectThread = null;
        private Thread secsWarningThread = null;
        private Thread secsErrorThread = null;
        /// <summary>
        /// Unlike the other threads, this one can also be started by the MonitorEnabled setter, and
        /// it ends by itself when monitoring is switched off.
        /// </summary>
        private Thread monitorThread = null;

        #endregion


        #region Event

        /// <summary>
        /// Every event is raised on a new thread per subscriber per item, never on the thread that
        /// queued the item. Handlers can therefore run concurrently and in any order, and any
        /// exception they throw is swallowed in the action methods.
        /// </summary>
        public event PrimaryInHandler PrimaryIn;
        public event PrimaryOutHandler PrimaryOut;
        public event SecondaryInHandler SecondaryIn;
        public event SecondaryOutHandler SecondaryOut;
        public event ConnectHandler Connect;
        public event DisconnectHandler Disconnect;
        public event MonitorHandler Monitor;
        public event SecsErrorHandler SecsError;
        public event SecsWarningHandler SecsWarning;

        #endregion


        #region Queue & Notify 
        /// <summary>
        /// Guards _ThreadsStarted and the start and stop of the whole worker set, so OpenPort's
        /// start-up block and SetClosePortState cannot interleave.
        /// </summary>
        private object syncThreads = new object();
        /// <summary>
        /// Counter behind getNextSystemByte. It starts at 0, so the first value handed out is 1.
        /// </summary>
        private int systemByte = 0;
        /// <summary>
        /// True from a completed start in OpenPort until the next SetClosePortState. While it is
        /// true, a later OpenPort cannot start a duplicate set of workers.
        /// </summary>
        private bool _ThreadsStarted = false;

        /// <summary>
        /// Each queue is locked on itself for Enqueue, Dequeue and Clear. Dispose sets the queues
        /// to null, and every add method checks for that before it enqueues.
        /// </summary>
        private Queue<SecsTransaction> queuePrimaryIn = new Queue<SecsTransaction>();
        private Queue<SecsTransaction> queuePrimaryOut = new Queue<SecsTransaction>();
        private Queue<SecsTransaction> queueSecondaryIn = new Queue<SecsTransaction>();
        private Queue<SecsTransaction> queueSecondaryOut = new Queue<SecsTransaction>();

        /// <summary>
        /// The connect and disconnect queues hold fixed marker strings; their workers discard the
        /// text and only act once per dequeued entry.
        /// </summary>
        private Queue<string> queueConnect = new Queue<string>();
        private Queue<string> queueDisconnect = new Queue<string>();
        private Queue<SecsError> queueSecsError = new Queue<SecsError>();
        private Queue<SecsWarning> queueSecsWarning = new Queue<SecsWarning>();
        /// <summary>
        /// Unlike the other queues, this one may be null. processMonitor nulls it when monitoring
        /// is switched off, and addDataMonitorIn creates a new one the next time it needs it.
        /// </summary>
        private Queue<string> queueMonitorDataInOut = new Queue<string>();

        /// <summary>
        /// With AutoReset, one Set releases one WaitOne and then clears. Because a worker drains
        /// its whole queue before it waits again, any number of Sets that arrive during a drain
        /// cost at most one extra, empty pass.
        /// </summary>
        private EventWaitHandle notifyPrimaryMessageIn = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle notifyPrimaryMessageOut = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle notifySecondaryMessageIn = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle notifySecondaryMessageOut = new EventWaitHandle(false, EventResetMode.AutoReset);

        private EventWaitHandle notifyConnect = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle notifyDisconnect = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle notifySecsError = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle notifySecsWarning = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle notifyMonitorDataInOut = new EventWaitHandle(false, EventResetMode.AutoReset);
        #endregion


        /// <summary>
        /// The worker loops read these flags at the top of each pass. Only SetClosePortState sets
        /// them true, and it then signals the matching handle so a blocked worker wakes and sees
        /// the flag. OpenPort clears them before it starts new workers.
        /// </summary>
        private bool stopPrimaryInThread = false;
        private bool stopSecondaryInThread = false;
        private bool stopPrimaryOutThread = false;
        private bool stopSecondaryOutThread = false;
        private bool stopConnectionThread = false;
        private bool stopDisconnectThread = false;
        private bool stopSecsWarningThread = false;
        private bool stopSecsErrorThread = false;
        private bool stopMonitorThread = false;

        /// <summary> HSMS connection mode </summary>
        public enum HSMSConnectionMode { ACTIVE, PASSIVE, ALTERNATIVE }

        /// <summary>
        /// The explicit values run from 1 to 3, so an unset Protocol field holds 0, which matches
        /// none of them. processDisconnect then treats it as not HSMS and closes the port on a
        /// disconnect.
        /// </summary>
        public enum SecsProtocolType { HSMS = 1, SECSI_RS232 = 2, SECSI_TCP = 3 }
        /// <summary>
        /// Created by the first OpenPort and reused by later opens. Send, ClosePort and Dispose
        /// call it without a null check, so all three depend on an earlier OpenPort.
        /// </summary>
        SecsII secsii = null;

        /// <summary>
        /// Separate locks for open and close, both taken with TryEnter. A second OpenPort or
        /// ClosePort that overlaps a running one returns at once and does nothing, instead of
        /// waiting its turn.
        /// </summary>
        private object syncOpenPort = new object();
        private object syncClosePort = new object();

        #endregion

        #region Instance Methods
        /// <summary>
        /// Built in the constructor with a reference back to this driver, and disposed in Dispose.
        /// </summary>
        internal SecsTransactionManager transactionManager;

        /// <summary>
        /// Only the transaction manager is created here; the link and the worker threads wait for
        /// OpenPort.
        /// </summary>
        public SecsDriver()
        {
            transactionManager = new SecsTransactionManager(this);
        }

        /// <summary>
        /// Returns silently if another OpenPort holds the lock or the port is not in PortClose. If
        /// the link's openPort reports failure, SetClosePortState stops the workers that were just
        /// started and puts the state back to PortClose; no exception reaches the caller on that
        /// path.
        /// </summary>
        public void OpenPort()
        {
            if (!System.Threading.Monitor.TryEnter(syncOpenPort))
                return;

            try
            {
                // Only PortClose lets an open begin. OpeningPort, PortOpen, ClosingPort or any
                // other state ends the call here.
                if (this.PortState != SecsPortState.PortClose)
                    return;

                // From this point a concurrent ClosePort no longer returns early. It can switch
                // the state to ClosingPort, which the check after thread start-up detects.
                this.PortState = SecsPortState.OpeningPort;

                if (secsii == null)
                    secsii = new SecsII(this);


                // Worker threads start before the port opens, so events raised while opening
                // already have a consumer. The workers clear their queues when they start (the
                // connect queue is cleared just before its worker starts, so a connect raised
                // while opening is kept), so anything queued before this point is dropped.
                lock (syncThreads)
                {
                    // The workers are started at most once until SetClosePortState clears the flag
                    // again.
                    if (!_ThreadsStarted)
                    {
                        // A previous close left every flag true. Without clearing them here, each
                        // new worker would see its flag and exit on its first loop test.
                        stopPrimaryInThread = false;
                        stopPrimaryOutThread = false;
                        stopSecondaryInThread = false;
                        stopSecondaryOutThread = false;
                        stopConnectionThread = false;
                        stopDisconnectThread = false;
                        stopSecsErrorThread = false;
                        stopSecsWarningThread = false;
                        stopMonitorThread = false;

                        primaryInThread = new Thread(new ThreadStart(processPrimaryIn));
                        primaryOutThread = new Thread(new ThreadStart(processPrimaryOut));
                        secondaryInThread = new Thread(new ThreadStart(processSecondaryIn));
                        secondaryOutThread = new Thread(new ThreadStart(processSecondaryOut));

                        connectThread = new Thread(new ThreadStart(processConnect));
                        disconnectThread = new Thread(new ThreadStart(processDisconnect));

                        secsWarningThread = new Thread(new ThreadStart(processSecsWarning));
                        secsErrorThread = new Thread(new ThreadStart(processSecsError));
                        // A monitor thread that MonitorEnabled started stays the only one. None is
                        // started while monitoring is off; MonitorEnabled = true starts it.
                        if (monitorThread == null || !monitorThread.IsAlive)
                            monitorThread = new Thread(new ThreadStart(processMonitor));

                        // Background threads do not keep the process alive if the port is never
                        // closed.
                        primaryInThread.IsBackground = true;
                        primaryOutThread.IsBackground = true;
                        secsWarningThread.IsBackground = true;
                        secsErrorThread.IsBackground = true;
                        connectThread.IsBackground = true;
                        disconnectThread.IsBackground = true;
                        secondaryOutThread.IsBackground = true;
                        secondaryInThread.IsBackground = true;
                        monitorThread.IsBackground = true;

                        // Each handle is reset just before its thread starts. This discards any
                        // Set still pending from earlier, such as the stop signal sent by the last
                        // close.
                        notifyPrimaryMessageOut.Reset();
                        primaryOutThread.Start();
                        notifyPrimaryMessageIn.Reset();
                        primaryInThread.Start();
                        notifySecondaryMessageOut.Reset();
                        secondaryOutThread.Start();
                        notifySecondaryMessageIn.Reset();
                        secondaryInThread.Start();
                        notifySecsError.Reset();
                        secsErrorThread.Start();
                        notifySecsWarning.Reset();
                        secsWarningThread.Start();
                        notifyConnect.Reset();
                        lock (queueConnect)
                        {
                            queueConnect.Clear();
                        }
                        connectThread.Start();
                        notifyDisconnect.Reset();
                        disconnectThread.Start();
                        if (monitorEnabled && !monitorThread.IsAlive)
                        {
                            notifyMonitorDataInOut.Reset();
                            monitorThread.Start();
                        }

                        _ThreadsStarted = true;
                    }
                }

                // A ClosePort that ran during thread start-up has already moved the state away
                // from OpeningPort. In that case the open is abandoned before the link is touched,
                // and the workers stay running.
                if (this.PortState != SecsPortState.OpeningPort)
                    return;

                // The link's boolean result decides the outcome: on success the state becomes
                // PortOpen, and on failure everything started above is torn down.
                if (secsii.openPort())
                {
                    status = "PortOpen";
                    this.PortState = SecsPortState.PortOpen;

                }
                else
                {
                    SetClosePortState(false);
                }

            }
            finally
            {
                // The lock is released in finally, so every early return above also frees it for
                // the next OpenPort.
                System.Threading.Monitor.Exit(syncOpenPort);
            }
        }

        /// <summary>
        /// Returns at once if another ClosePort is running or the port is already closed or
        /// closing. Otherwise it moves to ClosingPort and asks the link to close. Only when the
        /// link reports success are the workers stopped and the state set to PortClose. On failure
        /// the state stays ClosingPort, so later ClosePort and OpenPort calls both return early.
        /// </summary>
        public void ClosePort()
        {
            if (!System.Threading.Monitor.TryEnter(syncClosePort))
                return;
            try
            {
                if (this.PortState == SecsPortState.PortClose || this.PortState == SecsPortState.ClosingPort)
                    return;

                this.PortState = SecsPortState.ClosingPort;

                if (secsii.ClosePort())
                {
                    SetClosePortState(false);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(syncClosePort);
            }
        }

        /// <summary>
        /// Joins each worker after setting its stop flag and its wait handle. Set first wakes a
        /// thread blocked in WaitOne so that it can see the flag and return. Without the Set, Join
        /// would block forever. Everything runs under syncThreads so it cannot interleave with
        /// thread start-up in OpenPort; only the wait for the disconnect thread lets it go.
        /// </summary>
        private void SetClosePortState(bool fromDisconnect)
        {
            // stop thread
            lock (syncThreads)
            {
                // If no workers were started, only the flag reset, status and state below change.
                if (_ThreadsStarted)
                {
                    stopPrimaryInThread = true;
                    stopPrimaryOutThread = true;
                    stopSecondaryInThread = true;
                    stopSecondaryOutThread = true;
                    stopConnectionThread = true;
                    stopDisconnectThread = true;
                    stopSecsErrorThread = true;
                    stopSecsWarningThread = true;
                    stopMonitorThread = true;
                    if (primaryInThread != null && primaryInThread.IsAlive)
                    {
                        notifyPrimaryMessageIn.Set();
                        // Join waits for the worker to finish its current dispatch pass and leave
                        // its loop. Handler threads it has already started are not tracked or
                        // joined, so subscribers may still be running after the close returns.
                        primaryInThread.Join();
                        primaryInThread = null;
                    }

                    if (primaryOutThread != null && primaryOutThread.IsAlive)
                    {
                        notifyPrimaryMessageOut.Set();
                        primaryOutThread.Join();
                        primaryOutThread = null;
                    }

                    if (secondaryInThread != null && secondaryInThread.IsAlive)
                    {
                        notifySecondaryMessageIn.Set();
                        secondaryInThread.Join();
                        secondaryInThread = null;
                    }

                    if (secondaryOutThread != null && secondaryOutThread.IsAlive)
                    {
                        notifySecondaryMessageOut.Set();
                        secondaryOutThread.Join();
                        secondaryOutThread = null;
                    }

                    // When called from processDisconnect, the disconnect thread is the caller, and
                    // joining it would never return. Otherwise the disconnect thread may be waiting
                    // for syncThreads to stop the workers itself, so the lock is let go while it ends.
                    if (!fromDisconnect)
                    {
                        if (disconnectThread != null && disconnectThread.IsAlive)
                        {
                            notifyDisconnect.Set();
                            while (disconnectThread.IsAlive)
                                System.Threading.Monitor.Wait(syncThreads, 20);
                            disconnectThread = null;
                        }
                    }

                    if (connectThread != null && connectThread.IsAlive)
                    {
                        notifyConnect.Set();
                        connectThread.Join();
                        connectThread = null;
                    }

                    if (secsErrorThread != null && secsErrorThread.IsAlive)
                    {
                        notifySecsError.Set();
                        secsErrorThread.Join();
                        secsErrorThread = null;
                    }

                    if (secsWarningThread != null && secsWarningThread.IsAlive)
                    {
                        notifySecsWarning.Set();
                        secsWarningThread.Join();
                        secsWarningThread = null;
                    }

                    // This also stops a monitor thread that MonitorEnabled started.
                    // stopMonitorThread then stays true until OpenPort clears it, so a monitor
                    // thread started by the setter before that exits at once.
                    if (monitorThread != null && monitorThread.IsAlive)
                    {
                        notifyMonitorDataInOut.Set();
                        monitorThread.Join();
                        monitorThread = null;
                    }
                }
                // Cleared even when nothing was started, so the next OpenPort always builds a full
                // worker set.
                _ThreadsStarted = false;
            }

            // The state changes only after all joins, so OpenPort cannot pass its PortClose check
            // while the old workers are still alive.
            status = "PortClose";
            this.PortState = SecsPortState.PortClose;
        }

        /// <summary>
        /// Builds the library key by plain concatenation with no padding: stream 1, function 13
        /// gives "S1F13", and stream 6, function 11 gives "S6F11". What happens for a key the
        /// library does not know is up to the library.
        /// </summary>
        public SecsTransaction NewTransaction(int stream, int function)
        {
            return library.GetTransaction("S" + stream + "F" + function);
        }

        /// <summary>
        /// Increments atomically, so concurrent callers each get their own value. The 4 bytes
        /// come in machine byte order (little-endian on x86): 1 becomes 01-00-00-00. After
        /// int.MaxValue the counter wraps to negative values, because overflow is unchecked.
        /// </summary>
        public byte[] getNextSystemByte()
        {
            return BitConverter.GetBytes(Interlocked.Increment(ref systemByte));            
        }

        /// <summary>
        /// Hands the transaction straight to the link, with no check of PortState or IsConnected.
        /// </summary>
        internal void Send(SecsTransaction trans)
        {
            secsii.Send(trans);
        }
        #endregion


        #region EventHandler

        public delegate void PrimaryInHandler(SecsTransaction trans);
        public delegate void PrimaryOutHandler(SecsTransaction trans);
        public delegate void SecondaryInHandler(SecsTransaction trans);
        public delegate void SecondaryOutHandler(SecsTransaction trans);
        public delegate void ConnectHandler();
        public delegate void DisconnectHandler();
        public delegate void MonitorHandler(string srData);
        /// <summary>
        /// Same parameters as addDataMonitorIn and OnDataReceiveSend: a direction flag, an index
        /// into sDataType, and the raw bytes.
        /// </summary>
        internal delegate void ReceiveSendDataMonitorHandler(bool bReceSend, int dType, byte[] data);
        public delegate void SecsErrorHandler(SecsError secsErr);
        public delegate void SecsWarningHandler(SecsWarning secsWarning);

        /// <summary>
        /// Producer side of the primary-in queue: enqueue under the queue's lock, then Set once the
        /// lock is released. Returns silently after Dispose has nulled the queue.
        /// </summary>
        internal void addPrimaryIn(SecsTransaction trans)
        {
            if (queuePrimaryIn == null)
                return;
            lock (queuePrimaryIn)
            {
                queuePrimaryIn.Enqueue(trans);
            }
            notifyPrimaryMessageIn.Set();
        }

        /// <summary>
        /// A reply whose transaction was sent as send-and-wait skips the queue and the SecondaryIn
        /// event. Instead, hasReplyTimer and SendAndWaitAchieve run on the calling thread. Every
        /// other reply is queued like a primary.
        /// </summary>
        internal void addSecondaryIn(SecsTransaction trans)
        {
            if (trans.isSendAndWait)
            {
                trans.hasReplyTimer();
                trans.SendAndWaitAchieve();
            }
            else
            {
                if (queueSecondaryIn == null)
                    return;
                lock (queueSecondaryIn)
                {
                    queueSecondaryIn.Enqueue(trans);
                }
                notifySecondaryMessageIn.Set();
            }
        }

        /// <summary>
        /// Same split as addSecondaryIn, except that the send-and-wait path calls only
        /// SendAndWaitAchieve, with no hasReplyTimer.
        /// </summary>
        internal void addSecondaryOut(SecsTransaction trans)
        {
            if (trans.isSendAndWait)
            {
                trans.SendAndWaitAchieve();
            }
            else
            {
                if (queueSecondaryOut == null)
                    return;
                lock (queueSecondaryOut)
                {
                    queueSecondaryOut.Enqueue(trans);
                }
                notifySecondaryMessageOut.Set();
            }
        }

        /// <summary>
        /// Same enqueue-then-Set pattern as addPrimaryIn, feeding the PrimaryOut worker.
        /// </summary>
        internal void addPrimaryOut(SecsTransaction trans)
        {
            if (queuePrimaryOut == null)
                return;
            lock (queuePrimaryOut)
            {
                queuePrimaryOut.Enqueue(trans);
            }
            notifyPrimaryMessageOut.Set();
        }

        /// <summary>
        /// Errors and warnings use the same pattern; the item object itself is what their
        /// subscribers receive.
        /// </summary>
        internal void addSecsError(SecsError err)
        {
            if (queueSecsError == null)
                return;
            lock (queueSecsError)
            {
                queueSecsError.Enqueue(err);
            }
            notifySecsError.Set();
        }

        internal void addSecsWarning(SecsWarning warn)
        {
            if (queueSecsWarning == null)
                return;
            lock (queueSecsWarning)
            {
                queueSecsWarning.Enqueue(warn);
            }
            notifySecsWarning.Set();
        }

        /// <summary>
        /// Queues a fixed marker. The connect worker starts one handler thread per subscriber per
        /// marker, so two quick connects give each subscriber two calls.
        /// </summary>
        internal void addConnect()
        {
            if (queueConnect == null)
                return;
            lock (queueConnect)
            {
                queueConnect.Enqueue("Connected");
            }
            notifyConnect.Set();
        }

        internal void addDisconnect()
        {
            if (queueDisconnect == null)
                return;
            lock (queueDisconnect)
            {
                queueDisconnect.Enqueue("Disconnect");
            }
            notifyDisconnect.Set();
        }

        /// <summary>
        /// Does nothing while monitoring is off. dType indexes sDataType, and the bytes become
        /// uppercase hex without separators: received bytes 0x01 0xAB with type 6 give "Receive
        /// Block header data:01AB". A dType outside 0 to 16, or null data, throws; the exception is
        /// logged and the entry is dropped.
        /// </summary>
        internal void addDataMonitorIn(bool btypeRec, int dType, byte[] data)
        {
            try
            {
                if (this.monitorEnabled)
                {
                    // A new queue is built here because processMonitor sets the field to null when
                    // it exits after monitoring is switched off.
                    if (queueMonitorDataInOut == null)
                        queueMonitorDataInOut = new Queue<string>();

                    string dataMsg = "";
                    if (btypeRec)
                        dataMsg = "Receive " + sDataType[dType] + ":" + BitConverter.ToString(data).Replace("-", "");
                    else
                        dataMsg = "Send " + sDataType[dType] + ":" + BitConverter.ToString(data).Replace("-", "");

                    lock (queueMonitorDataInOut)
                    {
                        queueMonitorDataInOut.Enqueue(dataMsg);
                    }
                    // Every monitor entry, including its full hex, is also written to the log at
                    // Debug level.
                    logger.Debug("monitor data in or out(in queue): " + dataMsg);
                    notifyMonitorDataInOut.Set();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Unlike the other workers, this one does not clear its queue on start, since OpenPort has
        /// already done that. Each marker fires every Connect subscriber on its own thread, and the
        /// loop then blocks until the next addConnect or the stop signal.
        /// </summary>
        private void processConnect()
        {
            while (!stopConnectionThread)
            {
                try
                {
                    // The queue is drained completely before the worker waits again, so one wake
                    // handles every Set that came in meanwhile.
                    while (queueConnect.Count > 0)
                    {
                        lock (queueConnect)
                        {
                            queueConnect.Dequeue();
                        }
                        if (Connect != null)
                        {
                            Delegate[] ds = Connect.GetInvocationList();
                            // Each subscriber gets its own thread, so one slow or throwing handler
                            // neither delays nor stops the others.
                            for (int i = 0; i < ds.Length; i++)
                            {
                                Delegate d = ds[i];                                
                                ThreadStart async = delegate() 
                                {
                                    // The new SecsDriver made here also builds its own
                                    // SecsTransactionManager in its constructor, once for every
                                    // event and every subscriber.
                                    new SecsDriver().actionConnect(d); 
                                };
                                new Thread(async).Start();
                            }
                        }
                    }
                    // After a close sets the stop flag, the Set from SetClosePortState wakes this
                    // wait, and the while condition then ends the loop.
                    notifyConnect.WaitOne();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Clears old markers on start. For each marker it either keeps running (passive HSMS) or
        /// tears down all workers and ends once the queue is drained. Disconnect subscribers are
        /// raised in both cases, and after the teardown.
        /// </summary>
        private void processDisconnect()
        {
            bool stop = false;
            lock (queueDisconnect)
            {
                queueDisconnect.Clear();
            }
            while (!stopDisconnectThread && !stop)
            {
                try
                {
                    while (queueDisconnect.Count > 0)
                    {
                        lock (queueDisconnect)
                        {
                            queueDisconnect.Dequeue();
                        }
                        // Only a passive HSMS link stays up after a disconnect and waits for
                        // the peer to reconnect. Every other mode tears down all worker
                        // threads here, with or without Disconnect subscribers. It passes
                        // fromDisconnect = true so that SetClosePortState does not Join the
                        // thread it is running on, which would deadlock.
                        if (!(ConnectionMode == HSMSConnectionMode.PASSIVE && Protocol == SecsProtocolType.HSMS))
                        {
                            stop = true;
                            // The driver-side state is closed without calling the link's
                            // ClosePort, and PortClose is set even if the state was PortOpen.
                            SetClosePortState(true);
                        }
                        if (Disconnect != null)
                        {
                            Delegate[] ds = Disconnect.GetInvocationList();
                            for (int i = 0; i < ds.Length; i++)
                            {
                                Delegate d = ds[i];
                                ThreadStart async = delegate() 
                                {
                                    new SecsDriver().actionDisconnect(d); 
                                };
                                new Thread(async).Start();
                            }
                        }
                    }
                    // Once stop is set, the thread does not wait again; it leaves the loop and
                    // ends. SetClosePortState's polling wait depends on that when it runs on
                    // another thread.
                    if (!stop)
                    {
                        notifyDisconnect.WaitOne();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Clears whatever was queued while no worker was running, then gives each transaction to
        /// every PrimaryIn subscriber on a new thread. A transaction dequeued while nobody is
        /// subscribed is dropped.
        /// </summary>
        private void processPrimaryIn()
        {
            lock (queuePrimaryIn)
            {
                queuePrimaryIn.Clear();
            }
            while (!stopPrimaryInThread)
            {
                try
                {
                    while (queuePrimaryIn.Count > 0)
                    {
                        SecsTransaction trans = null;
                        lock (queuePrimaryIn)
                        {
                            trans = queuePrimaryIn.Dequeue();
                        }
                        if (PrimaryIn != null && trans != null)
                        {
                            Delegate[] ds = PrimaryIn.GetInvocationList();
                            for (int i = 0; i < ds.Length; i++)
                            {
                                Delegate d = ds[i];
                                // trans is declared inside the loop body, so each closure captures
                                // that pass's transaction and not one dequeued later.
                                ThreadStart async = delegate() 
                                {
                                    new SecsDriver().actionPrimaryIn(trans, d); 
                                };
                                new Thread(async).Start();
                            }
                        }
                    }
                    notifyPrimaryMessageIn.WaitOne();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Same loop as processPrimaryIn, for transactions queued by addPrimaryOut and raised
        /// through PrimaryOut.
        /// </summary>
        private void processPrimaryOut()
        {
            lock (queuePrimaryOut)
            {
                queuePrimaryOut.Clear();
            }
            while (!stopPrimaryOutThread)
            {
                try
                {
                    while (queuePrimaryOut.Count > 0)
                    {
                        SecsTransaction trans = null;
                        lock (queuePrimaryOut)
                        {
                            trans = queuePrimaryOut.Dequeue();
                        }
                        if (PrimaryOut != null && trans != null)
                        {
                            Delegate[] ds = PrimaryOut.GetInvocationList();
                            for (int i = 0; i < ds.Length; i++)
                            {
                                Delegate d = ds[i];
                                ThreadStart async = delegate() 
                                { 
                                    new SecsDriver().actionPrimaryOut(trans, d); 
                                };
                                new Thread(async).Start();
                            }
                        }
                    }
                    notifyPrimaryMessageOut.WaitOne();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Same loop for replies that were not send-and-wait. actionSecondaryIn touches the
        /// transaction's timers before the subscriber runs.
        /// </summary>
        private void processSecondaryIn()
        {
            lock (queueSecondaryIn)
            {
                queueSecondaryIn.Clear();
            }
            while (!stopSecondaryInThread)
            {
                try
                {
                    while (queueSecondaryIn.Count > 0)
                    {
                        SecsTransaction trans = null;
                        lock (queueSecondaryIn)
                        {
                            trans = queueSecondaryIn.Dequeue();
                        }
                        if (SecondaryIn != null && trans != null)
                        {
                            Delegate[] ds = SecondaryIn.GetInvocationList();
                            for (int i = 0; i < ds.Length; i++)
                            {
                                Delegate d = ds[i];
                                ThreadStart async = delegate() 
                                {
                                    new SecsDriver().actionSecondaryIn(trans, d); 
                                };
                                new Thread(async).Start();
                            }
                        }
                    }
                    notifySecondaryMessageIn.WaitOne();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Same loop for outgoing replies queued by addSecondaryOut. actionSecondaryOut stops the
        /// reply timer before the subscriber runs.
        /// </summary>
        private void processSecondaryOut()
        {
            lock (queueSecondaryOut)
            {
                queueSecondaryOut.Clear();
            }
            while (!stopSecondaryOutThread)
            {
                try
                {
                    while (queueSecondaryOut.Count > 0)
                    {
                        SecsTransaction trans = null;
                        lock (queueSecondaryOut)
                        {
                            trans = queueSecondaryOut.Dequeue();
                        }
                        if (SecondaryOut != null && trans != null)
                        {
                            Delegate[] ds = SecondaryOut.GetInvocationList();
                            for (int i = 0; i < ds.Length; i++)
                            {
                                Delegate d = ds[i];
                                ThreadStart async = delegate() 
                                {
                                    new SecsDriver().actionSecondaryOut(trans, d); 
                                };
                                new Thread(async).Start();
                            }
                        }
                    }
                    notifySecondaryMessageOut.WaitOne();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Same loop for warnings. sw is declared per pass, so each handler thread receives its own
        /// warning.
        /// </summary>
        private void processSecsWarning()
        {
            lock (queueSecsWarning)
            {
                queueSecsWarning.Clear();
            }
            while (!stopSecsWarningThread)
            {
                try
                {
                    while (queueSecsWarning.Count > 0)
                    {
                        SecsWarning sw = null;
                        lock (queueSecsWarning)
                        {
                            sw = queueSecsWarning.Dequeue();
                        }
                        if (SecsWarning != null && sw != null)
                        {
                            Delegate[] ds = SecsWarning.GetInvocationList();
                            for (int i = 0; i < ds.Length; i++)
                            {
                                Delegate d = ds[i];
                                ThreadStart async = delegate() 
                                {
                                    new SecsDriver().actionSecsWarning(sw, d); 
                                };
                                new Thread(async).Start();
                            }
                        }
                    }
                    notifySecsWarning.WaitOne();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
        }
        public void OnDataReceiveSend(bool bReceSend, int dType, byte[] data)
        {
            try
            {
                string datas = "";
                if (bReceSend)
                    datas = "receive " + sDataType[dType] + ":" + BitConverter.ToString(data).Replace("-", "");
                else
                    datas = "Send " + sDataType[dType] + ":" + BitConverter.ToString(data).Replace("-", "");
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
        /// <summary>
        /// Labels indexed by the data type number: 17 entries for 0 to 16. The first 16 follow the
        /// order of the dataType enum, so DataTypeHeader, value 6, gives "Block header data"; index
        /// 16 has no enum member.
        /// </summary>
        public string[] sDataType = new string[]{
            "invalid data, ignored"
            ,"ENQ control byte"
            ,"EOT control byte"
            ,"ACK control byte"
            ,"NAK control byte"
            ,"SECS1 length data"
            ,"Block header data"
            ,"SECS2 message data"
            ,"SECS1 checksum data"
            ,"Error Data received (reported by the os)"
            ,"HSMS Select Request"
            ,"HSMS Select Response"
            ,"HSMS Link Test Request"
            ,"HSMS Link Test Response"
            ,"HSMS Reject Request"
            ,"HSMS Separate Request"
            ,"Port not exist or can not open"
        };

        /// <summary>
        /// Clears old entries on start, with any exception from that step ignored. On every wake it
        /// checks monitorEnabled first: once monitoring is off, it drops and nulls the queue and
        /// returns, which ends the thread even without a close.
        /// </summary>
        private void processMonitor()
        {
            if (queueMonitorDataInOut != null)
            {
                try
                {
                    lock (queueMonitorDataInOut)
                    {
                        queueMonitorDataInOut.Clear();
                    }
                }
                catch
                { }
            }
            while (!stopMonitorThread)
            {
                try
                {
                    if (!monitorEnabled)
                    {
                        if (queueMonitorDataInOut != null)
                        {
                            // After this, addDataMonitorIn builds a new queue when monitoring is
                            // turned back on.
                            queueMonitorDataInOut.Clear();
                            queueMonitorDataInOut = null;
                        }
                        return;
                    }
                    // The null test is repeated on every pass because the branch above and Dispose
                    // both set this reference to null.
                    while (queueMonitorDataInOut != null && queueMonitorDataInOut.Count > 0)
                    {
                        string dataMsg = null;
                        lock (queueMonitorDataInOut)
                        {
                            dataMsg = queueMonitorDataInOut.Dequeue();
                        }
                        if (Monitor != null && dataMsg != null)
                        {
                            Delegate[] ds = Monitor.GetInvocationList();
                            for (int i = 0; i < ds.Length; i++)
                            {
                                Delegate d = ds[i];
                                ThreadStart async = delegate() 
                                {
                                    // dataMsg is declared per pass, so each handler thread gets
                                    // the entry that was dequeued for it.
                                    new SecsDriver().actionMonitor(dataMsg, d); 
                                };
                                new Thread(async).Start();
                            }
                        }
                    }
                    notifyMonitorDataInOut.WaitOne();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Same loop as the warning worker, for SecsError items.
        /// </summary>
        private void processSecsError()
        {
            lock (queueSecsError)
            {
                queueSecsError.Clear();
            }
            while (!stopSecsErrorThread)
            {
                try
                {
                    while (queueSecsError.Count > 0)
                    {
                        SecsError se = null;
                        lock (queueSecsError)
                        {
                            se = queueSecsError.Dequeue();
                        }
                        if (SecsError != null && se != null)
                        {
                            Delegate[] ds = SecsError.GetInvocationList();
                            for (int i = 0; i < ds.Length; i++)
                            {
                                Delegate d = ds[i];
                                ThreadStart async = delegate() 
                                {
                                    new SecsDriver().actionSecsError(se, d); 
                                };
                                new Thread(async).Start();
                            }
                        }
                    }
                    notifySecsError.WaitOne();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Runs on a handler thread. DynamicInvoke with null passes no arguments, matching
        /// ConnectHandler. Any exception from the subscriber is swallowed without being logged.
        /// </summary>
        internal void actionConnect(Delegate d)
        {
            logger.Debug("Connect!");
            try
            {
                d.DynamicInvoke(null);
            }
            catch
            { }
            status = "new connect";
        }

        /// <summary>
        /// Same as actionConnect for the Disconnect event; the debug line is written before the
        /// subscriber runs.
        /// </summary>
        internal void actionDisconnect(Delegate d)
        {
            logger.Debug("Disconnect!");
            try
            {
                d.DynamicInvoke(null);
            }
            catch { }
            status = "disconnect";
        }

        /// <summary>
        /// Logs the warning through its string form at Debug, then passes it as the single
        /// argument.
        /// </summary>
        internal void actionSecsWarning(SecsWarning warn, Delegate d)
        {
            logger.Debug("SecsWarning:" + warn);
            try
            {
                d.DynamicInvoke(warn);
            }
            catch { }
        }

        /// <summary>
        /// Same shape as actionSecsWarning, for errors.
        /// </summary>
        internal void actionSecsError(SecsError err, Delegate d)
        {
            logger.Debug("SecsError:" + err);
            try
            {
                d.DynamicInvoke(err);
            }
            catch { }
        }

        /// <summary>
        /// Logs the system bytes as dashed hex, such as 01-00-00-00, together with the primary
        /// message at Debug, then invokes the subscriber.
        /// </summary>
        internal void actionPrimaryIn(SecsTransaction trans, Delegate d)
        {
            logger.Debug("PrimaryIn:" + BitConverter.ToString(trans.SystemByte) + "," + trans.Primary);
            try
            {
                d.DynamicInvoke(trans);
            }
            catch
            { }
            status = "primaryIn";
        }

        /// <summary>
        /// Same as actionPrimaryIn for outgoing primaries.
        /// </summary>
        internal void actionPrimaryOut(SecsTransaction trans, Delegate d)
        {
            logger.Debug("PrimaryOut:" + BitConverter.ToString(trans.SystemByte) + "," + trans.Primary);
            try
            {
                d.DynamicInvoke(trans);
            }
            catch
            { }
            status = "primaryOut";
        }

        /// <summary>
        /// Calls hasReplyTimer and then resetTimer on the transaction before the subscriber sees
        /// it, and logs at Info rather than Debug.
        /// </summary>
        internal void actionSecondaryIn(SecsTransaction trans, Delegate d)
        {
            trans.hasReplyTimer();
            logger.Info("SecondaryIn:" + BitConverter.ToString(trans.SystemByte) + "," + trans.Secondary);
            trans.resetTimer();
            try
            {
                d.DynamicInvoke(trans);
            }
            catch
            { }
            status = "secondaryIn";
        }

        /// <summary>
        /// Calls abortReplyTimer in place of hasReplyTimer, then resetTimer, before the subscriber
        /// runs.
        /// </summary>
        internal void actionSecondaryOut(SecsTransaction trans, Delegate d)
        {
            trans.abortReplyTimer();
            logger.Info("SecondaryOut:" + BitConverter.ToString(trans.SystemByte) + "," + trans.Secondary);
            trans.resetTimer();
            try
            {
                d.DynamicInvoke(trans);
            }
            catch
            { }
            status = "secondaryOut";
        }

        /// <summary>
        /// Passes the formatted monitor text as the handler's only argument.
        /// </summary>
        internal void actionMonitor(string dataMsg, Delegate d)
        {
            logger.Debug("monitor:" + dataMsg);
            try
            {
                d.DynamicInvoke(dataMsg);
            }
            catch { }
            status = "monitor";
        }
        #endregion

        /// <summary>
        /// Internal access to the transaction manager built in the constructor.
        /// </summary>
        internal SecsTransactionManager TransactionManager
        {
            get { return transactionManager; }
        }

        #region IDisposable Support
        /// <summary>
        /// Runs the release work once and tells the garbage collector that no finalizer call is
        /// needed for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool isDisposed = false;
        protected void Dispose(bool disposing)
        {
            // A repeated Dispose skips the release work but still nulls the logger and resets
            // status below.
            if (!isDisposed)
            {
                if (disposing)
                {
                    try
                    {
                        // Only the thread references are cleared here; no stop flag is set and no
                        // thread is joined or signalled.
                        primaryInThread = null;
                        primaryOutThread = null;
                        secondaryInThread = null;
                        secondaryOutThread = null;
                        connectThread = null;
                        disconnectThread = null;
                        monitorThread = null;

                        // If secsii or library is null (no OpenPort was made, or Library was never
                        // set), the exception is caught below and logged, and every later step in
                        // this block, including the queue clears, is skipped.
                        secsii.Dispose();
                        transactionManager.Dispose();
                        library.Dispose();

                        // Nulled queues make the add methods return without enqueueing, which
                        // silently drops anything the link reports afterwards.
                        queueConnect.Clear(); queueConnect = null;
                        queueDisconnect.Clear(); queueDisconnect = null;
                        queuePrimaryIn.Clear(); queuePrimaryIn = null;
                        queuePrimaryOut.Clear(); queuePrimaryOut = null;
                        queueSecondaryIn.Clear(); queueSecondaryIn = null;
                        queueSecondaryOut.Clear(); queueSecondaryOut = null;
                        queueSecsError.Clear(); queueSecsError = null;
                        queueSecsWarning.Clear(); queueSecsWarning = null;
                        if (queueMonitorDataInOut != null)
                        {
                            queueMonitorDataInOut.Clear();
                            queueMonitorDataInOut = null;
                        }

                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }
            }
            try
            {
                logger = null;
            }
            catch (Exception)
            { }
            isDisposed = true;
            status = "dispose";
        }
        #endregion

        #region Enumerations

        #region Among
        /// <summary>
        /// Values are positional from success = 0, so inserting a member shifts every later number.
        /// </summary>
        public enum errorCode
        {
            success
            ,secsIReadTimeout
            ,secsIReadError
            ,secsISendTimeout
            ,secsISendError
            ,SecsILengthInvalid
            ,secsIChecksumErr, secsIDeviceIDWrong, secsIDuplicatedBlockNotAllow
            ,secsIWrongBlock
            ,secsIInvalidBlock
            ,secsIDataNotExpect
            ,secsIError
            ,secsIT1Timeout
            , secsIT2Timeout
            , secsIT3Timeout
            , secsIT4Timeout
            , secsIT5Timeout
            , secsIT6Timeout
            , secsIT7Timeout
            , secsIT8Timeout
            , secsIPortOpenFailed
            ,secsIHSMSInvalidDeviceID
            ,secsIHSMSOpenPortError
            ,secsIHSMSSELECT_REQTimeOut,
            secsIHSMSErrorProcessingReceivedData,
            secsIHSMSReceivedUnexpectedMessage,

            openPortInProgress,
            portIsOpen,
            openPortInterrupted

        }
        /// <summary>
        /// Positional values as well, starting at success = 0.
        /// </summary>
        public enum warningCode
        {
            success
          , secsIHSMSOpenPortError
          , secsIDataNotExpect
          , SecsIRecvInvalidTrans

        }
        /// <summary>
        /// The order must stay aligned with sDataType, because addDataMonitorIn uses the number as
        /// an index into that array.
        /// </summary>
        public enum dataType
        {
            DataTypeInvalid,
            DataTypeENQ,
            DataTypeEOT,
            DataTypeACK,
            DataTypeNAK,
            DataTypeLength,
            DataTypeHeader,
            DataTypeMsg,
            DataTypeChecksum,
            DataTypeError,
            DataTypeSelectReq,
            DataTypeSelectRes,
            DataTypeLinkTestReq,
            DataTypeLinkTestRes,
            DataTypeRejectReq,
            DataTypeSeparateReq
        }
        #endregion

        #endregion

    }
}
