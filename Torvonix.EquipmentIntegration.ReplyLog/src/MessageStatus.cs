namespace Torvonix.EquipmentIntegration.ReplyLog
{
    /// <summary>
    /// Enum MessageStatus
    /// </summary>
    public enum MessageStatus
    {
        /// <summary>
        /// The waiting
        /// </summary>
        Waiting,
        /// <summary>
        /// The counting down
        /// </summary>
        CountingDown,
        /// <summary>
        /// The send
        /// </summary>
        Send,
        /// <summary>
        /// The waiting reply
        /// </summary>
        WaitingReply,
        /// <summary>
        /// The received reply
        /// </summary>
        ReceivedReply,
        /// <summary>
        /// The received
        /// </summary>
        Received,
        /// <summary>
        /// The timeout
        /// </summary>
        Timeout,
        /// <summary>
        /// The incorrect message
        /// </summary>
        IncorrectMessage,
        /// <summary>
        /// The sucess
        /// </summary>
        Sucess,
        /// <summary>
        /// The failed
        /// </summary>
        Failed
    }
}
