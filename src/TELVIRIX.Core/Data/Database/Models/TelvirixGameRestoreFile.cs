/*
 * Record of a file's original folder and name, and a location path.
 */
using LiteDB;

namespace TELVIRIX.Core.Data.Database.Models
{
    internal class TelvirixGameRestoreFile
    {
        public string OriginalFileName { get; set; }
        public string OriginalLocationDir { get; set; }
        public string LocationPath { get; set; }

        /// <summary>
        /// BsonIgnore keeps this out of the document, so it is rebuilt from the two stored fields.
        /// </summary>
        [BsonIgnore]
        public string OriginalLocationPath => System.IO.Path.Combine(OriginalLocationDir, OriginalFileName);
    }
}
