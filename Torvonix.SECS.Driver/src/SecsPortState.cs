namespace Torvonix.SECS.Driver
{
    /// <summary>
    /// Port state
    /// </summary>
    public enum SecsPortState
    {
        /// <summary>
        /// Port is closed
        /// </summary>
        PortClose,
        /// <summary>
        /// Port is opening
        /// </summary>
        OpeningPort,
        /// <summary>
        /// Port is open
        /// </summary>
        PortOpen,
        /// <summary>
        /// Port is closing
        /// </summary>
        ClosingPort
    }
}
