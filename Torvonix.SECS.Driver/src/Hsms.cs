/*
 * Carries SECS messages over an HSMS TCP link for a SecsDriver, in either active mode, where it
 * connects to the peer, or passive mode, where it listens for one client at a time. Connect,
 * disconnect, reconnect and link-loss handling are passed as strings through a queue to a single
 * worker thread, so these transitions run one at a time and off the caller's thread. Each received
 * frame goes through OnReceivedData. Control frames drive the select and link-test handshakes, and
 * every other frame is parsed into a SecsTransaction for the driver. T6 timers and the reply
 * timestamp detect late or missing control replies. Failures are routed through OnDisconnected,
 * which only queues work for the worker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using log4net;

namespace Torvonix.SECS.Driver
{
    /// <summary>
    /// Implements the SecsProtocol operations OpenPort, ClosePort, Send and Dispose for HSMS. Its
    /// state is touched by the worker thread, the listener thread, timer callbacks, carrier
    /// callbacks and callers, each guarded by the lock named at the point of use.
    /// </summary>
    internal class Hsms : SecsProtocol
    {
        /// <summary>
        /// Shared by LogDebug and LogError. Dispose sets it to null, and after that both helpers
        /// skip logging instead of throwing.
        /// </summary>
        private ILog logger = LogManager.GetLogger("Torvonix.SECS.Driver");
        /// <summary>
        /// The one worker thread, started in the constructor and running ProcessConnectDisconnect.
        /// Every queued connect, disconnect, reconnect and link-loss command runs on it in turn.
        /// </summary>
        private Thread _ConnectDisconnectThread = null;
        /// <summary>
        /// Holds the "Connect", "Disconnect", "OnDisconnect" and "ReConnect" commands. The command
        /// at the head stays in the queue while it runs and is removed only afterwards. Callers
        /// poll Contains to learn that their command finished. A running command treats Count &gt;
        /// 1 as a sign that another command is waiting behind it.
        /// </summary>
        private Queue<string> _ConnectDisconnectThreadQueue = new Queue<string>();
        /// <summary>
        /// Auto-reset signal that wakes the worker when it is idle. Code outside the worker sets it
        /// after each enqueue.
        /// </summary>
        private EventWaitHandle _ConnectDisconnectWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Checked and set by Dispose(bool) so that its cleanup runs once.
        /// </summary>
        private bool isDisposed = false;
        /// <summary>
        /// Guards creating and tearing down tcpClient and tcpListener, which PerformOpenPort,
        /// ExecuteThreadDisconnect and ExecuteThreadReConnect all do.
        /// </summary>
        private object syncTcpListener = new object();
        /// <summary>
        /// Guards selectTimer. Whoever stops and nulls the timer under this lock (the reply handler
        /// or the elapsed handler) is the only party that acts on the select outcome.
        /// </summary>
        private object syncSelectTimer = new object();
        /// <summary>
        /// Guards linkTestTimer in the same way: only the party that nulls the timer under this
        /// lock goes on to handle the link-test outcome.
        /// </summary>
        private object syncLinkTestTimer = new object();

        /// <summary>
        /// The owning driver. It supplies configuration (mode, addresses, T3, T5, T6, link-test
        /// interval), system bytes, the transaction manager and every outgoing report, error and
        /// monitor entry.
        /// </summary>
        private SecsDriver driver = null;
        private const Int32 packetSize = 1024;
        private byte[] receiveData = new byte[packetSize];

        /// <summary>
        /// Template for the select request sent in active mode. Before each send its last four
        /// bytes are overwritten with a fresh system byte: index 13 - i receives sysByte[i], so
        /// sysByte[0] lands at index 13 and sysByte[3] at index 10.
        /// </summary>
        private byte[] SELECT_REQ = 
        { 
            0x00, 
            0x00, 
            0x00, 
            0x0A,   //length
            0xFF, 
            0xFF, 
            0x00, 
            0x00, 
            0x00,   //PType
            0x01,   //SType
            0x00, 
            0x00, 
            0x00, 
            0x00 
        };

        /// <summary>
        /// Reply template for a select request from the peer. Before each send, OnReceivedData
        /// copies bytes 4 and 5 and bytes 10 to 13 from the request into it, so the reply carries
        /// the request's identifiers. The array is shared and rewritten on each use.
        /// </summary>
        private byte[] SELECT_RSP = 
        { 
            0x00, 
            0x00, 
            0x00, 
            0x0A,   //length
            0xFF, 
            0xFF, 
            0x00, 
            0x00, 
            0x00,   //PType
            0x02, 
            0x80, 
            0x00, 
            0x00, 
            0x00
        };
        /// <summary>
        /// Length of each control frame handled here, counting the four prefix bytes. The system
        /// bytes are reached as size - 1 down to size - 4. ExecuteThreadDisconnect also uses this
        /// value to fill SEPARATE_REQ.
        /// </summary>
        private Int32 selectReqRspSize = 14;

        private byte[] DESELECT_REQ = 
        { 
            0x00, 
            0x00, 
            0x00, 
            0x0A,   //length
            0xFF, 
            0xFF, 
            0x00, 
            0x00, 
            0x00,   //PType
            0x03, 
            0x00, 
            0x00, 
            0x00, 
            0x00 
        };

        /// <summary>
        /// Reply sent for a deselect request from the peer. Bytes 4 and 5 and bytes 10 to 13 are
        /// copied from the request before each send.
        /// </summary>
        private byte[] DESELECT_RSP = 
        { 
            0x00, 
            0x00, 
            0x00, 
            0x0A,   //length
            0xFF, 
            0xFF, 
            0x00, 
            0x00, 
            0x00,   //PType
            0x04, 
            0x00, 
            0x00, 
            0x00, 
            0x00
        };
        /// <summary>
        /// Frame length used to index the system bytes of DESELECT_RSP.
        /// </summary>
        private Int32 deselectReqRspSize = 14;

        /// <summary>
        /// The outgoing link-test request. It is rewritten with a new system byte and sent in three
        /// places: after answering a peer's select, after a good reply to a local select, and on
        /// every periodic link-test tick.
        /// </summary>
        private byte[] LINKTEST_REQ = 
        { 
            0x00, 
            0x00, 
            0x00, 
            0x0A,   //length
            0xFF, 
            0xFF, 
            0x00, 
            0x00, 
            0x00,   //PType
            0x05, 
            0x00, 
            0x00, 
            0x00, 
            0x00 
        };

        /// <summary>
        /// Reply to link tests from the peer. Only its four system bytes are copied from the
        /// request. Bytes 4 and 5 stay as in the template.
        /// </summary>
        private byte[] LINKTEST_RSP = 
        { 
            0x00, 
            0x00, 
            0x00, 
            0x0A,   //length
            0xFF, 
            0xFF, 
            0x00, 
            0x00, 
            0x00,   //PType
            0x06, 
            0x00, 
            0x00, 
            0x00, 
            0x00
        };
        /// <summary>
        /// Frame length used to index the system bytes of LINKTEST_REQ and LINKTEST_RSP.
        /// </summary>
        private Int32 linktestReqRspSize = 14;

        /// <summary>
        /// Sent once, as a best-effort notice, at the start of ExecuteThreadDisconnect. Its system
        /// bytes are filled in the same way as SELECT_REQ's.
        /// </summary>
        private byte[] SEPARATE_REQ = 
        { 
            0x00, 
            0x00, 
            0x00, 
            0x0A,   //length
            0xFF, 
            0xFF, 
            0x00, 
            0x00, 
            0x00,   //PType
            0x09, 
            0x00, 
            0x00, 
            0x00, 
            0x00
        };

        /// <summary>
        /// Set from the status byte at index 7 of a received select reply: 0 gives ESTABLISHED, 1
        /// gives ALREADY_ACTIVE, 2 gives NOT_READY and 3 gives EXHAUST. A reply that arrives later
        /// than T6 is also recorded as CONNECT_EXHAUST. A select request from the peer sets
        /// ESTABLISHED.
        /// </summary>
        private enum SelectStatus
        {
            COMMUNICATION_ESTABLISHED = 0,
            COMMUNICATION_ALREADY_ACTIVE = 1,
            CONNECTION_NOT_READY = 2,
            CONNECT_EXHAUST = 3
        }

        /// <summary>
        /// Set from the status byte at index 7 of a received deselect reply, with 0, 1 and 2 mapped
        /// in order. Any other value leaves the flag unchanged.
        /// </summary>
        private enum DeSelectStatus
        {
            COMMUNICATION_ENDED = 0,
            COMMUNICATION_NOT_ESTABLISHED = 1,
            COMMUNICATION_BUSY = 2,
        }

        private enum ReasonCode
        {
            STYPE_NOT_SUPPORTED = 1,
            PTYPE_NOT_SUPPORTED = 2,
            TRANSACTION_NOT_OPENED = 3,
            ENTITY_NOT_SELECTED = 4
        }

        /// <summary>
        /// Holds the two device-ID bytes as strings. PerformOpenPort fills them with decimal text
        /// from driver.DeviceID. In auto-device mode, OnReceivedData overwrites them with two-digit
        /// hex text taken from incoming data frames.
        /// </summary>
        internal class DeviceIDBytes
        {
            internal DeviceIDBytes()
            {
                firstByte = "0";
                secondByte = "0";
            }

            internal DeviceIDBytes(string incomingFirstByte, string incomingSecondByte)
            {
                firstByte = incomingFirstByte;
                secondByte = incomingSecondByte;
            }

            private string firstByte;
            internal string FirstByte { get { return firstByte; } set { firstByte = value; } }

            private string secondByte;
            internal string SecondByte { get { return secondByte; } set { secondByte = value; } }
        }
        /// <summary>
        /// Decimal text of the device ID. In auto-device mode it is replaced from each incoming
        /// data frame.
        /// </summary>
        private string deviceID = "0";
        /// <summary>
        /// Copied from driver.AutoDevice at construction. When true, every incoming data message
        /// resets the device ID to the one found in that frame.
        /// </summary>
        private bool isAutoDeviceID = false;
        private DeviceIDBytes thisDeviceIDBytes;
        /// <summary>
        /// Manual-reset event that ExecuteThreadConnect waits on in active mode. PerformOpenPort
        /// resets it before sending SELECT_REQ. It is set when a select reply is handled, when the
        /// select timer fires, or when the port closes.
        /// </summary>
        private EventWaitHandle _SelectReqWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Read by ExecuteThreadConnect after the select wait to decide whether an active-mode open
        /// succeeds. It is set true only by a select reply with status 0 or 1 that arrives within
        /// T6.
        /// </summary>
        private bool hs_Local_Select_Req_Success = false;
        /// <summary>
        /// Set true when the peer sends a select request.
        /// </summary>
        private bool hs_Remote_Select_Req_Success = false;
        /// <summary>
        /// Cleared when a link-test reply is late or the T6 link-test timer fires, and set true by
        /// a timely reply.
        /// </summary>
        private bool hs_LinkTest_Req_Success = false;
        /// <summary>
        /// The starting value stays until the first select exchange.
        /// </summary>
        private SelectStatus selectStatusFlag = SelectStatus.CONNECTION_NOT_READY;
        private DeSelectStatus deSelectStatusFlag = DeSelectStatus.COMMUNICATION_NOT_ESTABLISHED;
        private ReasonCode reasonCodeFlag = ReasonCode.TRANSACTION_NOT_OPENED;

        #region delegate
        private delegate void DisconnectedHandler(object sender);
        private delegate void MessageSentHandler(string messageID);
        #endregion

        #region event

        private event DisconnectedHandler DisConnected;
        private event MessageSentHandler MessageSent;
        #endregion

        /// <summary>
        /// Set true before the listener thread is released or aborted, and set false whenever a new
        /// listener thread is started.
        /// </summary>
        private Boolean stopListenerThread = false;
        /// <summary>
        /// The accepted-connection Listener thread blocks on this auto-reset event. Setting it lets
        /// that thread return, so Join can finish.
        /// </summary>
        private EventWaitHandle ListenerThreadHandler = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// The active-mode socket. It is created in PerformOpenPort and closed and nulled in
        /// ExecuteThreadDisconnect, both under syncTcpListener.
        /// </summary>
        private TcpClient tcpClient;
        /// <summary>
        /// The passive-mode listener. It is stopped right after one client is accepted, and
        /// ExecuteThreadReConnect replaces it for the next listen cycle.
        /// </summary>
        private TcpListener tcpListener;
        /// <summary>
        /// Background thread that runs Listener. A new one is started for each listen cycle.
        /// </summary>
        private Thread listenerThread;
        /// <summary>
        /// Wraps the connected socket. Every send goes through it, and its events feed
        /// OnDisconnected, OnMessageSent, OnReceivedData and, in active mode, OnAsyncSent. It is
        /// replaced on each open or accept and cleaned up on close.
        /// </summary>
        private HsmsCarrier newHsmsCarrier;
        /// <summary>
        /// T6 timer for the active-mode select request. System.Timers.Timer repeats by default, but
        /// the first handler to reach it stops and nulls it, so its outcome is handled once.
        /// </summary>
        private System.Timers.Timer selectTimer;
        /// <summary>
        /// T6 timer for the outstanding link-test request. If a reply clears it first, the
        /// disconnect in linkTestTimer_Elapsed never happens.
        /// </summary>
        private System.Timers.Timer linkTestTimer;

        /// <summary>
        /// Time the last SELECT_REQ or LINKTEST_REQ was sent. Null means nothing is outstanding
        /// since the last open or close, and select or link-test replies that arrive while it is
        /// null are ignored. Replies compare their delay against T6 using this value.
        /// </summary>
        private DateTime? selectLinkTestTimeStamp = null;
        /// <summary>
        /// Created at the end of each successful PerformOpenPort. It is started with the link-test
        /// interval only after a timely link-test reply, and each tick runs
        /// periodicLinkTestTimer_timeout.
        /// </summary>
        private SecsTimer periodicLinkTestTimer;

        /// <summary>
        /// Only the setter is synchronized, which for an instance member locks on the object.
        /// Reads, and the checks built on them elsewhere, take no lock.
        /// </summary>
        private SecsPortState PortState
        {
            get;
            [MethodImpl(MethodImplOptions.Synchronized)]
            set;
        }

        /// <summary>
        /// Copies AutoDevice and DeviceID from the driver and starts the worker right away. The
        /// worker sits idle on its wait handle until the first command is queued.
        /// </summary>
        internal Hsms(SecsDriver driver)
        {
            this.stopListenerThread = false;
            this.driver = driver;
            this.isAutoDeviceID = driver.AutoDevice;
            this.deviceID = driver.DeviceID.ToString();
            this.thisDeviceIDBytes = new DeviceIDBytes();
            this._ConnectDisconnectThread = new Thread(ProcessConnectDisconnect);
            this._ConnectDisconnectThread.Start();
        }

        /// <summary>
        /// Writes debug text only while the logger is still set.
        /// </summary>
        private void LogDebug(String txt)
        {
            if (this.logger != null)
            {
                this.logger.Debug(txt);
            }
        }

        /// <summary>
        /// Writes errors only while the logger is still set.
        /// </summary>
        private void LogError(Object message)
        {
            if (this.logger != null)
            {
                this.logger.Error(message);
            }
        }

        /// <summary>
        /// The worker loop. The IsAlive test on its own thread stays true while the thread runs, so
        /// the loop ends only when Dispose aborts the thread. Each command is peeked under the
        /// lock, run outside it so other threads can keep enqueuing, and only then dequeued.
        /// Unknown strings are dequeued without effect, and an exception from a command is
        /// swallowed so the command is still dequeued.
        /// </summary>
        private void ProcessConnectDisconnect()
        {
            String nextCommand = null;
            while (this._ConnectDisconnectThread.IsAlive)
            {
                try
                {

                    // Count is checked again after each command, so a command the worker queues
                    // itself, such as ReConnect, runs without needing a wake-up signal.
                    while (this._ConnectDisconnectThreadQueue.Count > 0)
                    {
                        try
                        {
                            lock (this._ConnectDisconnectThreadQueue)
                            {
                                if (this._ConnectDisconnectThreadQueue.Count > 0)
                                {
                                    nextCommand = this._ConnectDisconnectThreadQueue.Peek();
                                }
                                else
                                {
                                    break;
                                }
                            }
                            switch (nextCommand)
                            {
                                case "Connect":
                                    ExecuteThreadConnect();
                                    break;
                                case "Disconnect":
                                    ExecuteThreadDisconnect();
                                    break;
                                case "OnDisconnect":
                                    ExecuteThreadOnDisconnect();
                                    break;
                                case "ReConnect":
                                    ExecuteThreadReConnect();
                                    break;
                                default:
                                    break;
                            }

                        }
                        catch { }
                        // Removing the command only after it ran is what OpenPort and ClosePort
                        // rely on. Their polling loops end only once the command has finished.
                        lock (this._ConnectDisconnectThreadQueue)
                        {
                            this._ConnectDisconnectThreadQueue.Dequeue();
                        }
                    }
                }
                catch { }
                // After the queue is drained, the worker blocks until the next Set. The handle is
                // auto-reset, so a Set that came in while a command was running leaves it
                // signalled and the loop runs again at once.
                if (this._ConnectDisconnectThread.IsAlive == true)
                {
                    this._ConnectDisconnectWaitHandle.WaitOne();
                }
            }
        }

        /// <summary>
        /// Retries PerformOpenPort until it succeeds or another command is queued. The Connect
        /// command is still at the head of the queue, so Count &gt; 1 means something else is
        /// waiting. For example, a Disconnect queued by ClosePort during a retry pause raises Count
        /// to 2 and ends the retries.
        /// </summary>
        private void ExecuteThreadConnect()
        {
            this.PortState = SecsPortState.OpeningPort;
            Boolean isPerformOpenPortSuccess = false;
            Boolean interrupted = false;
            while (isPerformOpenPortSuccess == false && interrupted == false)
            {
                isPerformOpenPortSuccess = this.PerformOpenPort();
                if (isPerformOpenPortSuccess == false)
                {
                    lock (this._ConnectDisconnectThreadQueue)
                    {
                        interrupted = this._ConnectDisconnectThreadQueue.Count > 1;
                    }
                    DateTime startOpenPort = DateTime.Now;
                    // Polls every millisecond. The Seconds component equals the whole seconds
                    // elapsed while under a minute, so each retry pause lasts about five seconds
                    // unless another command is queued first.
                    while (interrupted == false && (DateTime.Now - startOpenPort).Seconds < 5)
                    {
                        Thread.Sleep(1);
                        lock (this._ConnectDisconnectThreadQueue)
                        {
                            interrupted = this._ConnectDisconnectThreadQueue.Count > 1;
                        }
                    }
                }
            }

            // Outstanding transactions are cleared whatever the outcome, before the port state is
            // decided.
            driver.TransactionManager.clearTransactionList();//clear message transaction
            if (interrupted == true)
            {
                driver.addSecsError(new SecsError("Open Port interrupted by another Command.", (int)SecsDriver.errorCode.openPortInterrupted));
                // If the last attempt connected just as another command was queued, the method
                // returns with the state still OpeningPort and leaves that live connection to the
                // queued command.
                if (isPerformOpenPortSuccess == true)
                {
                    return;
                }
                this.PortState = SecsPortState.PortClose;
                this.selectLinkTestTimeStamp = null;
            }
            else
            {
                // In active mode the port is not open until the select handshake finishes, so the
                // method waits in 20 ms slices on the select event and stops early if another
                // command is queued.
                if (driver.ConnectionMode == SecsDriver.HSMSConnectionMode.ACTIVE)
                {
                    Boolean waitHandlerReset = false;
                    while (waitHandlerReset == false && interrupted == false)
                    {
                        waitHandlerReset = _SelectReqWaitHandle.WaitOne(20);
                        interrupted = this._ConnectDisconnectThreadQueue.Count > 1;
                    }
                    // Returning here leaves PortState at OpeningPort. The queued command, for
                    // example a Disconnect, takes over from that state.
                    if (interrupted == true)
                    {
                        return;
                    }
                    //if select req return error or socket is closed during select req
                    if (waitHandlerReset == true && (hs_Local_Select_Req_Success == false || this.IsConnected == false))
                    {
                        // Reached when the event was set but the select failed, timed out or the
                        // socket dropped. The port is reported closed and no connect is reported
                        // to the driver.
                        this.PortState = SecsPortState.PortClose;
                        return;
                    }
                    // In active mode the connection is reported only after the select succeeds.
                    // Passive mode reports it from Listener when a client is accepted.
                    driver.addConnect();
                }
                // In passive mode this is reached as soon as the listener is running, before any
                // client connects.
                this.PortState = SecsPortState.PortOpen;
            }
        }

        /// <summary>
        /// Full close used by ClosePort and by link loss in active mode. It sends a best-effort
        /// separate request, releases the socket or listener for the current mode, stops the
        /// periodic link test, drops the carrier and marks the port closed.
        /// </summary>
        private void ExecuteThreadDisconnect()
        {
            this.LogDebug("HSMS enter close port.");
            {
                driver.TransactionManager.clearTransactionList();
                PortState = SecsPortState.ClosingPort;

                #region SEPARATE_REQ

                if (newHsmsCarrier != null)
                {
                    // Fills SEPARATE_REQ's last four bytes in reverse order, as for SELECT_REQ,
                    // with sysByte[0] at index 13.
                    byte[] sysByte = driver.getNextSystemByte();
                    for (int i = 0; i <= 3; i++)
                    {
                        SEPARATE_REQ[selectReqRspSize - i - 1] = sysByte[i];
                    }
                    try
                    {
                        this.LogDebug("HSMS send 'SEPERATE_REQ'.");
                        // Sent asynchronously with no transaction. A failure is only logged, so
                        // teardown goes on whether or not the peer gets the notice.
                        newHsmsCarrier.SendAsync(SEPARATE_REQ, GenerateID(), null);
                    }
                    catch (Exception ex)
                    {
                        this.LogDebug("HSMS error sending Seperate Request. Exception: " + ex);
                    }
                }

                #endregion

                //clean up
                switch (driver.ConnectionMode)
                {
                    case SecsDriver.HSMSConnectionMode.ACTIVE:
                        // The lock is shared with PerformOpenPort, so an active socket is never
                        // closed while it is being built. The underlying Socket is closed before
                        // the TcpClient itself.
                        lock (syncTcpListener)
                        {
                            if (tcpClient != null)
                            {
                                this.LogDebug("HSMS shutting down 'tcpClient' in active mode.");
                                tcpClient.Client.Close();
                                tcpClient.Close();
                                tcpClient = null;
                                this.LogDebug("HSMS 'tcpClient' shut down complete in active mode.");
                            }
                        }
                        break;
                    case SecsDriver.HSMSConnectionMode.PASSIVE:
                        // In passive mode the listener thread is blocked either in Accept, when no
                        // client has connected yet, or on ListenerThreadHandler, after a client
                        // connected.
                        if (tcpListener != null)
                        {
                            this.LogDebug("HSMS shutting down 'listenerThread' Thread in passive mode.");
                            this.stopListenerThread = true;
                            this.ListenerThreadHandler.Set();
                            // When connected, the thread is parked on ListenerThreadHandler, which
                            // was just set, so Join returns as soon as it exits.
                            if (this.IsConnected)
                            {
                                this.listenerThread.Join();
                            }
                            else
                            {
                                // When no client has connected, the thread is blocked in
                                // AcceptTcpClient. Stopping the listener and aborting the thread
                                // frees it, and Listener's catch reports the resulting exception
                                // as an open-port error.
                                if (this.tcpListener != null)
                                {
                                    try
                                    {
                                        this.tcpListener.Stop();
                                    }
                                    catch { }
                                }
                                this.listenerThread.Abort();
                            }
                            this.LogDebug("HSMS 'listenerThread' Thread shut down success in passive mode.");

                            this.LogDebug("HSMS stopping 'tcpListener' in passive mode.");
                            // The listener is closed and stopped again and then nulled, even when
                            // Listener already stopped it after accepting, so
                            // ExecuteThreadReConnect sees no bound listener.
                            tcpListener.Server.Close();
                            tcpListener.Stop();
                            tcpListener = null;
                            this.LogDebug("HSMS 'tcpListener' stop success in passive mode.");
                        }
                        break;
                    case SecsDriver.HSMSConnectionMode.ALTERNATIVE:
                        break;
                }
                // Stops future link-test ticks. The next open creates a new timer.
                if (periodicLinkTestTimer != null)
                {
                    periodicLinkTestTimer.abortTimer();
                    periodicLinkTestTimer = null;
                }

                if (newHsmsCarrier != null)
                {
                    // Cleaning up the carrier after the mode-specific teardown ends its callbacks
                    // for this connection. The next open or accept builds a new carrier.
                    newHsmsCarrier.CleanUp();
                    newHsmsCarrier = null;
                }
                IsConnected = false;
                PortState = SecsPortState.PortClose;
                this.selectLinkTestTimeStamp = null;
                // Releases an ExecuteThreadConnect that may still be waiting for the select
                // outcome. It then sees the connection gone and returns.
                this._SelectReqWaitHandle.Set();
            }
            this.LogDebug("HSMS exit close port.");
        }

        /// <summary>
        /// Handles link loss reported through OnDisconnected. Active mode runs the full close, so
        /// the port ends closed. Passive mode drops only the current link, keeps PortState
        /// unchanged, and after up to T5 seconds queues ReConnect so that the listener accepts a
        /// new client.
        /// </summary>
        private void ExecuteThreadOnDisconnect()
        {
            this.LogDebug("Enter HSMS Disconnected handler.");
            if (driver.ConnectionMode == SecsDriver.HSMSConnectionMode.ACTIVE)
            {
                this.LogDebug("HSMS closing port in active mode. " + DateTime.Now);

                // The full close already sets IsConnected, PortState and the timestamp. They are
                // set again after the event, which is raised with any subscriber exception
                // swallowed.
                this.ExecuteThreadDisconnect();

                this.LogDebug("HSMS sending disconnected event to subscriber.");
                if (this.DisConnected != null)
                {
                    try
                    {
                        this.DisConnected(this);
                    }
                    catch { }
                }

                this.IsConnected = false;
                this.PortState = SecsPortState.PortClose;
                this.selectLinkTestTimeStamp = null;
                // Reports the disconnect to the driver only after the teardown and the event.
                driver.addDisconnect();
            }
            else if (driver.ConnectionMode == SecsDriver.HSMSConnectionMode.PASSIVE)
            {
                // The link test stops with the link, so that it cannot time out and abort the
                // next listener. The timer object stays for the next select, which starts it.
                if (periodicLinkTestTimer != null)
                    periodicLinkTestTimer.resetTimer();
                // Stops any pending T6 link-test timer so that it cannot fire again for a link
                // that is already gone.
                lock (syncLinkTestTimer)
                {
                    if (this.linkTestTimer != null)
                    {
                        this.linkTestTimer.Stop();
                        this.linkTestTimer = null;
                    }
                }
                this.LogDebug("HSMS stopping Listener Thread. " + DateTime.Now);
                // Releases the listener thread, then waits for it with Join if it had a client, or
                // aborts it if it is still blocked in Accept, as in ExecuteThreadDisconnect.
                this.stopListenerThread = true;
                this.ListenerThreadHandler.Set();
                if (this.IsConnected == true)
                {
                    this.listenerThread.Join();
                }
                else
                {
                    this.listenerThread.Abort();
                }
                this.LogDebug("HSMS Listener Thread sucessfully stopped. " + DateTime.Now);

                this.LogDebug("HSMS cleaning up HSMSCarrier." + DateTime.Now);
                // Dropping the carrier makes the next accept build a new one for the new
                // connection.
                newHsmsCarrier.CleanUp();
                newHsmsCarrier = null;

                this.LogDebug("HSMS sending disconnected event to subscriber.");
                if (this.DisConnected != null)
                {
                    try
                    {
                        this.DisConnected(this);
                    }
                    catch { }
                }

                this.IsConnected = false;
                // After the report, the method waits before listening again.
                driver.addDisconnect();
                // Waits up to driver.T5 seconds, checking every millisecond for another queued
                // command. TotalSeconds includes fractions, so with T5 = 10 the ReConnect is
                // queued about ten seconds after the drop, unless a Disconnect queued meanwhile
                // raises Count above 1 first.
                Boolean queuedCommand = false;
                DateTime startOpenPort = DateTime.Now;
                while (queuedCommand == false && (DateTime.Now - startOpenPort).TotalSeconds < driver.T5)
                {
                    Thread.Sleep(1);
                    lock (this._ConnectDisconnectThreadQueue)
                    {
                        queuedCommand = this._ConnectDisconnectThreadQueue.Count > 1;
                    }
                }
                // The check is repeated under the same lock as the enqueue, so a command that
                // arrived at the very end of the wait still prevents a ReConnect. The worker's
                // inner loop picks the new entry up without a Set.
                lock (this._ConnectDisconnectThreadQueue)
                {
                    queuedCommand = this._ConnectDisconnectThreadQueue.Count > 1;
                    if (queuedCommand == false)
                    {
                        this._ConnectDisconnectThreadQueue.Enqueue("ReConnect");
                    }
                }


            }
            this.LogDebug("Exit HSMS Disconnected handler.");
        }

        /// <summary>
        /// Starts a new listen cycle only if the port is still open, no listener is bound and no
        /// listener thread is alive. A ReConnect left over after ClosePort, or a duplicate one,
        /// therefore does nothing. The setup matches the passive branch of PerformOpenPort.
        /// </summary>
        private void ExecuteThreadReConnect()
        {
            this.LogDebug("HSMS starting new socket connection in passive mode. " + DateTime.Now);
            lock (this.syncTcpListener)
            {
                if (this.PortState == SecsPortState.PortOpen
                    && (this.tcpListener == null || this.tcpListener.Server.IsBound == false)
                    && (this.listenerThread == null || this.listenerThread.IsAlive == false))
                {
                    // Listens on every local address at the configured local port.
                    this.tcpListener = new TcpListener(IPAddress.Any, driver.NetworkPortLocal);
                    this.tcpListener.Start();
                    this.LogDebug("HSMS starting new client connection in passive mode. " + DateTime.Now);

                    this.listenerThread = new Thread(Listener);
                    this.listenerThread.IsBackground = true;
                    this.stopListenerThread = false;
                    this.ListenerThreadHandler.Reset();
                    this.listenerThread.Start();
                }
            }
        }

        /// <summary>
        /// Runs each time the periodic link-test timer fires. It arms a T6 response timer, which is
        /// cleared when a reply arrives or fires as a disconnect, resets the periodic timer and only
        /// then sends a new link test request, so the reply's restart of that timer is not undone.
        /// </summary>
        private void periodicLinkTestTimer_timeout()
        {
            // Any failure, including a send after the carrier has been cleared, is caught by the
            // empty catch, which ends this tick silently.
            try
            {
                this.LogDebug("Enter HSMS LinkTest Timer elapsed. " + DateTime.Now);

                // A T6 timer still pending from the previous request is dropped here without
                // raising a disconnect, so each tick starts a new T6 window.
                lock (syncLinkTestTimer)
                {
                    if (this.linkTestTimer != null)
                    {
                        this.linkTestTimer.Stop();
                        this.linkTestTimer.Enabled = false;
                        this.linkTestTimer = null;
                    }
                }
                // Finished transactions (completed, failed, timed out) are cleared on every
                // periodic link test; those still waiting for a reply stay.
                driver.TransactionManager.clearTransactionList();

                // Each link-test request gets a fresh system byte, written into bytes 10 to 13 in
                // reverse order.
                byte[] sysByte = driver.getNextSystemByte();
                for (int i = 0; i <= 3; i++)
                {
                    this.LINKTEST_REQ[linktestReqRspSize - i - 1] = sysByte[i];

                }

                this.LogDebug("Sending next 'LINKTEST_REQ'. " + DateTime.Now);
                lock (this.syncLinkTestTimer)
                {
                    if (this.linkTestTimer == null)
                    {
                        this.linkTestTimer = new System.Timers.Timer();
                        this.linkTestTimer.Interval = driver.T6 * 1000;
                        this.linkTestTimer.Elapsed += new ElapsedEventHandler(linkTestTimer_Elapsed);
                        this.linkTestTimer.Enabled = true;
                        this.linkTestTimer.Start();
                    }
                }

                this.LogDebug("Resetting looping LinkTest timer.");
                periodicLinkTestTimer.resetTimer();
                // The timestamp is set before the send, so the reply's measured delay also covers
                // the send itself.
                this.selectLinkTestTimeStamp = DateTime.Now;
                newHsmsCarrier.SendSync(LINKTEST_REQ, GenerateID());
                // The monitor entry is logged as outgoing, with the request frame as its data.
                driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeLinkTestReq, LINKTEST_REQ);

                this.LogDebug("Exit HSMS LinkTest Timer elapsed.");
            }
            catch { }

        }

        /// <summary>
        /// Body of one listen cycle on a background thread. It builds a carrier and subscribes its
        /// events, blocks until one client is accepted, and reports the connection. It then closes
        /// the listener so no second client is accepted and parks on ListenerThreadHandler until
        /// disconnect or close code releases it.
        /// </summary>
        private void Listener()
        {
            this.LogDebug("HSMS enter Listener Thread.");
            try
            {
                newHsmsCarrier = new HsmsCarrier();
                newHsmsCarrier.DisConnected += new HsmsCarrier.DisconnectedHandler(OnDisconnected);
                newHsmsCarrier.MessageSent += new HsmsCarrier.MessageSentHandler(OnMessageSent);
                newHsmsCarrier.ReceivedData += new HsmsCarrier.ReceivedDataHandler(OnReceivedData);

                // Blocks until a peer connects. If the listener is stopped or the thread is
                // aborted while waiting, the exception goes to the catch below.
                newHsmsCarrier.SetClient(tcpListener.AcceptTcpClient(), SecsDriver.HSMSConnectionMode.PASSIVE);
                newHsmsCarrier.Initialize();

                driver.addConnect();

                // IsConnected turns true only after the carrier has been initialized with the
                // accepted socket.
                IsConnected = true;

                // Only one client per cycle. The next client is accepted by a new listener that
                // ExecuteThreadReConnect creates.
                tcpListener.Server.Close();
                tcpListener.Stop();

                // Holds the thread until ExecuteThreadDisconnect or ExecuteThreadOnDisconnect sets
                // the handle, so that they can Join it.
                this.ListenerThreadHandler.WaitOne();
            }
            catch (Exception ex)
            {
                // The message carries the full exception text, and it goes both to the debug log
                // and to the driver as an open-port error.
                String errorMsg = String.Format("Socket connection fail during client connection in passive mode. Cause: {0}", ex.ToString());
                SecsError error = new SecsError(errorMsg, (int)SecsDriver.errorCode.secsIHSMSOpenPortError);
                this.LogDebug(errorMsg);
                driver.addSecsError(error);
                IsConnected = false;
            }
            this.LogDebug("HSMS exit Listener Thread.");
        }

        /// <summary>
        /// Entry point for link loss, reached from carrier events, timer callbacks and select or
        /// link-test failures in OnReceivedData. It runs on their threads, so it only queues
        /// OnDisconnect. Nothing is queued unless the port is open or opening, so losses during a
        /// ClosePort are ignored. No duplicate is queued while a Disconnect or OnDisconnect is
        /// already pending.
        /// </summary>
        private void OnDisconnected(object sender)
        {
            try
            {
                if (this.PortState == SecsPortState.PortOpen || this.PortState == SecsPortState.OpeningPort) //if developer disconnect PortState is not PortOpen
                {
                    lock (this._ConnectDisconnectThreadQueue)
                    {
                        if (this._ConnectDisconnectThreadQueue.Contains("Disconnect") == false && this._ConnectDisconnectThreadQueue.Contains("OnDisconnect") == false)
                        {
                            this._ConnectDisconnectThreadQueue.Enqueue("OnDisconnect");
                            this._ConnectDisconnectWaitHandle.Set();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Passes the carrier's sent notice on to this class's MessageSent event. A subscriber's
        /// exception is swallowed.
        /// </summary>
        private void OnMessageSent(String messageID)
        {
            try
            {
                if (MessageSent != null)
                {
                    MessageSent(messageID);
                }
            }
            catch { }
        }

        /// <summary>
        /// Subscribed only in active mode. It files a finished asynchronous send with the driver,
        /// as primary out when Active is PrimaryOut and as secondary out otherwise. A null
        /// transaction is ignored.
        /// </summary>
        private void OnAsyncSent(SecsTransaction trans)
        {
            try
            {
                if (trans != null)
                {
                    if (trans.Active == SecsTransaction.ActiveType.PrimaryOut)
                    {
                        try
                        {
                            driver.addPrimaryOut(trans);
                        }
                        catch (Exception ex)
                        {
                            this.LogDebug("HSMS error adding transaction into primary out queue. Exception: " + ex);
                        }
                    }
                    else
                    {
                        try
                        {
                            driver.addSecondaryOut(trans);
                        }
                        catch (Exception ex)
                        {
                            this.LogDebug("HSMS error adding transaction into secondary out queue. Exception: " + ex);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Dispatches one received frame. Indexes count from the start of the frame, so the
        /// four-byte length prefix occupies 0 to 3 and the header starts at 4. A zero at index 6
        /// marks a control frame, whose kind is read from index 9. Any other frame is a data
        /// message. An empty array is ignored, and any exception, such as one from a frame shorter
        /// than 14 bytes, is swallowed by the outer catch.
        /// </summary>
        private void OnReceivedData(byte[] incomingData)
        {
            try
            {
                this.LogDebug("HSMS enter data receive.");
                if (incomingData.Length > 0)
                {
                    if (incomingData[6] == 0)
                    {
                        if (incomingData[9] == 1)
                        {
                            // Kind 1, a select request from the peer: it is answered and followed
                            // at once by a local link test with its T6 timer. This is the usual
                            // passive-mode handshake.
                            this.LogDebug("HSMS received 'SELECT_REQ'.");
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeSelectReq, incomingData);
                            this.selectStatusFlag = SelectStatus.COMMUNICATION_ESTABLISHED;
                            this.hs_Remote_Select_Req_Success = true;

                            // Copies the session bytes (4 and 5) and the system bytes (10 to 13)
                            // from the request, so the reply matches it.
                            this.SELECT_RSP[4] = incomingData[4];
                            this.SELECT_RSP[5] = incomingData[5];
                            this.SELECT_RSP[selectReqRspSize - 4] = incomingData[selectReqRspSize - 4];
                            this.SELECT_RSP[selectReqRspSize - 3] = incomingData[selectReqRspSize - 3];
                            this.SELECT_RSP[selectReqRspSize - 2] = incomingData[selectReqRspSize - 2];
                            this.SELECT_RSP[selectReqRspSize - 1] = incomingData[selectReqRspSize - 1];

                            this.LogDebug("HSMS reply 'SELECT_REQ' with 'SELECT_RSP'.");
                            newHsmsCarrier.SendSync(SELECT_RSP, "~~SELECT_RSP~~" + GenerateID());
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeSelectRes, incomingData);

                            // A fresh system byte for the link test, written into bytes 10 to 13
                            // in reverse order.
                            byte[] sysByte = driver.getNextSystemByte();
                            for (int i = 0; i <= 3; i++)
                            {
                                this.LINKTEST_REQ[linktestReqRspSize - i - 1] = sysByte[i];
                            }
                            this.LogDebug("HSMS Sending 'LINKTEST_REQ'.");
                            lock (this.syncLinkTestTimer)
                            {
                                if (this.linkTestTimer == null)
                                {
                                    this.linkTestTimer = new System.Timers.Timer();
                                    this.linkTestTimer.Interval = driver.T6 * 1000;
                                    this.linkTestTimer.Elapsed += new ElapsedEventHandler(linkTestTimer_Elapsed);
                                    this.linkTestTimer.Enabled = true;
                                    this.linkTestTimer.Start();
                                }
                            }
                            // The timestamp is set before the send, so a quick reply is not
                            // ignored by the null check in the kind 6 branch.
                            this.selectLinkTestTimeStamp = DateTime.Now;
                            newHsmsCarrier.SendSync(LINKTEST_REQ, GenerateID());
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeLinkTestReq, incomingData);
                        }
                        else if (incomingData[9] == 2)
                        {
                            // Kind 2, a reply to a local select. Index 7 carries the status.
                            // Statuses 0 and 1 are accepted, 2 and 3 lead to the link-loss path,
                            // and other values only get the monitor entry.
                            this.LogDebug("HSMS received 'SELECT_RSP'.");
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeSelectRes, incomingData);

                            // A reply with status 0 or 1 is ignored unless a local select was sent
                            // since the last open, which is shown by the timestamp being set.
                            if (incomingData[7] == 0x0 || incomingData[7] == 0x1)
                            {
                                //check whether local select request has been sent
                                if (selectLinkTestTimeStamp != null)
                                {
                                    // The select timer is stopped first, so it cannot also time
                                    // out for a request that has already been answered.
                                    lock (this.syncSelectTimer)
                                    {
                                        if (this.selectTimer != null)
                                        {
                                            this.selectTimer.Stop();
                                            this.selectTimer.Enabled = false;
                                            this.selectTimer = null;
                                        }
                                    }
                                    // For example, with T6 = 10, a reply after 11.2 s gives
                                    // TotalSeconds 11.2, which is above 10, so the reply is
                                    // treated as a failure even though it arrived.
                                    TimeSpan elapsedtime = DateTime.Now.Subtract(selectLinkTestTimeStamp ?? DateTime.Now);
                                    if (elapsedtime.TotalSeconds > Convert.ToDouble(driver.T6)) //timeout after T6
                                    {
                                        this.hs_Local_Select_Req_Success = false;
                                        this.selectStatusFlag = SelectStatus.CONNECT_EXHAUST;
                                        this.LogDebug("HSMS received 'SELECT_RSP' but timeout after T6.");
                                        this.LogDebug("HSMS local 'SELECT_REQ' reply timeout. Going into dis-connected routine to re-start.");
                                        SecsError error = new SecsError("HSMS 'SELECT_REQ' reply timeout. Going into dis-connected routine to re-start.", (int)SecsDriver.errorCode.secsIHSMSSELECT_REQTimeOut);
                                        driver.addSecsError(error);
                                        // Queues link-loss handling, then releases
                                        // ExecuteThreadConnect, which sees the failed flag and
                                        // marks the port closed.
                                        OnDisconnected(this);
                                        this._SelectReqWaitHandle.Set();
                                    }
                                    else
                                    {
                                        // From here the select is a success. A link test is sent
                                        // before the waiting connect is released, so the port
                                        // opens with that link test still in flight.
                                        this.hs_Local_Select_Req_Success = true;
                                        this.LogDebug("HSMS local 'SELECT_REQ' success. Proceed to send 'LINKTEST_REQ'.");

                                        if (incomingData[7] == 0x0)
                                        {
                                            this.selectStatusFlag = SelectStatus.COMMUNICATION_ESTABLISHED;
                                        }
                                        else
                                        {
                                            this.selectStatusFlag = SelectStatus.COMMUNICATION_ALREADY_ACTIVE;
                                        }
                                        byte[] sysByte = driver.getNextSystemByte();

                                        for (int i = 0; i <= 3; i++)
                                        {
                                            this.LINKTEST_REQ[linktestReqRspSize - i - 1] = sysByte[i];
                                        }

                                        this.LogDebug("HSMS sending 'LINKTEST_REQ'. " + DateTime.Now);
                                        lock (this.syncLinkTestTimer)
                                        {
                                            if (this.linkTestTimer == null)
                                            {
                                                this.linkTestTimer = new System.Timers.Timer();
                                                this.linkTestTimer.Interval = driver.T6 * 1000;
                                                this.linkTestTimer.Elapsed += new ElapsedEventHandler(linkTestTimer_Elapsed);
                                                this.linkTestTimer.Enabled = true;
                                                this.linkTestTimer.Start();
                                            }
                                        }
                                        this.selectLinkTestTimeStamp = DateTime.Now;
                                        newHsmsCarrier.SendSync(LINKTEST_REQ, GenerateID());
                                        driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeLinkTestReq, incomingData);
                                        // Released last, after the flags and the link test are in
                                        // place, so ExecuteThreadConnect reads the final outcome.
                                        this._SelectReqWaitHandle.Set();
                                    }

                                }
                            }
                            else if (incomingData[7] == 0x2) //SELECT_REQ reply is connection not ready
                            {
                                // Status 2 means the peer is not ready. The select timer is
                                // stopped and the select fails through the same
                                // disconnect-and-release steps as a late reply.
                                this.hs_Local_Select_Req_Success = false;
                                this.selectStatusFlag = SelectStatus.CONNECTION_NOT_READY;
                                lock (this.syncSelectTimer)
                                {
                                    if (this.selectTimer != null)
                                    {
                                        this.selectTimer.Stop();
                                        this.selectTimer.Enabled = false;
                                        this.selectTimer = null;
                                    }
                                }
                                this.LogDebug("HSMS local 'SELECT_REQ' reply is 'connection not ready'. Going into dis-connected routine. " + DateTime.Now);
                                OnDisconnected(this);
                                this._SelectReqWaitHandle.Set();
                            }
                            else if (incomingData[7] == 0x3) ////SELECT_REQ reply is connection exhaust
                            {
                                // Status 3 is handled like status 2 but recorded as
                                // CONNECT_EXHAUST.
                                this.hs_Local_Select_Req_Success = false;
                                this.selectStatusFlag = SelectStatus.CONNECT_EXHAUST;

                                lock (this.syncSelectTimer)
                                {
                                    if (this.selectTimer != null)
                                    {
                                        this.selectTimer.Stop();
                                        this.selectTimer.Enabled = false;
                                        this.selectTimer = null;
                                    }
                                }
                                this.LogDebug("HSMS local 'SELECT_REQ' reply is 'connection exhaust'. Going into dis-connected routine. " + DateTime.Now);
                                OnDisconnected(this);
                                this._SelectReqWaitHandle.Set();
                            }
                        }
                        else if (incomingData[9] == 5)
                        {
                            // Kind 5, a link test from the peer. Only its system bytes are copied
                            // into the reply, which is sent at once.
                            this.LogDebug("HSMS received LinkTest Request.");
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeLinkTestReq, incomingData);
                            //reply that you accept LINKTEST_REQ
                            this.LINKTEST_RSP[linktestReqRspSize - 4] = incomingData[linktestReqRspSize - 4];
                            this.LINKTEST_RSP[linktestReqRspSize - 3] = incomingData[linktestReqRspSize - 3];
                            this.LINKTEST_RSP[linktestReqRspSize - 2] = incomingData[linktestReqRspSize - 2];
                            this.LINKTEST_RSP[linktestReqRspSize - 1] = incomingData[linktestReqRspSize - 1];
                            this.LogDebug("HSMS replying LinkTest Request.");
                            newHsmsCarrier.SendSync(LINKTEST_RSP, "~~LINKTEST_RSP~~" + GenerateID());
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeLinkTestRes, incomingData);
                        }
                        else if (incomingData[9] == 6)
                        {
                            // Kind 6, a reply to a local link test. It is ignored when no request
                            // is outstanding since the last open or close.
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeLinkTestRes, incomingData);
                            if (selectLinkTestTimeStamp != null)
                            {
                                this.LogDebug("HSMS received LinkTest Request reply. " + DateTime.Now);
                                this.hs_LinkTest_Req_Success = true;
                                lock (this.syncLinkTestTimer)
                                {
                                    if (this.linkTestTimer != null)
                                    {
                                        this.linkTestTimer.Stop();
                                        this.linkTestTimer.Enabled = false;
                                        this.linkTestTimer = null;
                                    }
                                }
                                //loop link test timer
                                periodicLinkTestTimer.resetTimer();

                                // The delay is measured from the request's timestamp. The periodic
                                // timer was already reset above, and it is restarted only if the
                                // reply came within T6, with the interval in ms. For example, a
                                // LinkTestInterval of 30 gives 30000.
                                TimeSpan elapsedtime = DateTime.Now.Subtract(selectLinkTestTimeStamp ?? DateTime.Now);
                                if (elapsedtime.TotalSeconds > Convert.ToDouble(driver.T6)) //timeout after T6
                                {
                                    this.hs_LinkTest_Req_Success = false;
                                    this.LogDebug("HSMS received 'LINKTEST_RSP' but timeout after T6. " + DateTime.Now);
                                    this.LogDebug("HSMS local 'LINKTEST_REQ' reply timeout. Going into dis-connected routine.");
                                    OnDisconnected(this);
                                }
                                else
                                {
                                    this.hs_LinkTest_Req_Success = true;
                                    this.LogDebug("HSMS local 'LINKTEST_REQ' success. " + DateTime.Now);
                                    periodicLinkTestTimer.startTimer("LinkTestTimer", driver.LinkTestInterval * 1000, 1000);
                                }
                            }
                        }
                        else if (incomingData[9] == 3)
                        {
                            // Kind 3, a deselect request from the peer. It is answered with its
                            // session and system bytes copied back, and the connection state is
                            // left as it is.
                            this.LogDebug("HSMS received DeSelect Request. " + DateTime.Now);
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeMsg, incomingData);

                            this.DESELECT_RSP[4] = incomingData[4];
                            this.DESELECT_RSP[5] = incomingData[5];
                            this.DESELECT_RSP[deselectReqRspSize - 4] = incomingData[deselectReqRspSize - 4];
                            this.DESELECT_RSP[deselectReqRspSize - 3] = incomingData[deselectReqRspSize - 3];
                            this.DESELECT_RSP[deselectReqRspSize - 2] = incomingData[deselectReqRspSize - 2];
                            this.DESELECT_RSP[deselectReqRspSize - 1] = incomingData[deselectReqRspSize - 1];
                            this.LogDebug("HSMS replying DeSelect Request.");
                            newHsmsCarrier.SendSync(DESELECT_RSP, "~~DESELECT_RSP~~" + GenerateID());
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeMsg, incomingData);
                        }
                        else if (incomingData[9] == 4)
                        {
                            // Kind 4, a deselect reply. Only its status is recorded. Nothing is
                            // closed or changed otherwise.
                            this.LogDebug("HSMS received DeSelect Request Reply. " + DateTime.Now);
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeMsg, incomingData);
                            if (incomingData[7] == 0)
                            {
                                this.deSelectStatusFlag = DeSelectStatus.COMMUNICATION_ENDED;
                            }
                            else if (incomingData[7] == 1)
                            {
                                this.deSelectStatusFlag = DeSelectStatus.COMMUNICATION_NOT_ESTABLISHED;
                            }
                            else if (incomingData[7] == 2)
                            {
                                this.deSelectStatusFlag = DeSelectStatus.COMMUNICATION_BUSY;
                            }
                        }
                    }
                    else
                    {
                        // In auto-device mode, bytes 4 and 5 are joined as hex text and read back
                        // as one number. For example, 0x01 and 0x2C give "012C", so deviceID
                        // becomes "300" and driver.DeviceID becomes 300. The two string bytes
                        // become "01" and "2C".
                        if (isAutoDeviceID == true)
                        {
                            String firstByte = incomingData[4].ToString("X2");
                            String secondByte = incomingData[5].ToString("X2");

                            lock (this.deviceID)
                            {
                                this.deviceID = Convert.ToInt32(firstByte + secondByte, 16).ToString();
                                driver.DeviceID = Convert.ToInt32(this.deviceID);
                                this.LogDebug("HSMS incoming message DeviceID: " + this.deviceID);
                            }
                            lock (this.thisDeviceIDBytes)
                            {
                                this.thisDeviceIDBytes.FirstByte = incomingData[4].ToString("X2");
                                this.thisDeviceIDBytes.SecondByte = incomingData[5].ToString("X2");
                            }
                        }

                        try
                        {
                            // Strips the four-byte length prefix, so the SecsHeader receives the
                            // 10 header bytes followed by the body.
                            byte[] secsData = new byte[incomingData.Length - 4];
                            Buffer.BlockCopy(incomingData, 4, secsData, 0, incomingData.Length - 4);

                            SecsHeader header = new SecsHeader();
                            header.ByteValue = secsData;

                            if (header.IsPrimary == true)//Primary
                            {
                                SecsTransaction newPrimary = null;
                                // The transaction is looked up by a name such as "S1F13" for
                                // stream 1, function 13. If this fails, the outer catch reports a
                                // processing error.
                                newPrimary = driver.Library.GetTransaction("S" + header.Stream + "F" + header.Function);
                                newPrimary.Init(header);

                                byte[] WBitByte = new byte[1];
                                WBitByte[0] = incomingData[6];

                                // BitArray puts bit 0 at the least significant bit, so index
                                // Length - 1 = 7 is the top bit of byte 6. For example, 0x81 sets
                                // it, so NeedReply is true.
                                BitArray wBitArray = new BitArray(WBitByte);
                                if (wBitArray[wBitArray.Length - 1] == true)
                                {
                                    newPrimary.NeedReply = true;
                                }
                                else
                                {
                                    newPrimary.NeedReply = false;
                                }

                                // The item body starts after the prefix and the header at byte 14.
                                // For a message with only a header, it is an empty array.
                                byte[] itemByteValue = new byte[incomingData.Length - 14];
                                Buffer.BlockCopy(incomingData, 14, itemByteValue, 0, incomingData.Length - 14);

                                newPrimary.Primary.Item = SecsItemHelper.FromByteToSecsItem(itemByteValue);
                                newPrimary.Primary.setByte(itemByteValue);
                                // The same top bit decides below whether the incoming primary
                                // waits for a reply or is already complete.
                                newPrimary.Active = SecsTransaction.ActiveType.PrimaryIn;
                                //only set status to waitforreply if the need reply=true
                                if (wBitArray[wBitArray.Length - 1] == true)
                                {
                                    newPrimary.State = SecsTransaction.TransactionState.Wait_For_Reply;
                                }
                                else//if primary message does not need reply, the transaction will completed
                                {
                                    newPrimary.State = SecsTransaction.TransactionState.Completed;
                                }
                                driver.addPrimaryIn(newPrimary);
                                driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeMsg, incomingData);
                                wBitArray = null;
                            }
                            else//Secondary
                            {
                                SecsTransaction newSecondary = null;
                                try
                                {
                                    // A reply is matched to its open primary through the header.
                                    // When no open transaction matches, the reply is reported as
                                    // unexpected and dropped.
                                    newSecondary = driver.TransactionManager.getOpenSecondaryTransaction(header);
                                    if (newSecondary != null)
                                    {
                                        byte[] itemByteValue = new byte[incomingData.Length - 14];
                                        Buffer.BlockCopy(incomingData, 14, itemByteValue, 0, incomingData.Length - 14);
                                        newSecondary.Secondary.Item = SecsItemHelper.FromByteToSecsItem(itemByteValue);
                                        newSecondary.Secondary.setByte(itemByteValue);
                                        newSecondary.Active = SecsTransaction.ActiveType.SecondaryIn;
                                        newSecondary.State = SecsTransaction.TransactionState.Completed;
                                        // The finished transaction goes to the driver before it is
                                        // removed from the manager.
                                        driver.addSecondaryIn(newSecondary);
                                        driver.TransactionManager.Remove(newSecondary);
                                        // After a matched reply, every finished transaction is
                                        // cleared too; those still waiting for a reply stay.
                                        driver.TransactionManager.clearTransactionList();
                                        driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeMsg, incomingData);
                                    }
                                    else
                                    {
                                        SecsError error = new SecsError("Received unexpected secondary message:" + header, (int)SecsDriver.errorCode.secsIHSMSReceivedUnexpectedMessage);
                                        driver.addSecsError(error);
                                        this.LogDebug("HSMS received unexpected secondary message.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SecsError error = new SecsError("Received unexpected secondary message.", (int)SecsDriver.errorCode.secsIHSMSReceivedUnexpectedMessage);
                                    driver.addSecsError(error);
                                    this.LogDebug("HSMS received unexpected secondary message. Exception: " + ex);
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            SecsError error = new SecsError("HSMS error processing received data.", (int)SecsDriver.errorCode.secsIHSMSErrorProcessingReceivedData);
                            driver.addSecsError(error);
                            this.LogError("HSMS processing received data. Exception: " + exp);
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs on a timer thread T6 seconds after a local select request. It always marks the
        /// select failed and reports a timeout error. Only if the timer was still set, meaning no
        /// reply handler had cleared it, does it queue link-loss handling and release the waiting
        /// ExecuteThreadConnect.
        /// </summary>
        private void selectTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            try
            {
                this.hs_Local_Select_Req_Success = false;
                driver.addSecsError(new SecsError("Select.Req timeout.", (int)SecsDriver.errorCode.secsIHSMSSELECT_REQTimeOut));
                Boolean disconnectTimerTimeOut = false;
                lock (this.syncSelectTimer)
                {
                    if (this.selectTimer != null)
                    {
                        this.selectTimer.Stop();
                        this.selectTimer.Enabled = false;
                        this.selectTimer = null;
                        disconnectTimerTimeOut = true;
                    }
                }

                if (disconnectTimerTimeOut == true)
                {
                    this.LogDebug("HSMS 'SELECT_REQ' timeout. Going into dis-connected routine. " + DateTime.Now);
                    try
                    {
                        OnDisconnected(this);
                    }
                    catch { }
                    this._SelectReqWaitHandle.Set();
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on a timer thread T6 seconds after a link-test request. Whichever of this handler
        /// and the reply handler nulls linkTestTimer first is the one that acts, so a timely reply
        /// prevents the disconnect here.
        /// </summary>
        private void linkTestTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            try
            {
                Boolean disconnectTimerTimeOut = false;
                lock (this.syncLinkTestTimer)
                {
                    if (this.linkTestTimer != null)
                    {
                        this.hs_LinkTest_Req_Success = false;
                        this.linkTestTimer.Stop();
                        this.linkTestTimer.Enabled = false;
                        this.linkTestTimer = null;
                        disconnectTimerTimeOut = true;
                    }
                }
                if (disconnectTimerTimeOut == true)
                {
                    this.LogDebug("HSMS 'LINKTEST_REQ' timeout. Going into dis-connected routine. " + DateTime.Now);
                    try
                    {
                        OnDisconnected(this);
                    }
                    catch { }
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Builds a message ID for the carrier. It multiplies (byte + 1) over the 16 bytes of a new
        /// Guid, which wraps around in the default unchecked context, subtracts the current ticks
        /// and formats the result as lowercase hex.
        /// </summary>
        private String GenerateID()
        {
            long product = 1;
            foreach (byte b in Guid.NewGuid().ToByteArray())
            {
                product *= (b + 1);
            }
            return string.Format("{0:x}", product - DateTime.Now.Ticks);

        }

        /// <summary>
        /// Aborts the worker, wakes it so that the abort can take effect, clears and drops the
        /// command queue, and releases the logger. Sockets, timers and the listener thread are not
        /// touched here. The logger is released even when disposing is false.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (this.isDisposed == false)
            {
                if (disposing == true)
                {
                    try
                    {
                        if (this._ConnectDisconnectThread != null)
                        {
                            if (this._ConnectDisconnectThread.IsAlive == true)
                            {
                                try
                                {
                                    // Abort goes before Set, so an idle worker leaves its WaitOne
                                    // and meets the abort.
                                    this._ConnectDisconnectThread.Abort();
                                    this._ConnectDisconnectWaitHandle.Set();
                                }
                                catch { }
                            }
                        }
                        this._ConnectDisconnectThread = null;
                        if (this._ConnectDisconnectThreadQueue != null)
                        {
                            try
                            {
                                this._ConnectDisconnectThreadQueue.Clear();
                            }
                            catch { }
                        }
                        this._ConnectDisconnectThreadQueue = null;
                    }
                    catch (Exception ex)
                    {
                        this.LogError(ex);
                    }
                }
            }

            try
            {
                logger = null;
            }
            catch
            {
            }

            this.isDisposed = true;
        }

        #region protocol abstract methods
        /// <summary>
        /// Refuses when the port is already open or opening, returning true only when it is open.
        /// Otherwise it queues Connect, unless one is already queued, and blocks the caller in 20
        /// ms polls until the worker removes Connect. It then returns whether the port ended open.
        /// If Dispose has nulled the queue, the wait ends at once.
        /// </summary>
        internal override bool OpenPort()
        {
            if (this.PortState == SecsPortState.PortOpen || this.PortState == SecsPortState.OpeningPort)
            {
                if (this.PortState == SecsPortState.PortOpen)
                {
                    driver.addSecsError(new SecsError("Port already Open.", (int)SecsDriver.errorCode.portIsOpen));
                }
                else
                {
                    driver.addSecsError(new SecsError("Already Opening Port.", (int)SecsDriver.errorCode.openPortInProgress));
                }

                return this.PortState == SecsPortState.PortOpen;
            }
            else
            {
                Boolean commandQueued = false;
                lock (this._ConnectDisconnectThreadQueue)
                {
                    if (this._ConnectDisconnectThreadQueue.Contains("Connect") == false)
                    {
                        this._ConnectDisconnectThreadQueue.Enqueue("Connect");
                        this._ConnectDisconnectWaitHandle.Set();
                    }
                    else
                    {
                        driver.addSecsError(new SecsError("Open Port is queued.", (int)SecsDriver.errorCode.openPortInProgress));
                        return false;
                    }
                }
                // The command may already be finished by now, in which case the loop below is
                // skipped.
                lock (this._ConnectDisconnectThreadQueue)
                {
                    commandQueued = this._ConnectDisconnectThreadQueue.Contains("Connect") == false;
                }
                while (commandQueued == false)
                {
                    Thread.Sleep(20);
                    if (this._ConnectDisconnectThreadQueue != null)
                    {
                        lock (this._ConnectDisconnectThreadQueue)
                        {
                            commandQueued = this._ConnectDisconnectThreadQueue.Contains("Connect") == false;
                        }
                    }
                    else
                    {
                        commandQueued = true;
                    }
                }
                return this.PortState == SecsPortState.PortOpen;
            }
        }

        /// <summary>
        /// Opens the transport once. Active mode connects, sends SELECT_REQ and starts the select
        /// timer, and the select result comes later. Passive mode starts the listener thread. It
        /// returns false to make ExecuteThreadConnect retry: on a socket failure, on an invalid
        /// device ID, or in passive mode when setup is blocked or fails.
        /// </summary>
        private Boolean PerformOpenPort()
        {

            this.LogDebug("HSMS Open Port start.");
            // An ID above 65535 does not fit into two header bytes. It is reported, and the method
            // falls through to return false.
            if (driver.DeviceID > 65535)
            {
                SecsError error = new SecsError("Device ID must be between 0 to 65535.", (int)SecsDriver.errorCode.secsIHSMSInvalidDeviceID);
                driver.addSecsError(error);
                this.LogDebug("Invalid DeviceID. DeviceID must be between 0 to 65535.");
            }
            else
            {
                this.stopListenerThread = false;
                // Splits the hex form into two byte strings. For example, 300 gives "12C", so case
                // 3 yields "1" and "44". 4660 gives "1234", which yields "18" and "52". 5 gives
                // "05", which yields "0" and "5".
                string digit = (driver.DeviceID).ToString("X2");

                switch (digit.Length)
                {
                    case 1:
                        this.thisDeviceIDBytes.FirstByte = "0";
                        this.thisDeviceIDBytes.SecondByte = byte.Parse(digit, System.Globalization.NumberStyles.HexNumber).ToString();
                        break;
                    case 2:
                        this.thisDeviceIDBytes.FirstByte = "0";
                        this.thisDeviceIDBytes.SecondByte = byte.Parse(digit, System.Globalization.NumberStyles.HexNumber).ToString();
                        break;
                    case 3:
                        this.thisDeviceIDBytes.FirstByte = byte.Parse(digit.Substring(0, 1), System.Globalization.NumberStyles.HexNumber).ToString();
                        this.thisDeviceIDBytes.SecondByte = byte.Parse(digit.Substring(1, 2), System.Globalization.NumberStyles.HexNumber).ToString();
                        break;
                    case 4:
                        this.thisDeviceIDBytes.FirstByte = byte.Parse(digit.Substring(0, 2), System.Globalization.NumberStyles.HexNumber).ToString();
                        this.thisDeviceIDBytes.SecondByte = byte.Parse(digit.Substring(2, 2), System.Globalization.NumberStyles.HexNumber).ToString();
                        break;
                }
                // Cleared so that replies arriving before the new request are ignored.
                this.selectLinkTestTimeStamp = null;
                switch (driver.ConnectionMode)
                {
                    case SecsDriver.HSMSConnectionMode.ACTIVE:
                        try
                        {
                            lock (syncTcpListener)
                            {
                                this.LogDebug("HSMS connection mode active. Opening port.");
                                // The constructor connects right away. A SocketException here
                                // lands in the catch below, which returns false so the connect is
                                // retried about five seconds later.
                                this.tcpClient = new TcpClient(driver.NetworkAddressRemote, driver.NetworkPortRemote);
                                // Turns off send coalescing so that the small control frames go
                                // out at once.
                                this.tcpClient.NoDelay = true;
                                this.newHsmsCarrier = new HsmsCarrier(tcpClient, SecsDriver.HSMSConnectionMode.ACTIVE);
                                this.newHsmsCarrier.Initialize();
                            }

                            SecsWarning warning = new SecsWarning("TCP Connection established.", (int)SecsDriver.warningCode.success);
                            driver.addSecsWarning(warning);
                            this.IsConnected = true;

                            this.newHsmsCarrier.DisConnected += new HsmsCarrier.DisconnectedHandler(OnDisconnected);
                            this.newHsmsCarrier.MessageSent += new HsmsCarrier.MessageSentHandler(OnMessageSent);
                            this.newHsmsCarrier.ReceivedData += new HsmsCarrier.ReceivedDataHandler(OnReceivedData);
                            this.newHsmsCarrier.OnAsyncSent += new HsmsCarrier.OnAsyncSentHandler(OnAsyncSent);

                            // A fresh system byte for SELECT_REQ, written into bytes 10 to 13 in
                            // reverse order.
                            byte[] sysByte = driver.getNextSystemByte();
                            for (int i = 0; i <= 3; i++)
                            {
                                this.SELECT_REQ[selectReqRspSize - i - 1] = sysByte[i];
                            }

                            this.LogDebug("HSMS open port success. Sending 'SELECT_REQ'. " + DateTime.Now);

                            // The event is reset under the select lock before the timer starts and
                            // the request goes out, so a reply or timeout that sets it can never
                            // be undone by a later reset.
                            lock (this.syncSelectTimer)
                            {
                                this._SelectReqWaitHandle.Reset();
                                if (this.selectTimer == null)
                                {
                                    this.selectTimer = new System.Timers.Timer();
                                    this.selectTimer.Interval = driver.T6 * 1000;
                                    this.selectTimer.Elapsed += new ElapsedEventHandler(selectTimer_Elapsed);
                                    this.selectTimer.Enabled = true;
                                    this.selectTimer.Start();
                                }
                            }
                            // The timestamp is set before the send, because the reply handler
                            // ignores replies while it is null.
                            this.selectLinkTestTimeStamp = DateTime.Now;
                            newHsmsCarrier.SendSync(SELECT_REQ, GenerateID());
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeSelectReq, SELECT_REQ);
                        }
                        catch (SocketException)
                        {
                            SecsWarning warning = new SecsWarning("Socket connection fail during open port. Retry 5 seconds later.", (int)SecsDriver.warningCode.secsIHSMSOpenPortError);
                            this.LogDebug("Socket connection fail during open port. Retry 5 seconds later.");
                            driver.addSecsWarning(warning);
                            IsConnected = false;
                            return false;
                        }
                        break;
                    case SecsDriver.HSMSConnectionMode.PASSIVE:
                        this.LogDebug("HSMS connection mode passive. Opening port.");

                        try
                        {
                            lock (syncTcpListener)
                            {
                                // A new listener and thread start only while opening with nothing
                                // already bound or running. Otherwise the result is true when
                                // something is already open or listening, and false when not.
                                if (this.PortState == SecsPortState.OpeningPort
                                    && (this.tcpListener == null || this.tcpListener.Server.IsBound == false)
                                    && (this.listenerThread == null || this.listenerThread.IsAlive == false))
                                {
                                    tcpListener = new TcpListener(IPAddress.Any, driver.NetworkPortLocal);
                                    tcpListener.Start();
                                    this.listenerThread = new Thread(Listener);
                                    this.listenerThread.IsBackground = true;
                                    this.stopListenerThread = false;
                                    this.ListenerThreadHandler.Reset();
                                    this.listenerThread.Start();
                                }
                                else
                                {
                                    if (this.PortState == SecsPortState.PortOpen
                                        || this.tcpListener != null && this.tcpListener.Server.IsBound == true
                                        || this.listenerThread != null && this.listenerThread.IsAlive == true)
                                    {
                                        return true;
                                    }

                                    return false;
                                }
                            }


                        }
                        catch (Exception)
                        {
                            SecsError error = new SecsError("Socket connection fail during open port in passive mode.", (int)SecsDriver.errorCode.secsIHSMSOpenPortError);
                            this.LogDebug("Socket connection fail during open port in passive mode.");
                            driver.addSecsError(error);
                            if (this.tcpListener != null)
                            {
                                try
                                {
                                    this.tcpListener.Stop();
                                }
                                catch { }
                            }
                            return false;
                        }
                        break;
                    case SecsDriver.HSMSConnectionMode.ALTERNATIVE:
                        break;
                }

                // A new periodic timer is made for each open. It does not tick until the first
                // timely link-test reply starts it.
                this.periodicLinkTestTimer = new SecsTimer();
                this.periodicLinkTestTimer.timeout += new SecsTimer.TimeoutHandler(periodicLinkTestTimer_timeout);
                this.LogDebug("HSMS Open Port end.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refuses when the port is closed or closing, returning true only when it is closed.
        /// Otherwise it queues Disconnect and blocks in 20 ms polls until the worker removes it. A
        /// queued Disconnect also stops a pending Connect retry, through the Count &gt; 1 checks.
        /// </summary>
        internal override bool ClosePort()
        {
            if (this.PortState == SecsPortState.PortClose || this.PortState == SecsPortState.ClosingPort)
            {
                return this.PortState == SecsPortState.PortClose;
            }
            else
            {
                lock (this._ConnectDisconnectThreadQueue)
                {
                    // If a Disconnect is already waiting, this call returns false at once instead
                    // of waiting for it.
                    if (this._ConnectDisconnectThreadQueue.Contains("Disconnect") == true)
                    {
                        return false;
                    }
                    this._ConnectDisconnectThreadQueue.Enqueue("Disconnect");
                    this._ConnectDisconnectWaitHandle.Set();
                }
                Boolean commandQueued = false;
                lock (this._ConnectDisconnectThreadQueue)
                {
                    commandQueued = this._ConnectDisconnectThreadQueue.Contains("Disconnect") == false;
                }
                while (commandQueued == false)
                {
                    Thread.Sleep(20);
                    lock (this._ConnectDisconnectThreadQueue)
                    {
                        commandQueued = this._ConnectDisconnectThreadQueue.Contains("Disconnect") == false;
                    }
                }
                return this.PortState == SecsPortState.PortClose;
            }
        }

        /// <summary>
        /// Frames and sends one transaction. The result goes to the transaction (sendFail, state,
        /// reply timer) and to the driver's queues, and there is no return value. Without a
        /// connection, it only calls sendFail.
        /// </summary>
        internal override void Send(SecsTransaction trans)
        {
            if (!IsConnected)
            {
                this.LogDebug("HSMS Send: Not Connected!");
                trans.sendFail();
            }
            else
            {
                this.LogDebug("HSMS enter transaction send.");
                if (trans.Active == SecsTransaction.ActiveType.PrimaryOut)
                {
                    // An outgoing primary is marked as waiting for a reply and gets a new system
                    // byte. The header's W flag follows NeedReply.
                    trans.State = SecsTransaction.TransactionState.Wait_For_Reply;
                    trans.Active = SecsTransaction.ActiveType.PrimaryOut;
                    trans.SystemByte = driver.getNextSystemByte();

                    SecsHeader newSecsHeader = new SecsHeader();
                    if (trans.NeedReply == true)
                    {
                        newSecsHeader.setHeader(driver.DeviceID, trans.Primary.Stream, trans.Primary.Function, 0, 0, true, false, trans.SystemByte);
                    }
                    else
                    {
                        newSecsHeader.setHeader(driver.DeviceID, trans.Primary.Stream, trans.Primary.Function, 0, 0, false, false, trans.SystemByte);
                    }
                    byte[] body = new byte[trans.Primary.Item.LengthByteSize];
                    body = SecsItemHelper.FromSecsItemToByte(trans.Primary.Item);

                    // The frame is a four-byte big-endian length, then the 10-byte header, then
                    // the body. For example, a 20-byte body gives length 30 and a 34-byte array.
                    // On a little-endian machine GetBytes returns 1E 00 00 00, reversed here to 00
                    // 00 00 1E.
                    int rawMessageBodyLength = body.Length + 10;
                    byte[] RawLength = BitConverter.GetBytes(rawMessageBodyLength);
                    byte[] SecsMessageArray = new byte[rawMessageBodyLength + 4];

                    SecsMessageArray[0] = RawLength[3];
                    SecsMessageArray[1] = RawLength[2];
                    SecsMessageArray[2] = RawLength[1];
                    SecsMessageArray[3] = RawLength[0];

                    Buffer.BlockCopy(newSecsHeader.ByteValue, 0, SecsMessageArray, 4, 10);//Header
                    Buffer.BlockCopy(body, 0, SecsMessageArray, 14, body.Length);

                    try
                    {
                        // Registered before sending, so a fast reply can be matched in
                        // OnReceivedData. A failure here is only logged.
                        driver.TransactionManager.Add(trans);
                    }
                    catch (Exception ex)
                    {
                        this.LogDebug("HSMS error adding transaction into transaction manager during transaction send. Exception: " + ex);
                    }
                    SendSync(SecsMessageArray, string.Empty);
                    // The T3 reply timer, with seconds converted to ms, starts after the send.
                    trans.startReplyTimer(driver.T3 * 1000, 1000);
                    try
                    {
                        driver.addPrimaryOut(trans);
                    }
                    catch (Exception ex)
                    {
                        this.LogDebug("HSMS error adding transaction into primary out queue. Exception: " + ex);
                    }

                    driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeMsg, SecsMessageArray);
                }
                else //Secondary
                {
                    // A reply reuses the primary's device ID and system byte from the transaction,
                    // so the peer can match it. It is complete once sent because no answer is
                    // expected.
                    trans.State = SecsTransaction.TransactionState.Completed;
                    trans.Active = SecsTransaction.ActiveType.SecondaryOut;
                    SecsHeader newSecsHeader = new SecsHeader();
                    newSecsHeader.setHeader(trans.DeviceID, trans.Secondary.Stream, trans.Secondary.Function, 0, 0, false, false, trans.SystemByte);
                    byte[] body = new byte[trans.Secondary.Item.LengthByteSize];
                    body = SecsItemHelper.FromSecsItemToByte(trans.Secondary.Item);

                    int rawMessageBodyLength = body.Length + 10;
                    byte[] RawLength = BitConverter.GetBytes(rawMessageBodyLength);
                    byte[] SecsMessageArray = new byte[rawMessageBodyLength + 4];

                    SecsMessageArray[0] = RawLength[3];
                    SecsMessageArray[1] = RawLength[2];
                    SecsMessageArray[2] = RawLength[1];
                    SecsMessageArray[3] = RawLength[0];

                    Buffer.BlockCopy(newSecsHeader.ByteValue, 0, SecsMessageArray, 4, 10);//Header
                    Buffer.BlockCopy(body, 0, SecsMessageArray, 14, body.Length);

                    SendSync(SecsMessageArray, string.Empty);

                    try
                    {
                        driver.addSecondaryOut(trans);
                    }
                    catch (Exception ex)
                    {
                        this.LogDebug("HSMS error adding transaction into secondary out queue. Exception: " + ex);
                    }

                    driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeMsg, SecsMessageArray);
                }
                this.LogDebug("HSMS exit transaction send.");
            }
        }
        #endregion
        #region private methods

        /// <summary>
        /// Sends through the current carrier. Any exception, including one from a carrier that has
        /// already been cleared, is logged and not rethrown, so Send goes on to record the
        /// transaction either way.
        /// </summary>
        internal void SendSync(Byte[] sendData, String messageID)
        {
            this.LogDebug("HSMS enter send synchronous.");
            try
            {
                newHsmsCarrier.SendSync(sendData, messageID);
            }
            catch (Exception ex)
            {
                this.LogDebug("HSMS error in send synchronous. Exception: " + ex);
            }
            this.LogDebug("HSMS exit send synchronous.");
        }

        /// <summary>
        /// Queues an asynchronous send through the current carrier. In active mode the finished
        /// send comes back through OnAsyncSent. Exceptions are logged and not rethrown.
        /// </summary>
        internal void SendAsync(Byte[] sendData, string messageID, SecsTransaction trans)
        {
            this.LogDebug("HSMS enter send asynchronous.");
            try
            {
                newHsmsCarrier.SendAsync(sendData, messageID, trans);
            }
            catch (Exception ex)
            {
                this.LogDebug("HSMS error in send asynchronous. Exception: " + ex);
            }
            this.LogDebug("HSMS exit send asynchronous.");
        }
        #endregion
        #region IDisposable Members
        /// <summary>
        /// Cleans up hsms connection and resources.
        /// </summary>
        public override void Dispose()
        {
            // Runs the full cleanup and tells the runtime that no finalizer pass is needed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
