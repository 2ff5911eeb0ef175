namespace TELVIRIX.Core.TELVIRIX.Startup
{
    /// <summary>
    /// DefaultGameStarter is 0, so an unset or default value of this enum selects the default
    /// starter. The numbers are explicit, so reordering members leaves each name's integer
    /// unchanged.
    /// </summary>
    public enum StarterNames
    {
        /// <summary>
        /// Default game starter
        /// </summary>
        DefaultGameStarter = 0,
        /// <summary>
        /// Steam game starter
        /// </summary>
        SteamGameStarter = 1,
        /// <summary>
        /// Origin game starter
        /// </summary>
        OriginGameStarter = 2,
        /// <summary>
        /// Uplay game starter
        /// </summary>
        UplayGameStarter = 3,
        /// <summary>
        /// Battle net game starter
        /// </summary>
        BattleNetGameStarter = 4,
        /// <summary>
        /// Epic launcher
        /// </summary>
        EpicLauncher = 5,
        /// <summary>
        /// Discord
        /// </summary>
        Discord = 6
    }
}
