using System;
using System.IO;

namespace TELVIRIX.Core.Protection
{
    /// <summary>
    /// Connection to the TELVIRIX database of a storage folder, handed to the plug-ins with the configuration
    /// </summary>
    public class CredentialManager
    {
        private const string DatabaseFileName = "TELVIRIX.db";

        public string DatabasePath { get; }

        /// <summary>
        /// LiteDB connection string of the database file
        /// </summary>
        public string ConnectionString => $"Filename={DatabasePath};Connection=direct";

        /// <summary>
        /// Token that the wrappers accept in their handshake for 90 seconds
        /// </summary>
        public string HandshakeToken => Encryption.Encrypt($"AGSVALUE_{DateTime.Now:yyyy-MM-dd HH-mm-ss}");

        public CredentialManager(string storageDirPath)
        {
            DatabasePath = Path.Combine(storageDirPath, DatabaseFileName);
        }
    }
}
