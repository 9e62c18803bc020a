namespace MiriTro
{
    /// <summary>
    /// The priority ledger of the active-care companion.
    /// Values rise monotonically so the integer comparison is the ledger.
    /// </summary>
    internal enum CompanionPriority
    {
        /// <summary>Idle chatter.</summary>
        Idle,

        /// <summary>A gentle greeting.</summary>
        Greeting,

        /// <summary>A resource alert.</summary>
        ResourceAlert,

        /// <summary>Do not disturb.</summary>
        DoNotDisturb
    }
}
