namespace TELVIRIX.Core.TELVIRIX.InstantGameTuning
{
    /// <summary>
    /// Game Tuning enable status at generic level
    /// </summary>
    public enum StatusGeneric
    {
        /// <summary>
        /// Unavailable
        /// </summary>
        Unavailable = 0,
        /// <summary>
        /// Available but disbled
        /// </summary>
        Available = 1,
        /// <summary>
        /// Enabled
        /// </summary>
        Enabled = 2
    }

    /// <summary>
    /// Game Tuning enable status at profile level
    /// </summary>
    public enum StatusProfiled
    {
        /// <summary>
        /// Unavailable for profile
        /// </summary>
        Unavailable = 0,
        /// <summary>
        /// Available for profile, but disabled
        /// </summary>
        Available = 1,
        /// <summary>
        /// Profile enabled
        /// </summary>
        Enabled = 2 
    }
}
