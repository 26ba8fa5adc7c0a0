/*
 * Chooses the protocol from driver.Protocol, with HSMS or SECS-I for both the RS-232 and the TCP
 * type, and forwards opening, closing, connection state and sending to it, so the rest of the
 * driver uses one object whatever the line.
 */
using System;
using log4net;

namespace Torvonix.SECS.Driver
{
    internal class SecsII: IDisposable
    {

        private SecsDriver driver;
        private SecsProtocol protocol = null;

        ILog logger = LogManager.GetLogger("Torvonix.SECS.Driver");
        #region constructor
        internal SecsII(SecsDriver driver)
        {
            this.driver = driver;

            // Any other protocol type leaves protocol null; then ClosePort returns false and the
            // other calls throw.
            switch (driver.Protocol)
            {
                case SecsDriver.SecsProtocolType.HSMS:
                    protocol = new Hsms(this.driver);
                    break;
                case SecsDriver.SecsProtocolType.SECSI_RS232:
                    protocol = new SecsI(this.driver);
                    break;
                case SecsDriver.SecsProtocolType.SECSI_TCP:
                    protocol = new SecsI(this.driver);
                    break;
            }
        }
        #endregion

        #region interface
        internal bool ClosePort()
        {
            try
            {
                // Exceptions from the protocol's close become a false result; openPort below
                // passes exceptions through.
                return protocol.ClosePort();
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal bool openPort()
        {
            return protocol.OpenPort();
        }

        internal bool isConnected
        {
            get { return protocol.IsConnected; }
        }

        internal void Send(SecsTransaction trans)
        {
            protocol.Send(trans);
        }

        #endregion

        #region Implement IDisposable old style
        /// <summary>
        /// judge whether have been destroy this instance
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        ///  implementation of IDisposable interface 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// the body of the destroy action
        /// </summary>
        /// <param name="disposing">whether dispose the managed or unmanaged</param>
        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    try
                    {
                        driver = null;
                        // For SECS-I, disposing the protocol is what stops and joins its
                        // processing thread. Any error here is logged, and the object is marked
                        // disposed either way.
                        protocol.Dispose();
                        protocol = null;
                    }
                    catch (Exception e)
                    {
                        logger.Error(e);
                    }
                }
            }

            logger = null;
            isDisposed = true;
        }
        #endregion
    }

}
