/*
 * Stores and reads Game records in a LiteDB database and reports each outcome as a ReturnCode cast
 * to IntPtr instead of throwing. Every method opens the Game collection from the shared connection
 * when it is called, and the query methods filter that collection by detection, tuning and
 * optimization status. The per-title getters all start from Get, then pull one nested part of the
 * Game, and they turn a null or empty part into a return code of its own. The update helpers load
 * the Game through Get, replace one part and write the whole document back through Update. A
 * LiteException from a write is caught, logged and mapped to DB_OPERATION_EXCEPTION.
 */
using System.Collections.Generic;
using System.Linq;
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.Core.TELVIRIX.InstantGameTuning;
using TELVIRIX.Core.Data.Database.Interfaces;
using TELVIRIX.Core.Data.Database.Models;
using LiteDB;
using ReturnCode = TELVIRIX.CommonLib.ReturnCode;

namespace TELVIRIX.Core.Data.Database.Collections
{
    /// <summary>
    /// Implements ICollection with int as the key type, so removal by key takes an int, while
    /// lookups in Get filter on TitleId.
    /// </summary>
    internal class GamesCollection : ICollection<Game, int>
    {
        /// <summary>
        /// Database handle supplied by the caller and kept as the only state; no collection object
        /// is cached between calls.
        /// </summary>
        public LiteDatabase Connection { get; }

