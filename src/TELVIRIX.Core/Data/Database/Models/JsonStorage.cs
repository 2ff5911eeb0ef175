/*
 * Holds one named JSON text with its version and a UTC download time. Name is the document id that
 * JsonStorageCollection uses to find and delete it.
 */
using LiteDB;

namespace TELVIRIX.Core.Data.Database.Models
{
    internal class JsonStorage
    {
        [BsonId]
        public string Name { get; set; }
        public string Content { get; set; }
        public System.DateTime DownloadDate { get; set; }
        public int Version { get; set; }

        public JsonStorage()
        {

        }

        public JsonStorage(string name, string content, int version)
        {
            Name = name;
            Content = content;
            Version = version;
            DownloadDate = System.DateTime.UtcNow;
        }
    }
}
