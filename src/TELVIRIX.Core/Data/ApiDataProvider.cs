/*
 * Supplies game data (the master JSON, game lists, single games, profile availability and core
 * package versions) by choosing between a remote gameplay API and a local database. The generic
 * Get methods dispatch on the configured DownloadMode. Normal runs a "Both" strategy and writes
 * the result back through an update callback. ForceDownload runs the API strategy and also writes
 * back. ForceOffline reads only the database. Game lists come from deserializing the master JSON
 * into data models and merging each one with its database row, and profile queries retry the API
 * before falling back to stored profile records. Results travel through out parameters, status
 * travels as IntPtr return codes, and most operations open their own database connection inside a
 * using block instead of holding one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.Data.ApiConnection;
using TELVIRIX.Core.Data.Database;
using TELVIRIX.Core.Data.Database.Models;
using JsonStorage = TELVIRIX.Core.Data.Database.Models.JsonStorage;

namespace TELVIRIX.Core.Data
{
    /// <summary>
    /// Provide methods for getting game data from API module 
    /// </summary>
    internal class ApiDataProvider : DataProvider
    {
        // ReSharper disable once UnusedMember.Global
        internal GameplayApi Api { get; }

        /// <summary>
        /// Shape shared by every data-source strategy: the value comes back through the out
        /// parameter and the status as a return code, so methods such as GetMasterJsonFromApi can
        /// be passed straight to Get.
        /// </summary>
        private delegate IntPtr GetFunc<TReturnType>(out TReturnType returnValue);

        /// <summary>
        /// Same shape with one extra argument that Get passes through unchanged; GetGame uses it to
        /// carry the title id.
        /// </summary>
        private delegate IntPtr GetFunc<TReturnType, in TParam>(out TReturnType returnValue, TParam param);

        /// <summary>
        /// Gets the Master Json
        /// </summary>
        /// <returns>MasterJson string</returns>
        internal IntPtr GetMasterJson(out string masterJson)
        {
            // Init 
            masterJson = null;

            // The four strategies are chosen by DownloadMode inside Get; in Normal and
            // ForceDownload modes the JsonStorage obtained is then saved by AddOrUpdateMasterJson.
            Logger.Info("Getting MasterJson");
            var getResult = Get(out JsonStorage outValue,
                                GetMasterJsonFromApi,
                                GetMasterJsonFromDb,
                                GetMasterJsonFromBoth,
                                AddOrUpdateMasterJson);
            // masterJson stays null unless the code passes IsOk, so callers must check the return
            // code before reading it.
            if (getResult.IsOk())
            {
                masterJson = outValue.Content;
            }

            return getResult;
        }

        // ReSharper disable once UnusedMember.Global
        internal IntPtr GetAllGames(out List<Game> games)
        {
            // Same dispatch as the master JSON; in Normal and ForceDownload modes the merged list
            // is saved through AddOrUpdateGames.
            Logger.Info("Getting all games");
            var getResult = Get(out games,
                                GetAllGamesFromApi,
                                GetAllGamesFromDb,
                                GetAllGamesFromBoth,
                                AddOrUpdateGames);

            return getResult;
        }

        /// <summary>
        /// Returns all games which have their game folders on the disk 
        /// </summary>
        /// <param name="detectedGames">List of detected games</param>
        internal IntPtr GetAllDetectedGames(out List<Game> detectedGames)
        {
            // Starts as an empty list so a caller gets an empty, non-null list when the connection
            // fails.
            detectedGames = new List<Game>();
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                // The connection status itself is returned as the error code, so no query is
                // attempted.
                if (db.ConnectionStatus.IsError())
                    return db.ConnectionStatus;

                detectedGames = db.Games.GetAllDetected().ToList();
            }
            // Any exception from the query is not caught here; only connection errors become
            // return codes.
            return (IntPtr)ReturnCode.OK;
        }

        internal IntPtr GetGame(out Game game, int titleId)
        {
            // Goes through the parameterised Get overload, which hands titleId to each strategy
            // and to AddOrUpdateGame.
            Logger.Info($"Getting game with id: {titleId}");
            var getResult = Get(out game,
                                titleId,
                                GetGameFromApi,
                                GetGameFromDb,
                                GetGameFromBoth,
                                AddOrUpdateGame);

            return getResult;
        }

        /// <summary>
        /// Check whether a game has profile data available
        /// </summary>
        /// <param name="profileAvailable">Whether a game has profile data or not</param>
        /// <param name="titleId">Title id of the game</param>
        /// <returns></returns>
        internal IntPtr CheckGameProfileAvailability(out bool profileAvailable, int titleId)
        {
            // Stays false on every error path, so false can mean either "no profile" or "could not
            // ask".
            profileAvailable = false;

            dynamic profileInfo = null;
            // Only the API is consulted here, for this one title and the configured platform id;
            // there is no database fallback.
            var getResult = Retry.OnExpectedValue(() => Api.GetGameProfileInfo(out profileInfo, titleId, TelvirixConfiguration.PlatformId), (IntPtr)ReturnCode.API_NO_CONTENT);
            if (getResult.IsError())
            {
                return getResult;
            }

            // Availability depends only on whether the API produced a non-null object, not on its
            // contents.
            if (profileInfo != null)
            {
                profileAvailable = true;
            }

            return (IntPtr)ReturnCode.OK;
        }

        internal IntPtr CheckAllGamesProfileAvailability(out Dictionary<int, bool> profileAvailable, List<Game> games)
        {
            // Keys are TitleIds, so games must not hold two entries with the same TitleId, since
            // Dictionary.Add throws on a repeated key.
            profileAvailable = new Dictionary<int, bool>();

            // Offline return empty
            if (TelvirixConfiguration.DownloadMode == TelvirixConfiguration.DownloadOption.ForceOffline)
            {
                // No profile data
                foreach (var game in games)
                {
                    // In ForceOffline every game is marked false without reading the database, and
                    // the USING_OFFLINE_DATA code tells the caller why.
                    profileAvailable.Add(game.TitleId, false);
                }
                return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
            }

            // [{"titleId":1, "profiles":[1]}, ...
            List<dynamic> profilesInfo = null;
            // One call fetches profile info for every title on the platform, instead of one call
            // per game.
            var getResult = Retry.OnExpectedValue(() => Api.GetAllGamesProfileInfo(out profilesInfo, TelvirixConfiguration.PlatformId), (IntPtr)ReturnCode.API_NO_CONTENT);
            // Under ForceDownload an API failure is final; in the other modes it falls through to
            // the database below.
            if (getResult.IsError() && (TelvirixConfiguration.DownloadMode == TelvirixConfiguration.DownloadOption.ForceDownload))
            {
                return getResult;
            }

            if (getResult.IsError())
            {
                // Use offline data
                using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
                {
                    foreach (var game in games)
                    {
                        // A database error and an empty profile list both count as "no profiles"
                        // for that game, so one failing title does not stop the loop.
                        getResult = db.Games.GetAllTelvirixAvailableProfiles(out var profilesList, game.TitleId);
                        if (getResult.IsError() || profilesList.Count <= 0)
                        {
                            profileAvailable.Add(game.TitleId, false);
                        }
                        else
                        {
                            profileAvailable.Add(game.TitleId, true);
                        }
                    }
                }

                // Signals that the dictionary came from stored records even though every game got
                // a value.
                return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
            }

            // Parse it into dict
            foreach (var game in games)
            {
                // Any API entry whose TitleId matches counts as available. Example: games 1 and 2
                // with API entries for title 1 only gives {1: true, 2: false}.
                if (profilesInfo.Find(s => s.TitleId == game.TitleId) != null)
                {
                    profileAvailable.Add(game.TitleId, true);
                }
                else
                {
                    profileAvailable.Add(game.TitleId, false);
                }
            }

            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Updates local profile data and gets a list of profile ids per game title
        /// </summary>
        /// <param name="gamesProfileIds"></param>
        /// <param name="titleIds"></param>
        /// <returns></returns>
        internal IntPtr CheckAllGamesProfileIds(out Dictionary<int, List<int>> gamesProfileIds, List<int> titleIds)
        {
            // Unlike the availability check, this does not look at DownloadMode, so the API is
            // always tried first.
            gamesProfileIds = new Dictionary<int, List<int>>();

            // [{"titleId":1, "profiles":[1]}, ...
            var profileInfos = new List<dynamic>();
            var getResult = Retry.OnExpectedValue(() => Api.GetAllGamesProfileInfo(out profileInfos, TelvirixConfiguration.PlatformId), (IntPtr)ReturnCode.API_NO_CONTENT);
            if (getResult.IsError())
            {
                using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
                {
                    foreach (var titleId in titleIds)
                    {
                        // Every requested title gets an entry up front, so titles without profiles
                        // still appear with an empty list.
                        gamesProfileIds.Add(titleId, new List<int>());

                        getResult = db.Games.GetAllTelvirixAvailableProfiles(out var profiles, titleId);
                        // A missing-record code is tolerated and treated as no profiles; any other
                        // database error aborts and returns that code with the dictionary only
                        // partly filled.
                        if (getResult.IsError() && getResult.IsNot(ReturnCode.DB_MISSING_AGSGAMEAVAILABLEPROFILE_RECORD))
                        {
                            return getResult;
                        }

                        // A null result replaces the entry with a fresh empty list instead of
                        // adding to it.
                        if (profiles == null)
                        {
                            gamesProfileIds[titleId] = new List<int>();
                        }
                        else
                        {
                            gamesProfileIds[titleId].AddRange((profiles.Select(s => s.ProfileId)).ToList());
                        }
                    }
                }

                // Reports that the ids came from local records rather than the API.
                return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
            }

            // From API
            foreach (var titleId in titleIds)
            {
                // Keeps the API entries whose TitleId equals this title and takes each one's
                // ProfileId. Example: entries (5,10), (5,11), (6,12) with titleIds [5,7] give {5:
                // [10, 11], 7: []}.
                var profiles = profileInfos
                               .FindAll(x => (int) x.TitleId == titleId)
                               .Select(profile => (int) profile.ProfileId)
                               .ToList();

                gamesProfileIds.Add(titleId, profiles);
                // Duplicate values in titleIds would make the Add above throw, because keys must
                // be unique.
                Logger.Verbose($"Added game profile info for {titleId}");
            }

            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Gets the profile ids that belong to the title id
        /// </summary>
        /// <returns>List of profile ids</returns>
        // ReSharper disable once UnusedMethodReturnValue.Global
        internal IntPtr GetGameProfilesIds(out List<int> profiles, int titleId)
        {
            profiles = new List<int>();
            // Holds the API reply; the database path fills profiles directly instead.
            dynamic profileInfo = null; // Just for API

            var getResult = Retry.OnExpectedValue(() => Api.GetGameProfileInfo(out profileInfo, titleId, TelvirixConfiguration.PlatformId), (IntPtr)ReturnCode.API_NO_CONTENT);
            // On any API error the stored available profiles are used; a database error is
            // returned as is, leaving profiles empty.
            if (getResult.IsError())
            {
                using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
                {
                    getResult = db.Games.GetAllTelvirixAvailableProfiles(out var availableProfiles, titleId);
                    if (getResult.IsError())
                    {
                        return getResult;
                    }

                    // Source is reported as USING_OFFLINE_DATA, not OK, so callers can tell the
                    // ids are local.
                    profiles = availableProfiles.Select(s => s.ProfileId).ToList();
                    return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
                }
            }

            // If API has profile info
            if (profileInfo != null)
            {
                // The reply is turned into a list with the Newtonsoft JToken ToObject call, and
                // each element's ProfileId is converted with Convert.ToInt32.
                foreach (dynamic profile in Enumerable.Cast<dynamic>((IEnumerable) profileInfo.ToObject<List<dynamic>>()))
                {
                    profiles.Add(Convert.ToInt32(profile.ProfileId));                    
                }
            }

            // A null reply with no error still returns OK, with an empty list.
            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Reads the version recorded for the core package from the local files table; version
        /// stays 0 when the lookup fails.
        /// </summary>
        public IntPtr GetLocalCorePackageVersion(out int version)
        {
            version = 0;

            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                var returnCode = db.TELVIRIXFiles.GetCore(out var telvirixFile);
                if (returnCode.IsOk())
                {
                    // Only copied on success; the database code is returned either way.
                    version = telvirixFile.Version;
                }

                return returnCode;
            }
        }

        /// <summary>
        /// Records the version against the configured core path, inserting or replacing the
        /// existing entry.
        /// </summary>
        public IntPtr SetLocalCorePackageVersion(int version)
        {
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                return db.TELVIRIXFiles.AddOrUpdate(new TelvirixFile(TelvirixConfiguration.CorePath, version));
            }
        }

        /// <summary>
        /// Serves the latest core version from a JsonStorage entry named "coreVersion" for ten
        /// minutes, and asks the API after that.
        /// </summary>
        public IntPtr GetCurrentCorePackageVersion(out int version)
        {
            int apiVersion;
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                // The cache is used only when the entry can be read and was stored less than ten
                // minutes ago. Example: an entry stored nine minutes ago is returned; one stored
                // eleven minutes ago triggers an API call.
                if (db.JsonStorages.Get(out var jsonStorage, "coreVersion").IsOk())
                {
                    // If less than 10 min
                    if (DateTime.Now.AddMinutes(-10) < jsonStorage.DownloadDate)
                    {
                        var isParsed = int.TryParse(jsonStorage.Content, out var dbVersion);
                        // Content that does not parse as an integer is reported as int.MaxValue
                        // instead of failing.
                        version = isParsed ? dbVersion : int.MaxValue;

                        return (IntPtr)ReturnCode.OK;
                    }
                }

                apiVersion = 0;
                // Whatever value the API call leaves in apiVersion is stored and reported even
                // when the call fails, and that stored value is then served from the cache for the
                // next ten minutes.
                var returnCode = Retry.OnExpectedValue(() => Api.GetTELVIRIXCoreVersion(out apiVersion), (IntPtr)ReturnCode.API_NO_CONTENT);

                // Regardless of an error - store/update the value
                db.JsonStorages.AddOrUpdate(new JsonStorage("coreVersion", apiVersion.ToString(), apiVersion));
                version = apiVersion;

                // The caller gets the API's code together with the version, so an error code may
                // come with a version value.
                return returnCode;
            }
        }

        internal ApiDataProvider(TelvirixConfiguration telvirixConfiguration)
        : base(telvirixConfiguration)
        {
            // The base class keeps the configuration; only the API client is built here, from the
            // configured base address.
            Api = new GameplayApi(telvirixConfiguration.APIBaseAddress);
        }

        /// <summary>Gets the Master Json data from database</summary>
        /// <param name="masterJsonStorage">Master Json</param>
        /// <returns>Return code</returns>
        private IntPtr GetMasterJsonFromDb(out JsonStorage masterJsonStorage)
        {
            // Reads the entry stored under the key "MasterJson"; only this database source, not
            // the API, is used.
            Logger.Info("Getting local master json");

            IntPtr getResult;
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                getResult = db.JsonStorages.Get(out masterJsonStorage, "MasterJson");
            }

            // Any read error is reported as DB_MISSING_MASTER_JSON and the out value is reset to
            // null, which GetMasterJsonFromBoth relies on.
            if (getResult.IsError())
            {
                Logger.Error("MasterJson is missing from DB");
                masterJsonStorage = null;
                return (IntPtr)ReturnCode.DB_MISSING_MASTER_JSON;
            }

            // A successful read returns USING_OFFLINE_DATA rather than OK, so callers further up
            // can tell the data is local.
            return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
        }

        /// <summary>
        /// Download Master Json from the server
        /// </summary>
        /// <param name="masterJsonStorage">Master Json</param>
        /// <returns>Return code</returns>
        private IntPtr GetMasterJsonFromApi(out JsonStorage masterJsonStorage)
        {
            // A null version makes the overload below ask the API for the current master JSON
            // version as a separate call.
            return GetMasterJsonFromApi(out masterJsonStorage, null);
        }

        /// <summary>
        /// Download Master Json from the server
        /// </summary>
        /// <param name="masterJsonStorage">Master Json</param>
        /// <param name="onlineVersion"></param>
        /// <returns>Return Code</returns>
        private IntPtr GetMasterJsonFromApi(out JsonStorage masterJsonStorage, int? onlineVersion)
        {
            // Init
            masterJsonStorage = null;

            Logger.Info("Downloading latest master json");
            string downloadedMasterJson = null;
            // The download error is returned as is, with masterJsonStorage left null.
            var getResult = Retry.OnExpectedValue(() => Api.GetMasterJson(out downloadedMasterJson), (IntPtr)ReturnCode.API_NO_CONTENT);
            if (getResult.IsError())
            {
                return getResult;
            }
            // Get updated MasterJson version
            if (onlineVersion == null)
            {
                // The result of the version call is ignored; the stored version is whatever value
                // that call left in tempMasterJsonVersion.
                var tempMasterJsonVersion = 0;
                Retry.OnExpectedValue(() => Api.GetMasterJsonVersion(out tempMasterJsonVersion), (IntPtr)ReturnCode.API_NO_CONTENT);
                onlineVersion = tempMasterJsonVersion;
            }

            // Store
            masterJsonStorage = new JsonStorage("MasterJson", downloadedMasterJson, ((int) onlineVersion));
            // Empty or null content is reported as UNKNOWN_ERROR, yet masterJsonStorage is already
            // set to the new object at this point.
            if (string.IsNullOrEmpty(masterJsonStorage.Content))
            {
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }

            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Get the latest Master Json from either database or API
        /// </summary>
        /// <param name="masterJsonStorage">Master Json</param>
        /// <returns>Return code</returns>
        private IntPtr GetMasterJsonFromBoth(out JsonStorage masterJsonStorage)
        {
            // Prefers a copy stored in the last five minutes, then a newer version from the
            // server, and falls back to the stored copy when downloading is not needed or fails.
            IntPtr getResult;

            // If DB.Master.Json download date is less than 5 mins
            getResult = GetMasterJsonFromDb(out var dbJsonStorage);
            if (getResult.IsOk())
            {
                // Age is measured with UtcNow against DownloadDate. A copy stored three minutes
                // ago is returned with OK, not USING_OFFLINE_DATA, so Get in Normal mode writes it
                // back.
                if ((DateTime.UtcNow - dbJsonStorage.DownloadDate).TotalMinutes < 5)
                {
                    masterJsonStorage = dbJsonStorage;
                    return (IntPtr)ReturnCode.OK;
                }
            }

            // Otherwise Check for version update and download if newer version is available on the server
            var onlineMasterJsonVersion = 0;
            // The version call's result is ignored; if it fails, the value it left behind is
            // compared against the stored version.
            Retry.OnExpectedValue(() => Api.GetMasterJsonVersion(out onlineMasterJsonVersion), (IntPtr)ReturnCode.API_NO_CONTENT);
            // Downloads when nothing is stored or the server is ahead. Example: stored version 7
            // with online version 8 downloads; online version 7 keeps the stored copy.
            if (dbJsonStorage == null || onlineMasterJsonVersion > dbJsonStorage.Version)
            {
                // Download whole Json from the server
                Logger.Info("MasterJson is missing or out of date");
                // The version already fetched is passed on, so the download does not ask for the
                // version again.
                var downloadResult = GetMasterJsonFromApi(out var onlineJsonStorage, onlineMasterJsonVersion);
                if (downloadResult.IsOk())
                {
                    masterJsonStorage = onlineJsonStorage;
                    return downloadResult;
                }

                // Nothing stored to fall back on
                if (getResult.IsError())
                {
                    // Nothing was stored, so the download's error and its result, which may be
                    // null, go to the caller.
                    masterJsonStorage = onlineJsonStorage;
                    return downloadResult;
                }
            }

            // Getting stored one even though it's old
            masterJsonStorage = dbJsonStorage;
            // Reached with the stored copy after a successful database read, either because the
            // server was not newer or because the download failed, and returns the database read's
            // code.
            return getResult;
        }

        /// <summary>
        /// Add or update Master Json
        /// </summary>
        /// <param name="masterJsonStorage">Master Json</param>
        /// <returns>Return Code</returns>
        private IntPtr AddOrUpdateMasterJson(JsonStorage masterJsonStorage)
        {
            // Inserts or replaces the entry by its key; an error from the store is passed back
            // unchanged.
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                var addUpdateResult = db.JsonStorages.AddOrUpdate(masterJsonStorage);
                if (addUpdateResult.IsError())
                {
                    return addUpdateResult;
                }
            }
            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Deserializes the Master Json string into a List of Game Data Models
        /// </summary>
        /// <param name="gameDataModels">Game Data Models</param>
        /// <param name="masterJson">Master Json</param>
        /// <returns>Return code</returns>
        private static IntPtr DeserializeMasterJson(out List<GameDataModel> gameDataModels, string masterJson)
        {
            // Null on every failure path. Serialization errors and all other exceptions map to two
            // different codes; malformed JSON text raises Newtonsoft's JsonReaderException, which
            // is not a JsonSerializationException, so it falls into the second handler.
            gameDataModels = null;
            try
            {
                Logger.Info("Deserializing MasterJson");
                gameDataModels = JsonConvert.DeserializeObject<List<GameDataModel>>(masterJson);
            }
            catch (JsonSerializationException e)
            {
                Logger.Error("Problem with deserializing Master json:");
                Logger.Error(e.Message);
                return (IntPtr)ReturnCode.MASTERJSON_DESERIALIZATION_ERROR;
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error while deserializing Master json:");
                Logger.Error(e.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
            return (IntPtr)ReturnCode.OK;
        }

        // Should be only used for tests, hence internal
        internal IntPtr SaveMasterJsonToDb(string masterJsonPath = null)
        {
            // Defaults to Master.json in the configured storage directory; File.ReadAllText throws
            // if the file is missing, and nothing here catches that.
            if (string.IsNullOrEmpty(masterJsonPath))
            {
                masterJsonPath = Path.Combine(TelvirixConfiguration.StorageDirPath, "Master.json");
            }
            var jsonString = File.ReadAllText(masterJsonPath);
            // Stored with version 0, so any positive online version makes GetMasterJsonFromBoth
            // download again once the five-minute window has passed.
            var json = new JsonStorage("MasterJson", jsonString, 0);
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                var addUpdateResult = db.JsonStorages.AddOrUpdate(json);
                if (addUpdateResult.IsError())
                {
                    return addUpdateResult;
                }
            }
            return (IntPtr)ReturnCode.OK;
        }

        private IntPtr GetAllGamesFromDb(out List<Game> gamesList)
        {
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                gamesList = db.Games.GetAll().ToList();
            }

            // GetAllGameDataModels goes through GetMasterJson and so through the DownloadMode
            // dispatch, which means the master JSON here follows the configured mode rather than
            // being read only from the database.
            var returnCode = GetAllGameDataModels(out var gameDataModels);
            if (returnCode.IsError())
            {
                // Every failure to get or parse the master JSON is reported as DB_NO_CONTENT.
                return (IntPtr)ReturnCode.DB_NO_CONTENT;
            }

            // Merge with DB
            returnCode = MergeGameDataModelsWithGames(out gamesList, gameDataModels);
            if (returnCode.IsError())
            {
                return returnCode;
            }

            // Store
            returnCode = AddOrUpdateGames(gamesList);
            // A save failure is returned; otherwise the list is marked USING_OFFLINE_DATA.
            return returnCode.IsError() ? returnCode : (IntPtr)ReturnCode.USING_OFFLINE_DATA;
        }

        private IntPtr GetAllGamesFromApi(out List<Game> gamesList)
        {
            // Init
            gamesList = null;

            // Get the Master Json either from hard drive or the server
            // The flow:
            //      1. Always try to get the Master Json from the server
            //      2. If this fails then try to look at the hard drive
            //          2.1 If this passes then everything is fine - use the one from the hard drive
            //          2.2 If this fails then we really have a problem
            //              2.2.A Try to get it from the server
            var getResult = GetAllGameDataModels(out var gameDataModels);
            // Errors from fetching or deserializing the master JSON stop here with gamesList still
            // null.
            if (getResult.IsError())
            {
                return getResult;
            }


            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (getResult.Is(ReturnCode.USING_OFFLINE_DATA))
            {
                // The master JSON came from the database, so gamesList is left null; under
                // ForceDownload, Get turns this code into API_NO_CONTENT.
                return getResult;
            }

            var returnCode = MergeGameDataModelsWithGames(out gamesList, gameDataModels);
            return returnCode;
        }

        private IntPtr GetAllGamesFromBoth(out List<Game> gamesList)
        {
            IntPtr getResult;

            // Will try to download from API
            getResult = GetAllGamesFromApi(out gamesList);
            // Falls back to the database only on an API error, and uses that fallback only when
            // its result passes IsOk; otherwise the API error is returned.
            if (getResult.IsError())
            {
                // DB backup
                var dbResult = GetAllGamesFromDb(out gamesList);
                if (dbResult.IsOk())
                {
                    return dbResult;
                }
            }
            return getResult;
        }

        private IntPtr MergeGameDataModelsWithGames(out List<Game> gamesList, IEnumerable<GameDataModel> gameDataModels)
        {
            // Built fresh and in the order of gameDataModels; an empty model list yields an empty
            // list.
            gamesList = new List<Game>();
            // Merge data from Json into DB games
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                foreach (var gameDataModel in gameDataModels)
                {
                    // One connection serves the whole loop. An existing row is updated in place
                    // through ref; otherwise a new Game is converted from the model.
                    var getResult = db.Games.Get(out Game game, gameDataModel.TitleId);
                    if (getResult.IsOk())
                    {
                        Converter.UpdateDbFromApi(ref game, gameDataModel);
                    }
                    else
                    {
                        game = Converter.ConvertApiToDb(gameDataModel);
                    }
                    gamesList.Add(game);
                }
            }
            // Always OK; lookups that fail simply produce newly converted games.
            return (IntPtr)ReturnCode.OK;
        }

        private IntPtr GetAllGameDataModels(out List<GameDataModel> gameDataModels)
        {
            // Replaced by the deserializer's output, which is null if deserialization fails.
            gameDataModels = new List<GameDataModel>();

            // Get Master Json
            var getResult = GetMasterJson(out var masterJson);
            if (getResult.IsError())
            {
                return getResult;
            }

            // Then deserialize it into list of models
            var desResult = DeserializeMasterJson(out gameDataModels, masterJson);
            // Deserialization errors take precedence over the source code from GetMasterJson.
            if (desResult.IsError())
            {
                return desResult;
            }
            // Turns the deserializer's OK into USING_OFFLINE_DATA when the JSON came from the
            // database, so callers can tell the source.
            if (getResult.Is(ReturnCode.USING_OFFLINE_DATA))
            {
                return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
            }

            return desResult;
        }

        // ReSharper disable once UnusedMethodReturnValue.Global
        internal IntPtr AddOrUpdateGames(List<Game> games)
        {
            // The call fails only if every game fails to save. Example: 5 games with 4 failures
            // leaves a count of 1 and returns OK; an empty list starts at 0 and returns
            // DB_UNABLE_TO_UPDATE_GAME_ENTRIES.
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                var gamesCount = games.Count;
                foreach (var game in games)
                {
                    var addUpdateResult = db.Games.AddOrUpdate(game);
                    if (addUpdateResult.IsError())
                    {
                        gamesCount -= 1;
                    }
                }

                if (gamesCount <= 0)
                {
                    return (IntPtr)ReturnCode.DB_UNABLE_TO_UPDATE_GAME_ENTRIES;
                }
            }
            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Deserialize a Title Json string
        /// </summary>
        /// <param name="gameDataModel">GameDataModel</param>
        /// <param name="titleJson">Title Json string</param>
        /// <returns></returns>
        private IntPtr DeserializeTitleJson(out GameDataModel gameDataModel, string titleJson)
        {
            // Mirrors DeserializeMasterJson for a single title object, with its own serialization
            // error code.
            Logger.Info("Deserializing TitleJson to GameDataModel");
            gameDataModel = null;
            try
            {
                gameDataModel = JsonConvert.DeserializeObject<GameDataModel>(titleJson);
                return (IntPtr)ReturnCode.OK;
            }
            catch (JsonSerializationException e)
            {
                Logger.Error("Problem with deserializing title json:");
                Logger.Error(e.Message);
                return (IntPtr)ReturnCode.TITLEJSON_DESERIALIZATION_ERROR;
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error while deserializing title json:");
                Logger.Error(e.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }


        /// <summary>
        /// Gets the Game Data Model from the API
        /// </summary>
        /// <param name="gameDataModel">Game Data Model</param>
        /// <param name="titleId">Title Id of the game</param>
        /// <returns>Return code</returns>
        internal IntPtr GetGameDataModelFromApi(out GameDataModel gameDataModel, int titleId)
        {
            // Init 
            gameDataModel = null;

            string titleJson = null;
            // Fetches the JSON for one title only; an API error is returned with gameDataModel
            // left null.
            var getResult = Retry.OnExpectedValue(() => Api.GetTitleJson(out titleJson, titleId), (IntPtr)ReturnCode.API_NO_CONTENT);
            if (getResult.IsError())
            {
                return getResult;
            }

            // A deserialization error is returned as is; gameDataModel is null in that case.
            var desResult = DeserializeTitleJson(out gameDataModel, titleJson);
            if (desResult.IsError())
            {
                return desResult;
            }

            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Gets the Game Data Model from the Database
        /// </summary>
        /// <param name="gameDataModel">Game Data Model</param>
        /// <param name="titleId">Title Id of the game</param>
        /// <returns>Return code</returns>
        internal IntPtr GetGameDataModelFromDb(out GameDataModel gameDataModel, int titleId)
        {
            // Reads the stored master JSON directly, without the DownloadMode dispatch used by the
            // game list path.
            gameDataModel = null;
            var getResult = GetMasterJsonFromDb(out var masterJsonStorage);
            if (getResult.IsError())
            {
                return getResult;
            }

            var desResult = DeserializeMasterJson(out var gameDataModels, masterJsonStorage.Content);
            if (desResult.IsError())
            {
                return desResult;
            }

            // Takes the first model whose TitleId matches; if there is no match, DB_GAME_NOT_FOUND
            // is returned with a null model.
            gameDataModel = gameDataModels.Find(s => s.TitleId == titleId);
            if (gameDataModel == null)
            {
                return (IntPtr)ReturnCode.DB_GAME_NOT_FOUND;
            }

            // Success is always marked USING_OFFLINE_DATA because the data is local.
            return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
        }

        private IntPtr GetGameFromDb(out Game game, int titleId)
        {
            IntPtr getResult;
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                // A stored row is returned as is, without merging in master JSON data.
                getResult = db.Games.Get(out game, titleId);
            }

            if (getResult.IsError())
            {
                // Only when the row is missing or unreadable does it look the title up in the
                // stored master JSON and convert that model to a new Game.
                getResult = GetGameDataModelFromDb(out var gameDataModel, titleId);
                if (getResult.IsError())
                {
                    return getResult;
                }
                game = Converter.ConvertApiToDb(gameDataModel);
            }
            // Both local paths report USING_OFFLINE_DATA.
            return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
        }

        private IntPtr GetGameFromApi(out Game game, int titleId)
        {
            game = null;

            // On an API or deserialization error the code is returned with game left null.
            var getResult = GetGameDataModelFromApi(out var gameDataModel, titleId);
            if (getResult.IsError())
            {
                return getResult;
            }

            // Combines the downloaded model with any existing row, keeping the database entity's
            // identity when the row exists.
            return MergeGameDataModelWithGame(out game, gameDataModel);
        }

        private IntPtr GetGameFromBoth(out Game game, int titleId)
        {
            IntPtr getResult;

            // Same fallback rule as the game list: the database result is used only if it passes
            // IsOk, otherwise the API error is returned.
            getResult = GetGameFromApi(out game, titleId);
            if (getResult.IsError())
            {
                var dbResult = GetGameFromDb(out game, titleId);
                if (dbResult.IsOk())
                {
                    return dbResult;
                }
            }
            return getResult;
        }

        private IntPtr MergeGameDataModelWithGame(out Game game, GameDataModel gameDataModel)
        {
            game = null;
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                // The row counts as existing only when the lookup is OK and is not
                // DB_GAME_NOT_FOUND; in that case it is updated in place, otherwise a new Game is
                // converted.
                var getResult = db.Games.Get(out game, gameDataModel.TitleId);
                if (getResult.IsOk() && getResult.IsNot(ReturnCode.DB_GAME_NOT_FOUND))
                {
                    Converter.UpdateDbFromApi(ref game, gameDataModel);
                }
                else
                {
                    game = Converter.ConvertApiToDb(gameDataModel);
                }
            }
            
            // Always OK; a failed lookup just leads to conversion.
            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Updates game in the database
        /// </summary>
        /// <param name="game">Game</param>
        /// <returns>Return code</returns>
        private IntPtr AddOrUpdateGame(Game game)
        {
            // The database result is returned directly.
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                // Update
                return db.Games.AddOrUpdate(game);
            }
        }

        /// <summary>
        /// Handles getting data from given endpoints and data locations
        /// </summary>
        /// <returns>Return code</returns>
        private IntPtr Get<TReturn>(out TReturn returnValue, GetFunc<TReturn> getFromApi, GetFunc<TReturn> getFromDb, GetFunc<TReturn> getFromBoth, Func<TReturn, IntPtr> updateDb)
        {
            // The mode is read on every call, so changing DownloadMode affects the next request
            // immediately.
            switch (TelvirixConfiguration.DownloadMode)
            {
                // Normal - using both sources
                case TelvirixConfiguration.DownloadOption.Normal:
                    // Getting data
                    var getResult = getFromBoth(out returnValue);
                    // The value is saved only when the strategy succeeds; on error returnValue is
                    // whatever the strategy produced.
                    if (getResult.IsError())
                    {
                        return getResult;
                    }

                    // Storing data
                    return updateDb(returnValue);
                // Forced download - download game regardless of our current data
                case TelvirixConfiguration.DownloadOption.ForceDownload:
                    getResult = getFromApi(out returnValue);
                    if (getResult.IsError())
                    {
                        return getResult;
                    }
                    // USING_OFFLINE_DATA from the API strategy means the data came from the
                    // database, which ForceDownload does not accept.
                    if (getResult.Is(ReturnCode.USING_OFFLINE_DATA))
                    {
                        // On purpose to nullify return value
                        returnValue = default(TReturn);
                        // The value is cleared and API_NO_CONTENT reported, so a forced download
                        // never hands back local data.
                        return (IntPtr)ReturnCode.API_NO_CONTENT;
                    }

                    // Storing data
                    return updateDb(returnValue);
                // No download - use only local db files
                case TelvirixConfiguration.DownloadOption.ForceOffline:
                    // Offline results are returned without being written back.
                    return getFromDb(out returnValue);
                default:
                    // Any unrecognised mode yields the default value and UNKNOWN_ERROR.
                    returnValue = default(TReturn);
                    return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        // Overload with passing a parameter
        private IntPtr Get<TReturn, TParam>(out TReturn returnValue, TParam param,
                                            GetFunc<TReturn, TParam> getFromApi, GetFunc<TReturn, TParam> getFromDb, GetFunc<TReturn, TParam> getFromBoth,
                                            Func<TReturn, IntPtr> updateDb)
        {
            // Same dispatch as the overload above, passing param to each strategy; the update
            // callback gets only the value.
            switch (TelvirixConfiguration.DownloadMode)
            {
                // Normal - using both sources
                case TelvirixConfiguration.DownloadOption.Normal:
                    // Getting data
                    var getResult = getFromBoth(out returnValue, param);
                    if (getResult.IsError())
                    {
                        return getResult;
                    }

                    // Storing data
                    return updateDb(returnValue);
                // Forced download - download game regardless of our current data
                case TelvirixConfiguration.DownloadOption.ForceDownload:
                    getResult = getFromApi(out returnValue, param);
                    if (getResult.IsError())
                    {
                        return getResult;
                    }
                    // Same rule as above: local data produced while a download is forced is
                    // replaced by default and API_NO_CONTENT.
                    if (getResult.Is(ReturnCode.USING_OFFLINE_DATA))
                    {
                        // On purpose to nullify return value
                        returnValue = default(TReturn);
                        return (IntPtr)ReturnCode.API_NO_CONTENT;
                    }

                    // Storing data
                    return updateDb(returnValue);
                // No download - use only local db files
                case TelvirixConfiguration.DownloadOption.ForceOffline:
                    // Reads only local data and does not write it back.
                    return getFromDb(out returnValue, param);
                default:
                    // An unknown mode yields default and UNKNOWN_ERROR, matching the overload
                    // above.
                    returnValue = default(TReturn);
                    return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }
    }
}
