/*
 * Detection methods with explicit numeric values starting at 1, so the default value 0 matches no
 * member.
 */
namespace TELVIRIX.Core.TELVIRIX.Detection
{
    public enum ActionNames
    {
        ProgramsAndFeatures = 1,
        Steam = 2,
        Origin = 3,
        RegkeyPath = 4,
        Uplay = 5,
        ProgramsAndFeaturesSearch = 6,
        Battlenet = 7,
        Epic = 8,
        Wargaming = 9,
        WindowsGameMode = 10,
        DefaultInstallPath = 11,
        Discord = 12
    }
}
