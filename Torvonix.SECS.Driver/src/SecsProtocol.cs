using System;
using log4net;

namespace Torvonix.SECS.Driver
{
    /// <summary>
    /// Base transport for the driver. Every member here is a no-op default: OpenPort and ClosePort
    /// report failure, and Send drops the transaction until a subclass overrides them.
    /// </summary>
    public class SecsProtocol : IDisposable
    {
#region Port control function

		protected bool isConnected=false;

		/// <summary>
		/// Checking whether the port is open or not
		/// </summary>
		internal virtual bool IsConnected
		{
			get
			{
				return isConnected;
			}
	        // Synchronized locks this instance for writes only. The getter reads the field without
	        // taking the lock.
	        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				isConnected=value;
			}
		}

		/// <summary>
		/// open serial port
		/// </summary>
		/// <returns>true del successed, false del false</returns>
		internal virtual bool OpenPort()
		{
			return false;
		}

		/// <summary>
		/// close serial port
		/// </summary>
		/// <returns>true del successed, false del false</returns>
		internal virtual bool ClosePort()
		{
			return false;
		}
#endregion

		/// <summary>
		/// used to send a secs transaction by driver layer
		/// </summary>
		/// <param name="trans"></param>
		internal virtual void Send(SecsTransaction trans)
		{

		}

        public virtual void Dispose()
        {
        }
	}
}
