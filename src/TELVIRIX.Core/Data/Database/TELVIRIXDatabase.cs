/*
 * Opens the LiteDB file named by the CredentialManager connection string and builds the three
 * collections on that one connection. A failure doesn't throw; it is logged and reported through
 * ConnectionStatus. Callers must check that status before touching the collections. Dispose closes
 * the connection.
 */
using System;
using LiteDB;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Data.Database.Collections;
using TELVIRIX.Core.Protection;

namespace TELVIRIX.Core.Data.Database
{
    /// <summary>
    /// Connection to the TELVIRIX LiteDB file in the storage folder
    /// </summary>
    internal class TELVIRIXDatabase : IDisposable
    {
        private readonly LiteDatabase _connection;

        public GamesCollection Games { get; }
        public JsonStorageCollection JsonStorages { get; }
        public TelvirixFilesCollection TELVIRIXFiles { get; }

        /// <summary>
        /// <see cref="ReturnCode.OK"/>, or <see cref="ReturnCode.DB_CONNECTION_ERROR"/> when the file can't be opened
        /// </summary>
        public IntPtr ConnectionStatus { get; }

        public TELVIRIXDatabase(CredentialManager credentialManager)
        {
            // A throw from opening the file or from building any collection lands in the catch.
            // Collections not yet built stay null, while a connection already opened stays open
            // until Dispose.
            try
            {
                _connection = new LiteDatabase(credentialManager.ConnectionString);
                Games = new GamesCollection(_connection);
                JsonStorages = new JsonStorageCollection(_connection);
                TELVIRIXFiles = new TelvirixFilesCollection(_connection);
                ConnectionStatus = (IntPtr)ReturnCode.OK;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to open the database");
                Logger.Error(e.Message);
                ConnectionStatus = (IntPtr)ReturnCode.DB_CONNECTION_ERROR;
            }
        }

        public void Dispose()
        {
            // The null check covers a constructor that failed before the connection existed.
            _connection?.Dispose();
        }
    }
}
