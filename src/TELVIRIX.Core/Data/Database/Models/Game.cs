/*
 * Describes one game record in LiteDB, keyed by TitleId, with nested status objects and lists of
 * related detection, startup, profile, restore and IGT entries, plus two read-only properties
 * derived from the nested statuses.
 */
using System.Collections.Generic;
using LiteDB;

namespace TELVIRIX.Core.Data.Database.Models
{
    internal class Game
    {
        [BsonId]
        public int TitleId { get; set; }
        public string TitleName { get; set; }
        public int TelvirixStatus { get; set; }

        public int IGTAvailable
        {
            get
            {
                if (TelvirixIGTStatus == null)
                    return 0;
                // Gives 0 when there is no IGT status, otherwise the d value when it is positive
                // and the i value when it is not. For example, d 2 and i 1 give 2, while d 0 and i
                // 1 give 1.
                return (int)TelvirixIGTStatus.dGenericIGTStatus > 0 ? (int)TelvirixIGTStatus.dGenericIGTStatus : (int)TelvirixIGTStatus.iGenericIGTStatus;
            }
        }

        /// <summary>
        /// True only when a detection status exists and its State equals 1.
        /// </summary>
        public bool Detected => TelvirixGameDetectionStatus?.State != null && TelvirixGameDetectionStatus.State == 1;

        public TelvirixGameStatus TelvirixGameStatus { get; set; }
        public TelvirixGameDetectionStatus TelvirixGameDetectionStatus { get; set; }

        public TelvirixIGTStatus TelvirixIGTStatus { get; set; } 
            
        public List<TelvirixGameDetection> TelvirixGameDetectionActions { get; set; }
        public List<TelvirixGameStartupArgument> TelvirixGameStartupArguments { get; set; }
        public List<TelvirixGameAvailableProfile> TelvirixGameAvailableProfiles { get; set; }
        public List<TelvirixGameRestoreFile> TelvirixGameRestoreFiles { get; set; }
        public List<TelvirixIGTModule> TelvirixIGTModules { get; set; }
    }
}
