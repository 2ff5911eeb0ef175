/*
 * Holds a nullable state, an executable location and a game version string.
 */
namespace TELVIRIX.Core.Data.Database.Models
{
    internal class TelvirixGameDetectionStatus
    {
        public int? State { get; set; }
        public string ExecutableLocation { get; set; }
        public string GameVersion { get; set; }
    }
}
