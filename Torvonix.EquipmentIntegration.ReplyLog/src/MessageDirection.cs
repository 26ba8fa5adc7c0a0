namespace Torvonix.EquipmentIntegration.ReplyLog
{
    /// <summary>
    /// Enum MessageDirection
    /// </summary>
    public enum MessageDirection
    {
        /// <summary>
        /// EquipmentToHost is the default value, 0.
        /// </summary>
        EquipmentToHost,
        HostToEquipment
    }
}
