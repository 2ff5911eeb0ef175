/*
 * Keeps file records in a LiteDB collection, looked up by their FullPath field and removed by
 * passing that path as the document key. The fixed-name getters match on FileName alone, and the
 * per-title getters also filter on TitleId, plus ProfileId for settings archives. Each getter
 * returns the first match from FindOne, or FILE_NOT_FOUND with a null out value. Writes catch
 * LiteException, log it and return DB_OPERATION_EXCEPTION.
 */
using System;
using System.Linq;
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.Core.Data.Database.Interfaces;
using TELVIRIX.Core.Data.Database.Models;
using LiteDB;

namespace TELVIRIX.Core.Data.Database.Collections
{
    internal class TelvirixFilesCollection : ICollection<TelvirixFile, string>
    {
        public LiteDatabase Connection { get; }

        public TelvirixFilesCollection(LiteDatabase connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// Matches on the FullPath field; when nothing matches, file stays null and the method
        /// returns FILE_NOT_FOUND.
        /// </summary>
        public IntPtr Get(out TelvirixFile file, string fullPath)
        {
            var files = Connection.GetCollection<TelvirixFile>();

            file = files.FindOne(s => s.FullPath == fullPath);

            return file == null ? (IntPtr) CommonLib.ReturnCode.FILE_NOT_FOUND : (IntPtr) CommonLib.ReturnCode.OK;
        }

        public IntPtr GetDetector(out TelvirixFile detector)
        {
            var files = Connection.GetCollection<TelvirixFile>();

            // Matches the exact name with no title filter, so when several records are named
            // Detector.dll only the first one found is returned.
            detector = files.FindOne(s => s.FileName == "Detector.dll");

            return detector == null ? (IntPtr)CommonLib.ReturnCode.FILE_NOT_FOUND : (IntPtr)CommonLib.ReturnCode.OK;
        }

        public IntPtr GetCore(out TelvirixFile core)
        {
            var files = Connection.GetCollection<TelvirixFile>();

            core = files.FindOne(s => s.FileName == "TELVIRIX.Core.dll");

            return core == null ? (IntPtr)CommonLib.ReturnCode.FILE_NOT_FOUND : (IntPtr)CommonLib.ReturnCode.OK;
        }

        public IntPtr GetWrapper(out TelvirixFile wrapper, int titleId)
        {
            var files = Connection.GetCollection<TelvirixFile>();

            // The wrapper name is built from the title, so titleId 42 gives 42.dll, and the record
            // must also carry TitleId 42.
            var wrapperName = $"{titleId}.dll";
            wrapper = files.FindOne(s => s.FileName == wrapperName && s.TitleId == titleId);

            return wrapper == null ? (IntPtr)CommonLib.ReturnCode.FILE_NOT_FOUND : (IntPtr)CommonLib.ReturnCode.OK;
        }

        public IntPtr GetIGTManager(out TelvirixFile igtManager)
        {
            var files = Connection.GetCollection<TelvirixFile>();

            igtManager = files.FindOne(s => s.FileName == "IGTManager.dll");

            return igtManager == null ? (IntPtr)CommonLib.ReturnCode.FILE_NOT_FOUND : (IntPtr)CommonLib.ReturnCode.OK;
        }

        public IntPtr GetIGTLib(out TelvirixFile igtLib, int titleId)
        {
            var files = Connection.GetCollection<TelvirixFile>();

            // Accepts any file name that contains both igt and .dll for this title, so a name such
            // as libigt_x.dll also matches. When several records match, only the first is
            // returned.
            igtLib = files.FindOne(s => s.FileName.Contains("igt") && s.FileName.Contains(".dll") && s.TitleId == titleId);

            return igtLib == null ? (IntPtr)CommonLib.ReturnCode.FILE_NOT_FOUND : (IntPtr)CommonLib.ReturnCode.OK;
        }

        public IntPtr GetProfile(out TelvirixFile profile, int titleId, int profileId = 1)
        {
            var files = Connection.GetCollection<TelvirixFile>();
            // profileId defaults to 1, and the record must be named Settings.zip and match both
            // the title and the profile.
            profile = files.FindOne(s => s.FileName == "Settings.zip" && s.TitleId == titleId && s.ProfileId == profileId);

            return profile == null ? (IntPtr)CommonLib.ReturnCode.FILE_NOT_FOUND : (IntPtr)CommonLib.ReturnCode.OK;
        }

        /// <summary>
        /// Inserts the record and then ensures an index on FullPath, the field that Get filters on.
        /// </summary>
        public IntPtr Add(TelvirixFile item)
        {
            var files = Connection.GetCollection<TelvirixFile>();

            try
            {
                files.Insert(item);
                files.EnsureIndex(s => s.FullPath);
            }
            catch (LiteException e)
            {
                CommonLib.Logger.Error("Unable to add TelvirixFile record");
                CommonLib.Logger.Error(e.Message);
                return (IntPtr)CommonLib.ReturnCode.DB_OPERATION_EXCEPTION;
            }

            CommonLib.Logger.Info("Added new TelvirixFile record");
            return (IntPtr)CommonLib.ReturnCode.OK;
        }

        public IntPtr Update(TelvirixFile item)
        {
            var files = Connection.GetCollection<TelvirixFile>();

            try
            {
                // Update matches by document id; a false result means no record has that id, which
                // is mapped to FILE_NOT_FOUND.
                if (files.Update(item))
                    return (IntPtr) CommonLib.ReturnCode.OK;

                CommonLib.Logger.Warning("Unable to update TelvirixFile record - record not found");
                return (IntPtr) CommonLib.ReturnCode.FILE_NOT_FOUND;
            }
            catch (LiteException e)
            {
                CommonLib.Logger.Error("Unable to update TelvirixFile record");
                CommonLib.Logger.Error(e.Message);
                return (IntPtr)CommonLib.ReturnCode.DB_OPERATION_EXCEPTION;
            }
        }

        public IntPtr AddOrUpdate(TelvirixFile item)
        {
            var updateResult = Update(item);
            // Falls back to Add whenever IsError() flags the update result, so Add is also tried
            // after an exception.
            return updateResult.IsError() ? Add(item) : updateResult;
        }

        public IntPtr Remove(string fullPath)
        {
            var files = Connection.GetCollection<TelvirixFile>();

            try
            {
                // The path is handed to Delete as the document key; a false result means nothing
                // has that key and gives FILE_NOT_FOUND.
                if (files.Delete(fullPath))
                    return (IntPtr)CommonLib.ReturnCode.OK;

                CommonLib.Logger.Error($"Unable to remove TelvirixFile record - '{fullPath}' does not exists");
                return (IntPtr) CommonLib.ReturnCode.FILE_NOT_FOUND;
            }
            catch (LiteException e)
            {
                CommonLib.Logger.Error("Unable to remove TelvirixFile record");
                CommonLib.Logger.Error(e.Message);
                return (IntPtr)CommonLib.ReturnCode.DB_OPERATION_EXCEPTION;
            }
        }
    }
}
