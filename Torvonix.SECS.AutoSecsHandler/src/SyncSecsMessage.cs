/*
 * Sends a SECS transaction and blocks the caller until its reply arrives, the optional timeout
 * expires, or right away when no reply is needed. Execute subscribes to the driver's SecondaryIn
 * only for the length of the call and polls two flags every 10 ms. The driver event sets the reply
 * flag and a one-shot timer sets the timeout flag, both under syncLock. syncExec makes Execute
 * calls on one instance run one at a time.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Torvonix.SECS.Driver;

namespace Torvonix.SECS.AutoSecsHandler
{
    internal class SyncSecsMessage
    {
        private SecsDriver Driver { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        private bool ReplyReceived 
        {
            get
            {
                return _ReplyReceived;
            }
            set
            {
                lock(syncLock)
                {
                    _ReplyReceived = value;
                }
            }
        }

        private bool TimeoutOccurred 
        {
            get 
            {
                return _TimeoutOccurred;
            }
            set
            {
                lock(syncLock)
                {
                    _TimeoutOccurred = value;
                }
            }
        }

        private SecsTransaction ReceivedTransaction { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }

        private Timer _TimeoutTimer = null;
        private bool _TimeoutOccurred = false;
        private bool _ReplyReceived = false;

        private object syncLock = new object();
        private object syncExec = new object();

        public SyncSecsMessage(SecsDriver driver)
        {
            this.Driver = driver;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Driver_SecondaryIn(SecsTransaction trans)
        {
            // Only a transaction equal to the one being waited for counts as the reply; other
            // secondaries from the same driver are ignored.
            if (trans == ReceivedTransaction)
            {
                try
                {
                    ReceivedTransaction = trans;
                    ReplyReceived = true;
                }
                catch
                {
                }
            }
        }

        private void TimeoutTimerCallback(Object state)
        {
            try
            {
                TimeoutOccurred = true;
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// On a reply, successful is true and the received transaction is returned. On a timeout or
        /// any exception, including one from Send, successful is false and the transaction passed
        /// in is returned. A timeout of zero or less waits without limit.
        /// </summary>
        public SecsTransaction Execute(SecsTransaction transaction, int timeout, out bool successful)
        {
            lock (syncExec)
            {
                try
                {
                    try
                    {
                        Driver.SecondaryIn += new SecsDriver.SecondaryInHandler(Driver_SecondaryIn);
                        ReplyReceived = false;
                        TimeoutOccurred = false;
                        ReceivedTransaction = transaction;
                        transaction.Send();

                        if (transaction.NeedReply)
                        {
                            if (timeout > 0)
                            {
                                // One-shot timer: a period of Timeout.Infinite means it fires only
                                // once.
                                _TimeoutTimer = new Timer(TimeoutTimerCallback, null, timeout, Timeout.Infinite);
                            }

                            while (!ReplyReceived && !TimeoutOccurred)
                            {
                                Thread.Sleep(10);
                            }

                            if (_TimeoutTimer != null)
                            {
                                _TimeoutTimer.Dispose();
                                _TimeoutTimer = null;
                            }
                        }
                        else
                        {
                            // A transaction that needs no reply counts as successful as soon as
                            // Send returns.
                            ReplyReceived = true;
                        }

                        if (ReplyReceived)
                        {
                            successful = true;
                            return ReceivedTransaction;
                        }
                        else
                        {
                            // Caught just below, so a timeout comes out as successful = false
                            // with the original transaction returned.
                            throw new Exception("Timeout");
                        }
                    }
                    catch
                    { 
                    
                    }
                }
                finally
                {
                    // Unsubscribing in finally keeps the handler from staying attached after the
                    // call, even when an exception was swallowed.
                    Driver.SecondaryIn -= new SecsDriver.SecondaryInHandler(Driver_SecondaryIn);
                }
            }
            // Reached only through the swallowed exceptions above.
            successful = false;
            return transaction;
        }
    }
}
