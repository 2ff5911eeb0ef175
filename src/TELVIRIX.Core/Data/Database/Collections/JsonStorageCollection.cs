/*
 * Stores, reads and deletes JsonStorage documents in LiteDB, keyed by Name, and returns ReturnCode
 * values cast to IntPtr instead of throwing for the failures it handles. Each method opens the
 * collection from the shared Connection itself, so calls need no set order. AddOrUpdate builds on
 * Update and Add, and Remove(item) forwards to Remove(name).
 */
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.Core.Data.Database.Interfaces;
using TELVIRIX.Core.Data.Database.Models;
using LiteDB;

namespace TELVIRIX.Core.Data.Database.Collections
{
    internal class JsonStorageCollection : ICollection<JsonStorage, string>
    {
        public LiteDatabase Connection { get; }

        public JsonStorageCollection(LiteDatabase connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// Looks the document up by its id, Name. When nothing matches, storage is null and
        /// DB_ENTRY_NOT_FOUND is returned; a LiteException is not caught here.
        /// </summary>
        public System.IntPtr Get(out JsonStorage storage, string jsonStorageName)
        {
            var storages = Connection.GetCollection<JsonStorage>();
            storage = storages.FindById(jsonStorageName);

            return storage == null ? (System.IntPtr)CommonLib.ReturnCode.DB_ENTRY_NOT_FOUND : (System.IntPtr)CommonLib.ReturnCode.OK;
        }

        public System.IntPtr Add(JsonStorage item)
        {
            var storages = Connection.GetCollection<JsonStorage>();

            try
            {
                storages.Insert(item);
                // Runs only after Insert succeeds. A LiteException from either call, such as a
                // duplicate Name, is logged and turned into DB_OPERATION_EXCEPTION.
                storages.EnsureIndex(x => x.Name);
            }
            catch (LiteException e)
            {
                CommonLib.Logger.Error("Unable to add JsonStorage record");
                CommonLib.Logger.Error(e.Message);
                return (System.IntPtr)CommonLib.ReturnCode.DB_OPERATION_EXCEPTION;
            }

            return (System.IntPtr)CommonLib.ReturnCode.OK;
        }

        public System.IntPtr Update(JsonStorage item)
        {
            var storages = Connection.GetCollection<JsonStorage>();

            try
            {
                // Update returns false when no document has the item's Name, and that case is
                // reported as FILE_NOT_FOUND with a warning.
                if (storages.Update(item))
                    return (System.IntPtr)CommonLib.ReturnCode.OK;

                CommonLib.Logger.Warning("Unable to update JsonStorage record");
                return (System.IntPtr)CommonLib.ReturnCode.FILE_NOT_FOUND;
            }
            catch (LiteException e)
            {
                CommonLib.Logger.Error("Unable to update JsonStorage record");
                CommonLib.Logger.Error(e.Message);
                return (System.IntPtr)CommonLib.ReturnCode.DB_OPERATION_EXCEPTION;
            }
        }

        public System.IntPtr AddOrUpdate(JsonStorage item)
        {
            // Update is tried first. When IsError flags its result, the item is inserted with Add
            // and Add's code is returned; otherwise Update's result passes through.
            var updateResult = Update(item);
            return updateResult.IsError() ? Add(item) : updateResult;
        }

        public System.IntPtr Remove(JsonStorage item)
        {
            return Remove(item.Name);
        }

        public System.IntPtr Remove(string jsonStorageName)
        {
            var storages = Connection.GetCollection<JsonStorage>();

            try
            {
                // Delete matches on the id, so a name with no document gives false and
                // FILE_NOT_FOUND.
                if (storages.Delete(jsonStorageName))
                    return (System.IntPtr)CommonLib.ReturnCode.OK;

                CommonLib.Logger.Error($"Unable to remove JsonStorage record - '{jsonStorageName}' does not exists");
                return (System.IntPtr)CommonLib.ReturnCode.FILE_NOT_FOUND;
            }
            catch (LiteException e)
            {
                CommonLib.Logger.Error("Unable to remove JsonStorage record");
                CommonLib.Logger.Error(e.Message);
                return (System.IntPtr)CommonLib.ReturnCode.DB_OPERATION_EXCEPTION;
            }
        }
    }
}