        public GamesCollection(LiteDatabase connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// Finds the first Game whose TitleId equals id, and uses Include to load the referenced
        /// TelvirixGameAvailableProfiles into the result. If no game matches, game is null and
        /// DB_GAME_NOT_FOUND is returned. Every per-title getter and updater below starts from
        /// here, so they all see the included profile list.
        /// </summary>
        public System.IntPtr Get(out Game game, int id)
        {
            var games = Connection.GetCollection<Game>();

            game = games.Include(s => s.TelvirixGameAvailableProfiles)
                .FindOne(s => s.TitleId == id);

            return game == null ? (System.IntPtr)ReturnCode.DB_GAME_NOT_FOUND : (System.IntPtr)ReturnCode.OK;
        }

        public IEnumerable<Game> GetAll()
        {
            var games = Connection.GetCollection<Game>();

            // Returns every Game without Include, so the profile references are not loaded through
            // it here.
            return games.FindAll();
        }

        public IEnumerable<Game> GetAllIGTReady()
        {
            var games = Connection.GetCollection<Game>();

            // A game counts as ready when it is detected, has an IGT status record, and that
            // record's Type is above zero. The null check keeps games with no status record out of
            // the result.
            return games.Find(s => s.Detected && s.TelvirixIGTStatus != null && s.TelvirixIGTStatus.Type > 0);
        }

        public IEnumerable<Game> GetAllDetected()
        {
            var games = Connection.GetCollection<Game>();

            return games.Find(s => s.Detected);
        }

        public IEnumerable<Game> GetAllOptimizable()
        {
            var games = Connection.GetCollection<Game>();

            return games.Find(s => s.TelvirixStatus == 0);
        }

        public IEnumerable<Game> GetAllOptimized()
        {
            var games = Connection.GetCollection<Game>();

            // A game qualifies only with a TelvirixGameStatus record whose GameOptimizationStatus
            // is 1, and the null check drops games that lack the record.
            return games.Find(s=>s.TelvirixGameStatus != null && s.TelvirixGameStatus.GameOptimizationStatus == 1);
        }

        public IEnumerable<Game> GetAllIGTProfiledReady()
        {
            var games = Connection.GetCollection<Game>();

            // Ready means the profiled status is either Available or Enabled, so this result
            // contains every game that GetAllIGTProfiledEnabled returns.
            return games.Find(s => s.TelvirixIGTStatus.iProfiledIGTStatus == StatusProfiled.Available || s.TelvirixIGTStatus.iProfiledIGTStatus == StatusProfiled.Enabled);
        }
        
        public IEnumerable<Game> GetAllIGTGenericReady()
        {
            var games = Connection.GetCollection<Game>();

            // Same rule as the profiled query, applied to the generic status: Available or
            // Enabled, which covers every result of GetAllIGTGenericEnabled.
            return games.Find(s => s.TelvirixIGTStatus.iGenericIGTStatus == StatusGeneric.Available|| s.TelvirixIGTStatus.iGenericIGTStatus == StatusGeneric.Enabled);
        }

        public IEnumerable<Game> GetAllIGTProfiledEnabled()
        {
            var games = Connection.GetCollection<Game>();

            return games.Find(s => s.TelvirixIGTStatus.iProfiledIGTStatus == StatusProfiled.Enabled);
        }

        public IEnumerable<Game> GetAllIGTGenericEnabled()
        {
            var games = Connection.GetCollection<Game>();

            return games.Find(s => s.TelvirixIGTStatus.iGenericIGTStatus == StatusGeneric.Enabled);
        }
        
        /// <summary>
        /// Inserts the Game and then makes sure an index on TitleId exists for the lookups in Get.
        /// EnsureIndex runs on every add and leaves an index that already exists in place.
        /// </summary>
        public System.IntPtr Add(Game item)
        {
            var games = Connection.GetCollection<Game>();

            try
            {
                games.Insert(item);
                games.EnsureIndex(x => x.TitleId);
            }
            
            catch (LiteException e)
            {
                // Insert failures, such as a duplicate key, raise LiteException; it is logged and
                // returned as DB_OPERATION_EXCEPTION rather than propagated.
                CommonLib.Logger.Error("Unable to add Game record");
                CommonLib.Logger.Error(e.Message);
                return (System.IntPtr)ReturnCode.DB_OPERATION_EXCEPTION;
            }

            CommonLib.Logger.Verbose($"Game record Added - ({item.TitleId}) {item.TitleName}");
            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Replaces the stored document that has the same id as item. LiteDB's Update returns false
        /// when no document has that id, which maps to DB_GAME_NOT_FOUND, while a LiteException
        /// maps to DB_OPERATION_EXCEPTION.
        /// </summary>
        public System.IntPtr Update(Game item)
        {
            var games = Connection.GetCollection<Game>();

            try
            {
                if (games.Update(item))
                {
                    CommonLib.Logger.Verbose($"Game record Updated - ({item.TitleId}) {item.TitleName}");
                    return (System.IntPtr)ReturnCode.OK;
                }

                CommonLib.Logger.Warning("Unable to update Game record - record not found");
                return (System.IntPtr)ReturnCode.DB_GAME_NOT_FOUND;
            }
            catch (LiteException e)
            {
                CommonLib.Logger.Error("Unable to update Game record");
                CommonLib.Logger.Error(e.Message);
                return (System.IntPtr)ReturnCode.DB_OPERATION_EXCEPTION;
            }
        }

        /// <summary>
        /// Tries Update first and falls back to Add whenever IsError() flags the update result.
        /// This happens after an exception as well as after not-found, and the Add result is then
        /// returned.
        /// </summary>
        public System.IntPtr AddOrUpdate(Game item)
        {
            var updateResult = Update(item);
            return updateResult.IsError() ? Add(item) : updateResult;
        }

        public System.IntPtr Remove(Game item)
        {
            // Passes the game's TitleId to Remove(int) as the document key.
            return Remove(item.TitleId);
        }

        public System.IntPtr Remove(int id)
        {
            var games = Connection.GetCollection<Game>();

            try
            {
                // Delete works on the document id and returns false when nothing has that id,
                // which gives DB_GAME_NOT_FOUND.
                if (games.Delete(id))
                    return (System.IntPtr)ReturnCode.OK;

                CommonLib.Logger.Error($"Unable to remove Game record - '{id}' does not exists");
                return (System.IntPtr)ReturnCode.DB_GAME_NOT_FOUND;
            }
            catch (LiteException e)
            {
                CommonLib.Logger.Error("Unable to remove Game record");
                CommonLib.Logger.Error(e.Message);
                return (System.IntPtr)ReturnCode.DB_OPERATION_EXCEPTION;
            }
        }

        /// <summary>
        /// Gets the game through Get and passes any error from it on unchanged. A null or empty
        /// action list is logged and reported as GAME_DETECTION_ACTIONS_ARE_MISSING, but the out
        /// value still holds that list, so OK is the only signal that the list is non-empty.
        /// </summary>
        public System.IntPtr GetAllTelvirixGameDetectionActions(out List<TelvirixGameDetection> detectionActions, int titleId)
        {
            // Cleared first so the out value is null when Get fails.
            detectionActions = null;
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;

            detectionActions = game.TelvirixGameDetectionActions;
            if (detectionActions == null || !detectionActions.Any())
            {
                CommonLib.Logger.Error($"No Telvirix Game Detection Actions found for {titleId} in database");
                return (System.IntPtr)ReturnCode.GAME_DETECTION_ACTIONS_ARE_MISSING;
            }

            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Returns the game's detection status record. When the Game exists but has no record, it
        /// returns DB_MISSING_AGSGAMEDETECTION_RECORD.
        /// </summary>
        public System.IntPtr GetTelvirixGameDetectionStatus(out TelvirixGameDetectionStatus status, int titleId)
        {
            status = null;
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;

            status = game.TelvirixGameDetectionStatus;
            if (status == null)
            {
                CommonLib.Logger.Error($"Missing TELVIRIXGameDetection record for {titleId} in database");
                return (System.IntPtr)ReturnCode.DB_MISSING_AGSGAMEDETECTION_RECORD;
            }

            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Chains Get and GetTelvirixGameDetectionStatus, so either of their codes can come back.
        /// An empty or whitespace-only path fails with DB_EMPTY_EXECUTABLE_LOCATION, even though
        /// location still holds that value.
        /// </summary>
        public System.IntPtr GetExecutableLocation(out string location, int titleId)
        {
            location = null;
            var result = GetTelvirixGameDetectionStatus(out var status, titleId);

            if (result.IsError())
                return result;

            location = status.ExecutableLocation;

            if (string.IsNullOrWhiteSpace(location))
            {
                CommonLib.Logger.Error($"Empty executable location for {titleId} in database");
                return (System.IntPtr)ReturnCode.DB_EMPTY_EXECUTABLE_LOCATION;
            }

            CommonLib.Logger.Verbose("Game executable - " + location);
            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// A missing or empty module list is logged only as a warning, yet it still returns the
        /// non-OK DB_MISSING_AGSGAMEAVAILABLEIGT_RECORD.
        /// </summary>
        public System.IntPtr GetAllTelvirixAvailableIGT(out List<TelvirixIGTModule> modules, int titleId)
        {
            modules = null;
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;
            modules = game.TelvirixIGTModules;

            if (modules == null || !modules.Any())
            {
                CommonLib.Logger.Warning($"No igt available for {titleId} in database");

                return (System.IntPtr)ReturnCode.DB_MISSING_AGSGAMEAVAILABLEIGT_RECORD;
            }
                
            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// The list read here is the one filled by the Include in Get. Null or empty returns
        /// DB_MISSING_AGSGAMEAVAILABLEPROFILE_RECORD, and the out value keeps that list.
        /// </summary>
        public System.IntPtr GetAllTelvirixAvailableProfiles(out List<TelvirixGameAvailableProfile> profiles, int titleId)
        {
            profiles = null;
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;

            profiles = game.TelvirixGameAvailableProfiles;
            if (profiles == null || !profiles.Any())
            {
                CommonLib.Logger.Warning($"No profiles available for {titleId} in database");
                return (System.IntPtr)ReturnCode.DB_MISSING_AGSGAMEAVAILABLEPROFILE_RECORD;
            }

            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Sets the whole profile list on the loaded Game, whatever is passed in, including null or
        /// empty, and then saves the full document through Update.
        /// </summary>
        public System.IntPtr UpdateAllTelvirixAvailableProfiles(List<TelvirixGameAvailableProfile> profiles, int titleId)
        {
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;

            game.TelvirixGameAvailableProfiles = profiles;

            result = Update(game);
            if (result.IsError())
            {
                CommonLib.Logger.Error($"Can't update list of Telvirix Available profiles for {titleId}");
                return result;
            }

            return result;
        }

        /// <summary>
        /// Returns the first profile whose ProfileId matches. An empty list already fails in
        /// GetAllTelvirixAvailableProfiles with the same code that a missing id gives here, so the
        /// two cases share one code.
        /// </summary>
        public System.IntPtr GetProfile(out TelvirixGameAvailableProfile profile, int titleId, int profileId)
        {
            profile = null;
            var result = GetAllTelvirixAvailableProfiles(out var profiles, titleId);

            if (result.IsError())
                return result;

            profile = profiles?.FirstOrDefault(s => s.ProfileId == profileId);
            if (profile == null)
            {
                CommonLib.Logger.Error($"Profile with ID:{profileId} doesn't exists for {titleId}");
                return (System.IntPtr)ReturnCode.DB_MISSING_AGSGAMEAVAILABLEPROFILE_RECORD;
            }

            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Inserts or replaces one profile by ProfileId, and only DB_GAME_NOT_FOUND stops it, so a
        /// game without profiles starts a new list. For example, stored ids [1, 2] with an incoming
        /// profile 2 become [1, new 2], and an incoming 3 gives [1, 2, 3]. The added profile always
        /// goes last, and only the first entry with the same id is removed.
        /// </summary>
        public System.IntPtr UpdateTelvirixGameAvailableProfile(TelvirixGameAvailableProfile profile, int titleId)
        {
            var result = GetAllTelvirixAvailableProfiles(out var profiles, titleId);

            if (result.Is(ReturnCode.DB_GAME_NOT_FOUND))
                return result;

            if (profiles == null)
                profiles = new List<TelvirixGameAvailableProfile>();
            else
            {
                //We need to remove elements because always replacing them with one new item with thesame ID
                var itemToRemove = profiles.FirstOrDefault(s => s.ProfileId == profile.ProfileId);
                if (itemToRemove != null)
                    profiles.Remove(itemToRemove);
            }

            profiles.Add(profile);

            // Saving goes through Get again, so the Game is re-read and its list is replaced by
            // this one before Update.
            return UpdateAllTelvirixAvailableProfiles(profiles, titleId);
        }

        public System.IntPtr GetTelvirixGameStatus(out TelvirixGameStatus status, int titleId)
        {
            status = null;
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;

            status = game.TelvirixGameStatus;
            if (status == null)
            {
                CommonLib.Logger.Error($"Missing TelvirixGameStatus record in DB for {titleId}");
                return (System.IntPtr)ReturnCode.DB_MISSING_GAME_TELVIRIX_STATUS_RECORD;
            }
            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Replaces the game's whole status record, null included, and writes the full document
        /// back.
        /// </summary>
        public System.IntPtr UpdateTelvirixGameStatus(TelvirixGameStatus status, int titleId)
        {
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;

            game.TelvirixGameStatus = status;

            result = Update(game);
            if (result.IsError())
            {
                CommonLib.Logger.Error($"Can't update Telvirix Game Status for {titleId}");
                return result;
            }
            
            return result;
        }

        /// <summary>
        /// The active profile is the nullable ProfileUsed field on the game status; when it is
        /// null, the method returns DB_NO_ACTIVE_PROFILE.
        /// </summary>
        public System.IntPtr GetActiveProfileId(out int? profileId, int titleId)
        {
            profileId = null;
            var result = GetTelvirixGameStatus(out var status, titleId);

            if (result.IsError())
                return result;

            profileId = status.ProfileUsed;
            if (!profileId.HasValue)
            {
                CommonLib.Logger.Error($"Game {titleId} doesn't have active profile");
                return (System.IntPtr)ReturnCode.DB_NO_ACTIVE_PROFILE;
            }

            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// A null or empty restore list returns NO_SETTINGS_TO_RESTORE, and the out value keeps
        /// that list.
        /// </summary>
        public System.IntPtr GetAllTelvirixGameRestoreFiles(out List<TelvirixGameRestoreFile> restoreFiles, int titleId)
        {
            restoreFiles = null;
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;

            restoreFiles = game.TelvirixGameRestoreFiles;
            if (restoreFiles == null || !restoreFiles.Any())
            {
                CommonLib.Logger.Error($"No files to restore for {titleId} in database");
                return (System.IntPtr)ReturnCode.NO_SETTINGS_TO_RESTORE;
            }

            return (System.IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Replaces the whole restore file list on the loaded Game and saves the full document.
        /// </summary>
        public System.IntPtr UpdateAllTelvirixGameRestoreFiles(List<TelvirixGameRestoreFile> restoreFiles, int titleId)
        {
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;

            game.TelvirixGameRestoreFiles = restoreFiles;

            result = Update(game);
            if (result.IsError())
            {
                CommonLib.Logger.Error($"Can't update Telvirix Game Restore Files for {titleId}");
                return result;
            }

            return result;
        }

        /// <summary>
        /// Changes only GameVersion inside the detection status and saves the whole Game. If the
        /// detection record is missing, it returns DB_MISSING_AGSGAMEDETECTION_RECORD without
        /// logging and without writing anything.
        /// </summary>
        public System.IntPtr UpdateGameVersion(string version, int titleId)
        {
            var result = Get(out var game, titleId);

            if (result.IsError())
                return result;

            if (game.TelvirixGameDetectionStatus == null)
                return (System.IntPtr)ReturnCode.DB_MISSING_AGSGAMEDETECTION_RECORD;

            game.TelvirixGameDetectionStatus.GameVersion = version;

            result = Update(game);
            if (result.IsError())
            {
                CommonLib.Logger.Error($"Can't update game version for {titleId}");
                return result;
            }

            return result;
        }
    }
}
