using log4net;

namespace Torvonix.SECS.Driver
{
    /// <summary>
    /// Base class of the transport used by the SECS-I protocol
    /// </summary>
    public class SecsICarrier
    {
        /// <summary>
        /// Connection state
        /// </summary>
        protected bool connected = false;

        internal virtual bool OpenPort()
        {
            // The base transport cannot open anything, so SecsI.OpenPort returns false for it.
            return false;
        }
        internal virtual void ClosePort()
        {
        }
        internal virtual int Receive(byte[] b)
        {
            return 0;
        }
        internal virtual void Send(byte[] b)
        {
        }
        internal virtual void Send(byte b)
        {
        }
        internal virtual int available()
        {
            // A negative or zero value means nothing to read, so SecsI polls.
            return -1;
        }
        internal virtual bool IsConnected
        {
            get { return connected; }
        }


    }
}
