namespace PMS105CL
{
    /// <summary>
    /// Positions in SDK.IO_DATA of the inputs the dispenser reads.
    /// </summary>
    public enum IOData
    {
        /// <summary>
        /// DIP switch bit 1: high is an entrance, low an exit.
        /// </summary>
        MACHINE_GATE = 11,
        PICK_TICKET_BUTTON = 18,
        /// <summary>
        /// The loop detector: low while a car is present.
        /// </summary>
        LAZER = 19
    }
}
