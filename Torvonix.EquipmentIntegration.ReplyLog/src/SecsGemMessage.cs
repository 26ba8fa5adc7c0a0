namespace Torvonix.EquipmentIntegration.ReplyLog
{
    /// <summary>
    /// Holds a primary message and its optional reply. Direction comes from the primary entry.
    /// </summary>
    public class SecsGemMessage
    {
        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>
        /// The direction.
        /// </value>
        public MessageDirection Direction { get; set; }

        /// <summary>
        /// Gets or sets the primary.
        /// </summary>
        /// <value>
        /// The primary.
        /// </value>
        public ReplayEntry Primary { get; set; }

        /// <summary>
        /// Gets or sets the secondary.
        /// </summary>
        /// <value>
        /// The secondary.
        /// </value>
        public ReplayEntry Secondary { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecsGemMessage"/> class.
        /// </summary>
        /// <param name="primary">The primary.</param>
        /// <param name="secondary">The secondary.</param>
        /// <param name="direction">The direction.</param>
        public SecsGemMessage(ReplayEntry primary = null, ReplayEntry secondary = null, MessageDirection direction = MessageDirection.HostToEquipment)
        {
            this.Primary = primary;
            this.Secondary = secondary;
            this.Direction = direction;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Example: primary S1F1 sent host to equipment with reply S1F2 gives "S1F1 H->E S1F2".
            // Without a reply, the text ends in a space.
            return string.Format("{0} {1} {2}"
                , (Primary == null) ? string.Empty : "S" + Primary.Stream + "F" + Primary.Function
                , (Direction == MessageDirection.HostToEquipment) ? "H->E" : "E->H"
                , (Secondary == null) ? string.Empty : "S" + Secondary.Stream + "F" + Secondary.Function);
        }
    }
}
