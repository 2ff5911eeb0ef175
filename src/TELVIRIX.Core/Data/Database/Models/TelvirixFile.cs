/*
 * LiteDB record of a file, keyed by its full path, with a version and optional title and profile
 * ids.
 */
using LiteDB;

namespace TELVIRIX.Core.Data.Database.Models
{
    internal class TelvirixFile
    {
        /// <summary>
        /// BsonId makes the path the document key, so one path maps to one document.
        /// </summary>
        [BsonId]
        public string FullPath { get; set; }
        public string FileName { get; set; }
        public int Version { get; set; }
        public int? TitleId { get; set; }
        public int? ProfileId { get; set; }

        public TelvirixFile()
        {

        }

        public TelvirixFile(string fullPath, int version, int? titleId = null, int? profileId = null)
        {
            FullPath = fullPath;
            // Derived from the path, e.g. "/data/game.ini" gives "game.ini".
            FileName = System.IO.Path.GetFileName(fullPath);
            Version = version;
            TitleId = titleId;
            ProfileId = profileId;
        }
    }
}
