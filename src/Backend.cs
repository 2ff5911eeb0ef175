/*
 * Drives game detection, per-game settings profiles and in-game tuning (IGT) by downloading plugin
 * assemblies, loading them through LibLoader and invoking named methods on them, with every
 * operation reporting its outcome as an IntPtr status code. Public methods build short-lived data
 * providers from one shared configuration and go through Prepare, Download and Load helpers before
 * invoking a plugin method. A mutable UsingOfflineData flag is set by the constructor, download
 * checks and game lookups, and later turns plain success codes into their offline-data variants.
 * Overloads that take a cache file path call the out-parameter variant and write its result to
 * that file as XML.
 */
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.CommonLib.Models;
using TELVIRIX.Core.TELVIRIX.InstantGameTuning;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.Data;
using TELVIRIX.Core.Data.Database;
using TELVIRIX.Core.IO;
using TELVIRIX.Core.WIN32;
using LiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELVIRIX.Core.TELVIRIX
{
    /// <summary>
    /// The constructors create the storage directories and resolve the hardware platform ID, so an
    /// instance cannot be built on hardware whose platform ID cannot be read unless the
    /// configuration simulates one.
    /// </summary>
    public class TELVIRIXManager
    {
        /// <summary>
        /// Only the configured constructor and InvokeDetectionMethod assign this from the download
        /// mode. CheckDownloadResult and CheckOrUpdateGame only ever set it to true, so once a
        /// download falls back to offline data the flag stays set until the next detection call
        /// recomputes it. It is read only by the two Determine*ReturnCode methods.
        /// </summary>
        private bool UsingOfflineData { get; set; }

        /// <summary>
        /// Shared with every provider and loader created here. GetHardwareSetup writes the detected
        /// PlatformId into it, so later calls such as VerifyIGTStatus read the value set during
        /// construction.
        /// </summary>
        private TelvirixConfiguration TELVIRIXConfiguration { get; }

        #region Public methods

        /// <summary>
        /// Uses disabled logging, normal downloads and null for the other two settings.
        /// UsingOfflineData keeps its default of false because this constructor does not look at
        /// the download mode. Directories are created before hardware detection, and
        /// GetHardwareSetup throws if no platform ID can be found.
        /// </summary>
        public TELVIRIXManager()
        {
            TELVIRIXConfiguration = new TelvirixConfiguration(Logger.LoggerLevelOptions.Disabled, null, TelvirixConfiguration.DownloadOption.Normal, null);
            CreateBasicStructure();
            GetHardwareSetup();
        }

        public TELVIRIXManager(TelvirixConfiguration telvirixConfiguration)
        {
            TELVIRIXConfiguration = telvirixConfiguration;
            // ForceOffline marks the instance as offline up front, before any download has been
            // attempted.
            UsingOfflineData = TELVIRIXConfiguration.DownloadMode == TelvirixConfiguration.DownloadOption.ForceOffline;
            CreateBasicStructure();
            GetHardwareSetup();
        }

        /// <summary>
        /// The out list starts empty, so on an error code or an exception the caller receives an
        /// empty list rather than null. On success each database game is wrapped in a GameInfo, and
        /// the provider's code, which may be an offline code, is returned unchanged.
        /// </summary>
        public IntPtr ListSupportedGames(out List<GameInfo> supportedGames)
        {
            supportedGames = new List<GameInfo>();
            try
            {
                ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
                var res = apiDataProvider.GetAllGames(out List<Data.Database.Models.Game> games);

                if (res.IsError())
                {
                    return res;
                }

                supportedGames = games.Select(s => new GameInfo(s)).ToList();
                return res;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                // Any exception is logged with its message and reduced to UNKNOWN_ERROR, so the
                // specific exception type does not reach the caller.
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// The list is written even when res is an error, in which case the file holds an empty
        /// serialized list. SaveToCacheFile runs outside any try block, so file write failures
        /// propagate to the caller as exceptions.
        /// </summary>
        public IntPtr ListSupportedGames(string cacheFilePath)
        {
            IntPtr res = ListSupportedGames(out List<GameInfo> supportedGames);

            SaveToCacheFile(cacheFilePath, supportedGames);
            return res;
        }

        public IntPtr RunExternalExecutable(string executablePath, string arguments)
        {
            return Windows.RunExternalExecutable(executablePath, arguments);
        }

        public IntPtr RunExternalExecutable(string executablePath)
        {
            return RunExternalExecutable(executablePath, null);
        }

        /// <summary>
        /// version is set to 0 first, so a failed lookup or an exception leaves the caller with 0.
        /// </summary>
        public IntPtr GetLocalCorePackageVersion(out int version)
        {
            version = 0;
            try
            {
                ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
                return apiDataProvider.GetLocalCorePackageVersion(out version);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr GetLocalCorePackageVersion(string cacheFilePath)
        {
            IntPtr res = GetLocalCorePackageVersion(out int version);

            // On failure the cache file receives 0, because the out value is initialized to 0
            // before the lookup.
            SaveToCacheFile(cacheFilePath, version);
            return res;
        }

        public IntPtr SetLocalCorePackageVersion(int version)
        {
            try
            {
                ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
                return apiDataProvider.SetLocalCorePackageVersion(version);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr SetLocalCorePackageVersion(string version)
        {
            // Convert.ToInt32 runs outside the try block of the int overload, so a non-numeric
            // string throws FormatException to the caller, and a null string converts to 0.
            return SetLocalCorePackageVersion(Convert.ToInt32(version));
        }

        public IntPtr GetCurrentCorePackageVersion(out int version)
        {
            version = 0;
            try
            {
                ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
                return apiDataProvider.GetCurrentCorePackageVersion(out version);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr GetCurrentCorePackageVersion(string cacheFilePath)
        {
            IntPtr res = GetCurrentCorePackageVersion(out int version);

            SaveToCacheFile(cacheFilePath, version);
            return res;
        }


        /// <summary>
        /// The steps run in a fixed order. The detector is updated first, profiles and wrappers of
        /// already optimized games are refreshed next, and only then are detected games listed and
        /// their IGT assets updated. The first failing step ends the run with ASSETS_UPDATE_FAILED,
        /// so the specific code from that step is not returned.
        /// </summary>
        public IntPtr UpdateAllAssets()
        {
            try
            {
                Logger.Info("Updating all TELVIRIX assets.");
                //If forced in Offline mode, return 
                if (TELVIRIXConfiguration.DownloadMode == TelvirixConfiguration.DownloadOption.ForceOffline)
                {
                    // Under ForceOffline nothing is downloaded and the caller gets
                    // USING_OFFLINE_DATA instead of OK.
                    return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
                }

                //Update Detector
                if (DownloadDetector().IsError())
                {
                    return (IntPtr)ReturnCode.ASSETS_UPDATE_FAILED;
                }

                //Get Optimized games list
                if (ListOptimizedGames(out List<GameInfo> optimizedGames).IsError())
                {
                    return (IntPtr)ReturnCode.ASSETS_UPDATE_FAILED;
                }

                //Update profiles and wrappers
                if (UpdateProfilesAndWrappers(optimizedGames).IsError())
                {
                    return (IntPtr)ReturnCode.ASSETS_UPDATE_FAILED;
                }

                //Get Detected games list
                if (ListDetectedGames(out List<GameInfo> detectedGames).IsError())
                {
                    return (IntPtr)ReturnCode.ASSETS_UPDATE_FAILED;
                }

                //Update IGT
                if (UpdateIGTAssets(detectedGames).IsError())
                {
                    return (IntPtr)ReturnCode.ASSETS_UPDATE_FAILED;
                }
                return (IntPtr)ReturnCode.OK;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// Unlike UpdateAllAssets, this loop does not stop at the first failure. Every game is
        /// attempted and any single failure makes the overall result ASSETS_UPDATE_FAILED. For
        /// example, with three games where only the second fails, all three are still updated and
        /// the method returns failed.
        /// </summary>
        private IntPtr UpdateIGTAssets(List<GameInfo> games)
        {
            if (!games.Any())
            {
                return (IntPtr)ReturnCode.OK;
            }
            IntPtr result = (IntPtr)ReturnCode.OK;
            foreach (GameInfo game in games)
            {
                if (UpdateIGTStatus(game.TitleId).IsError())
                {
                    result = (IntPtr)ReturnCode.ASSETS_UPDATE_FAILED;
                }
            }
            return result;
        }

        /// <summary>
        /// Games without an AppliedProfile are skipped, but they still count in games.Count. The
        /// method fails only when one error counter reaches the total number of games. For example,
        /// with four games where three profile downloads fail, 3 &lt; 4 and the result is OK. With
        /// two games where one has no profile, the other game's failure alone can never reach 2.
        /// </summary>
        private IntPtr UpdateProfilesAndWrappers(List<GameInfo> games)
        {
            if (!games.Any())
            {
                return (IntPtr)ReturnCode.OK;
            }
            int optimizationErrors = 0;
            int applyErrors = 0;
            int statusVerificationErros = 0;
            foreach (GameInfo gameInfo in games)
            {
                if (!gameInfo.AppliedProfile.HasValue)
                {
                    continue;
                }

                IntPtr gameResult = DownloadProfile(gameInfo.TitleId, gameInfo.AppliedProfile.Value);
                if (!gameResult.IsOk())
                {
                    optimizationErrors++;
                    continue;
                }

                // The wrapper reports whether the stored profile is still in effect.
                // SETTINGS_NOT_OPTIMIZED triggers a full reapply of that profile, and
                // SETTINGS_NOT_APPLICABLE clears the game's optimization status in the database.
                // Any other code goes straight to the error check below.
                gameResult = IsProfileActive(gameInfo.TitleId, gameInfo.AppliedProfile.Value);
                if (gameResult.Is(ReturnCode.SETTINGS_NOT_OPTIMIZED))
                {
                    Logger.Info("New game settings found. Reapplying settings");
                    gameResult = ApplySettings(gameInfo.TitleId, gameInfo.AppliedProfile.Value);
                }
                else if (gameResult.Is(ReturnCode.SETTINGS_NOT_APPLICABLE))
                {
                    Logger.Info("Can't apply new game settings. Changing TELVIRIX status");
                    gameResult = RemoveOptimizationStatus(gameInfo.TitleId);
                }
                if (gameResult.IsError())
                {
                    applyErrors++;
                    continue;
                }
            }
            // All thresholds compare against the full list size, including games that were
            // skipped, so partial failures are tolerated.
            if (applyErrors >= games.Count || optimizationErrors >= games.Count || statusVerificationErros >= games.Count)
            {
                return (IntPtr)ReturnCode.ASSETS_UPDATE_FAILED;
            }

            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Writes optimization status 0 with no profile for the title. The database context is
        /// disposed as soon as the update returns.
        /// </summary>
        private IntPtr RemoveOptimizationStatus(int titleId)
        {
            Data.Database.Models.TelvirixGameStatus status = new Data.Database.Models.TelvirixGameStatus
            {
                GameOptimizationStatus = 0,
                ProfileUsed = null
            };
            using (var context = new TELVIRIXDatabase(TELVIRIXConfiguration.CredentialManager))
            {
                return context.Games.UpdateTelvirixGameStatus(status, titleId);
            }
        }

        /// <summary>
        /// The StreamWriter creates or overwrites the file. Null data is written as the literal
        /// text null, because the XmlSerializer needs a type taken from data.GetType(). Otherwise
        /// the runtime type is serialized, for example List&lt;GameInfo&gt; for game lists or int
        /// for versions.
        /// </summary>
        private void SaveToCacheFile(string cacheFilePath, object data)
        {
            using (var writer = new StreamWriter(cacheFilePath))
            {
                if (data == null)
                {
                    writer.Write("null");
                    return;
                }
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(data.GetType());
                x.Serialize(writer, data);
            }
        }

        #endregion

        #region Core TELVIRIX Manager/Config & hardware Setup

        /// <summary>
        /// Errors are only logged. USING_OFFLINE_DATA additionally sets UsingOfflineData so that
        /// later success codes are reported as offline variants. Any other non-error code is logged
        /// as success.
        /// </summary>
        private void CheckDownloadResult(IntPtr result)
        {
            if (result.IsError())
            {
                Logger.Error($"Download unsuccessful, exited with code: {result}");
            }
            else if (result.Is(ReturnCode.USING_OFFLINE_DATA))
            {
                Logger.Warning("Using offline data");
                UsingOfflineData = true;
            }
            else
            {
                Logger.Info("Download successful");
            }
        }

        /// <summary>
        /// Creates every storage directory the downloaders and loaders write into or read from, so
        /// later downloads can assume these directories exist.
        /// </summary>
        private void CreateBasicStructure()
        {
            Storage.CreateDirIfNotExists(TELVIRIXConfiguration.StorageDirPath);
            Storage.CreateDirIfNotExists(TELVIRIXConfiguration.WrappersDirPath);
            Storage.CreateDirIfNotExists(TELVIRIXConfiguration.ProfilesDirPath);
            Storage.CreateDirIfNotExists(TELVIRIXConfiguration.DetectorDirPath);
            Storage.CreateDirIfNotExists(TELVIRIXConfiguration.IGTLibsDirPath);
            Storage.CreateDirIfNotExists(TELVIRIXConfiguration.IGTManagerDirPath);
            Storage.CreateDirIfNotExists(TELVIRIXConfiguration.TempDirPath);
            Storage.CreateDirIfNotExists(TELVIRIXConfiguration.CacheDirPath);
        }

        /// <summary>
        /// With a simulated platform the configured PlatformId is kept as it is. Otherwise the
        /// detected ID overwrites the configuration value, and a failed detection throws, which
        /// aborts the constructor.
        /// </summary>
        private void GetHardwareSetup()
        {
            if (TELVIRIXConfiguration.IsPlatformIdSimulated)
            {
                Logger.Info("Hardware configuration is simulated as " + TELVIRIXConfiguration.PlatformId);
            }
            else
            {
                if (GetPlatformId(out string platformId).IsError())
                {
                    Logger.Error("Error while getting platformId");
                    throw new Exception("Unable to detect hardware");
                }
                else
                {
                    TELVIRIXConfiguration.PlatformId = platformId;
                    Logger.Info("Hardware configuration found: " + TELVIRIXConfiguration.PlatformId);
                }
            }
        }
        #endregion

        #region Game Verification
        /// <summary>
        /// The provider returns a map from TitleId to profile availability. An available game gets
        /// TelvirixStatus 0 and any other game gets 1; ListOptimizableGames later keeps only the 0
        /// entries. Indexing throws KeyNotFoundException for a game missing from the map. The games
        /// are changed in place, and the list reference itself is not replaced.
        /// </summary>
        private IntPtr VerifyTelvirixStatus(ref List<Data.Database.Models.Game> games)
        {
            var apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
            var res = apiDataProvider.CheckAllGamesProfileAvailability(out Dictionary<int, bool> result, games);
            if (res.IsError())
            {
                return res;
            }
            foreach (var game in games)
            {
                if (result[game.TitleId])
                {
                    game.TelvirixStatus = 0;
                }
                else
                {
                    game.TelvirixStatus = 1;
                }
            }

            // With offline data the updated statuses stay in memory only and are not written back
            // through AddOrUpdateGames.
            if (res.Is(ReturnCode.USING_OFFLINE_DATA))
            {
                return res;
            }

            return apiDataProvider.AddOrUpdateGames(games);
        }

        /// <summary>
        /// A missing IGT module marks all four status fields Unavailable. Otherwise the game's
        /// module list is replaced with that single module, and each status field takes the
        /// module's value only when that value is above 0 and the field is not already Enabled. For
        /// example, if module.Generic is 2 and iGenericIGTStatus is Enabled, the field stays
        /// Enabled. If module.Generic is 0, the field is left as it was.
        /// </summary>
        private IntPtr VerifyIGTStatus(ref List<Data.Database.Models.Game> games)
        {
            var igtDataProvider = new IGTDataProvider(TELVIRIXConfiguration);

            string platformId = TELVIRIXConfiguration.PlatformId;

            var res = igtDataProvider.CheckAllGamesIGTAvailability(out Dictionary<int, Data.Database.Models.TelvirixIGTModule> igtResult, games, platformId);
            if (res.IsError())
            {
                return res;
            }

            foreach (var game in games)
            {
                if (game.TelvirixIGTStatus == null)
                {
                    game.TelvirixIGTStatus = new Data.Database.Models.TelvirixIGTStatus();
                }
                var module = igtResult[game.TitleId];
                if (module == null)
                {
                    game.TelvirixIGTStatus.SetStatusDiscreet(StatusGeneric.Unavailable, StatusProfiled.Unavailable);
                    game.TelvirixIGTStatus.SetStatusIntegrated(StatusGeneric.Unavailable, StatusProfiled.Unavailable);
                }
                else
                {
                    game.TelvirixIGTModules = new List<Data.Database.Models.TelvirixIGTModule>() { module };

                    if (module.Generic > 0 && game.TelvirixIGTStatus.iGenericIGTStatus != StatusGeneric.Enabled)
                    {
                        game.TelvirixIGTStatus.iGenericIGTStatus = (StatusGeneric)module.Generic;
                    }

                    if (module.Profiled > 0 && game.TelvirixIGTStatus.iProfiledIGTStatus != StatusProfiled.Enabled)
                    {
                        game.TelvirixIGTStatus.iProfiledIGTStatus = (StatusProfiled)module.Profiled;
                    }

                    if (module.dGeneric > 0 && game.TelvirixIGTStatus.dGenericIGTStatus != StatusGeneric.Enabled)
                    {
                        game.TelvirixIGTStatus.dGenericIGTStatus = (StatusGeneric)module.dGeneric;
                    }

                    if (module.dProfiled > 0 && game.TelvirixIGTStatus.dProfiledIGTStatus != StatusProfiled.Enabled)
                    {
                        game.TelvirixIGTStatus.dProfiledIGTStatus = (StatusProfiled)module.dProfiled;
                    }
                }
            }

            if (res.Is(ReturnCode.USING_OFFLINE_DATA))
            {
                return res;
            }

            return igtDataProvider.AddOrUpdateGames(games);
        }

        /// <summary>
        /// Profile IDs are fetched in one batch for all titles. A title missing from the result
        /// gets the default value that TryGetValue produces, so its AvailableProfiles is not left
        /// over from an earlier lookup.
        /// </summary>
        private IntPtr CheckAvailableProfiles(ref List<GameInfo> gamesList)
        {
            List<int> gamesTitleIds = gamesList.Select(game => game.TitleId).ToList();
            ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
            var res = apiDataProvider.CheckAllGamesProfileIds(out var gameProfiles, gamesTitleIds);
            if (res.IsError())
            {
                return res;
            }

            foreach (GameInfo gameInfo in gamesList)
            {
                gameProfiles.TryGetValue(gameInfo.TitleId, out var availableProfiles);
                gameInfo.AvailableProfiles = availableProfiles;
            }
            return res;
        }

        #endregion

        #region Hardware detection

        /// <summary>
        /// Reads video controllers and then the processor. If either fails, its code is returned
        /// with platformId still null. On success the ID is composed by the overload below and
        /// IntPtr.Zero is returned.
        /// </summary>
        internal IntPtr GetPlatformId(out string platformId)
        {
            platformId = null;
            SystemInfoProvider systemInfoProvider = new SystemInfoProvider(TELVIRIXConfiguration);

            var res = systemInfoProvider.GetVideoControllersData(out List<VideoController> srcVideoControllers);
            if (res.IsError())
            {
                return res;
            }

            res = systemInfoProvider.GetProcessorData(out Processor processorData);
            if (res.IsError())
            {
                return res;
            }

            platformId = GetPlatformId(processorData, srcVideoControllers);

            return IntPtr.Zero;
        }

        /// <summary>
        /// The ID is the processor's ApiPlatformId, followed by an underscore and the DeviceId of
        /// the first controller that is both discrete and enabled. For example, CPU1 with a
        /// discrete device 1234 gives CPU1_1234, and with no such controller it gives CPU1. A
        /// simulated configuration returns its PlatformId and ignores both inputs.
        /// </summary>
        internal string GetPlatformId(Processor processorData, List<VideoController> videoControllers)
        {
            string graphics = "";
            //Getting the ID for discrete video controller.
            VideoController discreteVideoController = videoControllers.FirstOrDefault(x => x.Discrete && x.Enabled);

            if (discreteVideoController != null)
            {
                graphics = "_" + discreteVideoController.DeviceId;
            }

            string platformId = TELVIRIXConfiguration.IsPlatformIdSimulated ? TELVIRIXConfiguration.PlatformId : processorData.ApiPlatformId + graphics;
            Logger.Verbose("PLATFORM ID = " + platformId);
            return platformId;
        }
        #endregion

        #region Game Detection

        /// <summary>
        /// After invoking the detector, VerifyStatuses refreshes the stored statuses of all
        /// detected games. Its code and list are discarded, and because it runs outside a try block
        /// its exceptions reach the caller. The detector's code is then mapped to its offline
        /// variant where needed.
        /// </summary>
        public IntPtr DetectGame(int id)
        {
            var res = InvokeDetectionMethod(id, "DetectGame");
            VerifyStatuses(out List<GameInfo> detectedGames);

            return DetermineDetectionReturnCode(res);
        }

        public IntPtr DetectGame(string id)
        {
            return DetectGame(Convert.ToInt32(id));
        }

        /// <summary>
        /// Detection runs first. A non-error code, including a not-detected code, still leads to a
        /// fresh listing, and detectedGame stays null when the title is not among the detected
        /// games. The detection code is returned, not the listing's code.
        /// </summary>
        public IntPtr DetectGame(out GameInfo detectedGame, int id)
        {
            detectedGame = null;
            var res = DetectGame(id);
            if (res.IsError())
            {
                return res;
            }
            ListDetectedGames(out List<GameInfo> detectedGames);

            detectedGame = detectedGames.FirstOrDefault(s => s.TitleId == id);

            return res;
        }

        public IntPtr DetectGame(string cacheFilePath, string id)
        {
            IntPtr res = DetectGame(out GameInfo detectedGame, Convert.ToInt32(id));

            SaveToCacheFile(cacheFilePath, detectedGame);
            return res;
        }

        /// <summary>
        /// Uses the same download, load and game-check pipeline as DetectGame but skips the status
        /// refresh.
        /// </summary>
        public IntPtr ConfirmGameDetection(int id)
        {
            var res = InvokeDetectionMethod(id, "ConfirmGameDetection");
            return DetermineDetectionReturnCode(res);
        }

        public IntPtr ConfirmGameDetection(string id)
        {
            return ConfirmGameDetection(Convert.ToInt32(id));
        }

        /// <summary>
        /// Offline use is tracked in a local flag rather than in UsingOfflineData. The detector is
        /// loaded once and its DetectGame method is invoked for each known game, and the per-game
        /// results are ignored. The final list comes from ListDetectedGames.
        /// DETECTION_USED_OFFLINE_DATA is returned when either the detector or the game list came
        /// from offline data.
        /// </summary>
        public IntPtr DetectGames(out List<GameInfo> detectedGames)
        {
            detectedGames = new List<GameInfo>();
            bool offline = false;
            try
            {
                IntPtr res = PrepareDetector(out LibLoader libLoader);
                if (res.IsError())
                {
                    return res;
                }

                if (res.Is(ReturnCode.USING_OFFLINE_DATA))
                {
                    offline = true;
                }

                ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
                res = apiDataProvider.GetAllGames(out List<Data.Database.Models.Game> knownGames);

                if (res.IsError())
                {
                    return res;
                }
                if (res.Is(ReturnCode.USING_OFFLINE_DATA))
                {
                    offline = true;
                }
                foreach (var game in knownGames)
                {
                    // Only objects whose runtime type is exactly Game are passed to the detector;
                    // instances of derived types are skipped.
                    if (game.GetType() != typeof(Data.Database.Models.Game))
                    {
                        continue;
                    }
                    LibLoader.InvokeMethod(libLoader, "DetectGame", game.TitleId);
                }

                res = ListDetectedGames(out detectedGames);

                if (res.IsError())
                {
                    return res;
                }

                return offline ? (IntPtr)ReturnCode.DETECTION_USED_OFFLINE_DATA : IntPtr.Zero;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr DetectGames(string cacheFilePath)
        {
            IntPtr res = DetectGames(out List<GameInfo> detectedGames);

            SaveToCacheFile(cacheFilePath, detectedGames);
            return res;
        }

        /// <summary>
        /// VerifyStatuses assigns the list before any work, but the catch block must assign it
        /// again. On an exception the caller gets an empty list and UNKNOWN_ERROR.
        /// </summary>
        public IntPtr ListDetectedGames(out List<GameInfo> detectedGames)
        {
            try
            {
                return VerifyStatuses(out detectedGames);
            }
            catch (Exception ex)
            {
                detectedGames = new List<GameInfo>();
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr ListDetectedGames(string cacheFilePath)
        {
            IntPtr res = ListDetectedGames(out List<GameInfo> detectedGames);

            SaveToCacheFile(cacheFilePath, detectedGames);
            return res;
        }

        #endregion
        /// <summary>
        /// Detection runs first, so the game is only started when it is detected. Errors and both
        /// not-detected codes, online and offline, are returned unchanged. Otherwise
        /// InvokeDetectionMethod prepares the detector and checks the game again before calling
        /// StartGame.
        /// </summary>
        public IntPtr StartGame(int id)
        {
            var detectionRes = DetectGame(id);
            if (detectionRes.IsError() || detectionRes.Is(ReturnCode.GAME_NOT_DETECTED) || detectionRes.Is(ReturnCode.GAME_NOT_DETECTED_USING_OFFLINE_DATA))
            {
                return detectionRes;
            }
            return InvokeDetectionMethod(id, "StartGame");
        }

        public IntPtr StartGame(string id)
        {
            return StartGame(Convert.ToInt32(id));
        }

        /// <summary>
        /// A non-error lookup that yields no game gives GAME_NOT_FOUND. A successful lookup returns
        /// IntPtr.Zero even when the provider reported offline data, so that information is not
        /// passed on.
        /// </summary>
        public IntPtr GetGameName(out string name, int titleId)
        {
            name = null;
            try
            {
                var res = GetOrUpdateGame(out var selectedGame, titleId);
                if (res.IsError())
                {
                    return res;
                }
                if (selectedGame != null)
                {
                    name = selectedGame.TitleName;
                }
                else
                {
                    return (IntPtr)ReturnCode.GAME_NOT_FOUND;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
            return IntPtr.Zero;
        }
        public IntPtr GetGameName(string cacheFilePath, string titleId)
        {
            IntPtr res = GetGameName(out string name, Convert.ToInt32(titleId));

            SaveToCacheFile(cacheFilePath, name);
            return res;
        }

        /// <summary>
        /// The steps depend on their order. Detected games are read, TelvirixStatus and then IGT
        /// statuses are set on the database objects, and only then are the objects wrapped in
        /// GameInfo so the wrappers carry the updated values. Available profiles are attached to
        /// the wrappers last. Offline codes from the steps are not passed on, and success is
        /// IntPtr.Zero.
        /// </summary>
        private IntPtr VerifyStatuses(out List<GameInfo> detectedGames)
        {
            detectedGames = new List<GameInfo>();
            //Get Active games from local database
            ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
            var res = apiDataProvider.GetAllDetectedGames(out List<Data.Database.Models.Game> knownGames);
            if (res.IsError())
            {
                return res;
            }

            Logger.Verbose("Verifying TelvirixStatus");
            res = VerifyTelvirixStatus(ref knownGames);
            if (res.IsError())
            {
                return res;
            }

            Logger.Verbose("Verifying IGTStatus");
            res = VerifyIGTStatus(ref knownGames);
            if (res.IsError())
            {
                return res;
            }

            detectedGames = knownGames.Select(s => new GameInfo(s)).ToList();

            Logger.Verbose("Checking for available profiles");
            res = CheckAvailableProfiles(ref detectedGames);
            if (res.IsError())
            {
                return res;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Invokes desired detection method (DetectGame or StartGame) from detection library
        /// </summary>
        /// <param name="id"></param>
        /// <param name="methodName"></param>
        /// <returns>Success or Error value.</returns>
        private IntPtr InvokeDetectionMethod(int id, string methodName)
        {
            try
            {
                // Recomputed on every detection call, so an offline fallback from an earlier call
                // does not carry over unless the configuration forces offline mode.
                UsingOfflineData = TELVIRIXConfiguration.DownloadMode == TelvirixConfiguration.DownloadOption.ForceOffline;
                //Download or update detection library
                IntPtr res = PrepareDetector(out var libLoader);
                if (res.IsError())
                {
                    return res;
                }

                //Check game against local database and update.
                res = CheckOrUpdateGame(id);
                // CheckOrUpdateGame may set UsingOfflineData, and the detection return code is
                // later mapped according to that flag.
                if (res.IsError())
                {
                    return res;
                }

                //Invoke detection method.
                return LibLoader.InvokeMethod(libLoader, methodName, id);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// Error codes pass through unchanged, and so does every code while online. While offline,
        /// OK becomes GAME_DETECTED_USING_OFFLINE_DATA and GAME_NOT_DETECTED becomes
        /// GAME_NOT_DETECTED_USING_OFFLINE_DATA; any other code passes through.
        /// </summary>
        private IntPtr DetermineDetectionReturnCode(IntPtr result)
        {
            if (result.IsError() || !UsingOfflineData) //Either an error code or Ok with current database data
            {
                return result;
            }

            if (result.Is(ReturnCode.OK))
            {
                return (IntPtr)ReturnCode.GAME_DETECTED_USING_OFFLINE_DATA;
            }
            else if (result.Is(ReturnCode.GAME_NOT_DETECTED))
            {
                return (IntPtr)ReturnCode.GAME_NOT_DETECTED_USING_OFFLINE_DATA;
            }
            return result;
        }

        /// <summary>
        /// The download runs before the load so that the newest detector is loaded. Download and
        /// load errors each stop the sequence. When both succeed, the download's USING_OFFLINE_DATA
        /// is preferred over the load's success so that the caller learns the detector is a cached
        /// copy.
        /// </summary>
        private IntPtr PrepareDetector(out LibLoader libLoader)
        {

            libLoader = null;
            IntPtr result = DownloadDetector();
            if (result.IsError())
            {
                return result;
            }
            IntPtr tempRes = LoadDetector(out libLoader);
            if (tempRes.IsError())
            {
                return tempRes;
            }
            if (result.Is(ReturnCode.USING_OFFLINE_DATA))
            {
                return result;
            }

            return tempRes;
        }

        private IntPtr DownloadDetector()
        {
            IntPtr result = new FileProvider(TELVIRIXConfiguration).DownloadOrUpdateDetector();
            CheckDownloadResult(result);
            return result;
        }

        /// <summary>
        /// A missing file gives DETECTOR_DLL_NOT_FOUND before any load is attempted. The type
        /// Detection.Detector is loaded from DetectorPath, and an unsuccessful load gives
        /// ASSEMBLY_LOAD_ERROR.
        /// </summary>
        private IntPtr LoadDetector(out LibLoader libLoader)
        {
            libLoader = null;
            if (File.Exists(TELVIRIXConfiguration.DetectorPath))
            {
                libLoader = new LibLoader(TELVIRIXConfiguration.DetectorPath, "Detection.Detector", TELVIRIXConfiguration);
            }
            else
            {
                return (IntPtr)ReturnCode.DETECTOR_DLL_NOT_FOUND;
            }

            if (!libLoader.Loaded)
            {
                return (IntPtr)ReturnCode.ASSEMBLY_LOAD_ERROR;
            }
            return IntPtr.Zero;
        }

        private IntPtr GetOrUpdateGame(out Data.Database.Models.Game game, int id)
        {
            game = null;
            ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
            return apiDataProvider.GetGame(out game, id);
        }

        /// <summary>
        /// Discards the game and keeps only the code, and sets UsingOfflineData when the lookup
        /// fell back to offline data.
        /// </summary>
        private IntPtr CheckOrUpdateGame(int id)
        {
            var res = GetOrUpdateGame(out _, id);
            if (res.Is(ReturnCode.USING_OFFLINE_DATA))
            {
                UsingOfflineData = true;
            }
            return res;
        }

        #region IGT

        public IntPtr EnableGenericIGT(string titleId)
        {
            return EnableGenericIGT(Convert.ToInt32(titleId));
        }

        /// <summary>
        /// The IGT manager is downloaded and loaded on every call. Exceptions are logged using
        /// GetBaseException, so the innermost exception's message is recorded.
        /// </summary>
        public IntPtr EnableGenericIGT(int titleId)
        {
            try
            {
                IntPtr res = PrepareIGTManager(out LibLoader libLoader);
                if (res.IsError())
                {
                    return res;
                }

                return LibLoader.InvokeMethod(libLoader, "EnableGenericIGT", titleId);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.GetBaseException().Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// Checks happen before anything is downloaded. The game must have an IGT module list, and
        /// one module must match profileId with Profiled equal to 1. Then the IGT manager is
        /// prepared, the title's IGT library is downloaded, and EnableProfileIGT is invoked with
        /// both IDs.
        /// </summary>
        public IntPtr EnableProfileIGT(int titleId, int profileId)
        {
            Logger.Info("Enabling IGT Profile");
            try
            {
                IGTDataProvider igtDataProvider = new IGTDataProvider(TELVIRIXConfiguration);
                var res = igtDataProvider.GetGame(out Data.Database.Models.Game game, titleId);
                if (res.IsError())
                {
                    return res;
                }

                if (game.TelvirixIGTModules == null) //Check if null.
                {
                    return (IntPtr)ReturnCode.DB_MISSING_AGSGAMEAVAILABLEIGT_RECORD;
                }

                if (!game.TelvirixIGTModules.Where(m => m.Profile == profileId && m.Profiled == 1).Any()) //Check if not found.
                {
                    return (IntPtr)ReturnCode.IGT_LIBRARY_DESCRIPTION_NOT_FOUND;
                }

                res = PrepareIGTManager(out LibLoader libLoader);
                if (res.IsError())
                {
                    return res;
                }

                res = new FileProvider(TELVIRIXConfiguration).DownloadOrUpdateIGTLibrary(titleId);
                CheckDownloadResult(res);
                if (res.IsError())
                {
                    return res;
                }

                return LibLoader.InvokeMethod(libLoader, "EnableProfileIGT", titleId, profileId);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.GetBaseException().Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr DisableGenericIGT(string titleId)
        {
            return DisableGenericIGT(Convert.ToInt32(titleId));
        }

        public IntPtr DisableGenericIGT(int titleId)
        {
            try
            {
                IntPtr res = PrepareIGTManager(out LibLoader libLoader);
                if (res.IsError())
                {
                    return res;
                }

                return LibLoader.InvokeMethod(libLoader, "DisableGenericIGT", titleId);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.GetBaseException().Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr DisableProfileIGT(int titleId)
        {
            try
            {
                ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
                var res = apiDataProvider.GetGame(out Data.Database.Models.Game game, titleId);
                if (res.IsError())
                {
                    return res;
                }
                // Disabling goes ahead only when iProfiledIGTStatus is Enabled; otherwise
                // IGT_PROFILE_IS_NOT_DETECTED is returned and the manager is not loaded.
                if (game.TelvirixIGTStatus.iProfiledIGTStatus != StatusProfiled.Enabled)
                {
                    return (IntPtr)ReturnCode.IGT_PROFILE_IS_NOT_DETECTED;
                }
                res = PrepareIGTManager(out LibLoader libLoader);
                if (res.IsError())
                {
                    return res;
                }

                return LibLoader.InvokeMethod(libLoader, "DisableProfileIGT", titleId);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.GetBaseException().Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }
        /// <summary>
        /// UpdateIGTAssets calls this once per detected game, which prepares the IGT manager on
        /// each call.
        /// </summary>
        public IntPtr UpdateIGTStatus(int titleId)
        {
            try
            {
                IntPtr res = PrepareIGTManager(out LibLoader libLoader);
                if (res.IsError())
                {
                    return res;
                }
                return LibLoader.InvokeMethod(libLoader, "UpdateIGTStatus", titleId);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.GetBaseException().Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// With neither a minimum nor a maximum driver version set, the method returns
        /// IGT_PROFILE_IS_NOT_DETECTED immediately and leaves the module unchanged. Otherwise the
        /// result starts as IGT_DRIVER_REQUIREMENTS_NOT_MET. Any controller that passes switches it
        /// to IGT_PROFILE_IS_NOT_DETECTED, and each failing controller zeroes the module's flags
        /// for its class. For example, if a discrete controller passes and an integrated one fails,
        /// the result is NOT_DETECTED and Generic and Profiled become 0 while dGeneric and
        /// dProfiled stay as they were.
        /// </summary>
        internal static IntPtr DriverFilteringVerification(ref Data.Database.Models.TelvirixIGTModule module)
        {
            if (string.IsNullOrWhiteSpace(module.DriverVersionMin) && string.IsNullOrWhiteSpace(module.DriverVersionMax))
            {
                return (IntPtr)ReturnCode.IGT_PROFILE_IS_NOT_DETECTED;
            }

            IntPtr result = (IntPtr)ReturnCode.IGT_DRIVER_REQUIREMENTS_NOT_MET;
            foreach (VideoController videoController in SystemInfo.GetVideoControllersData())
            {
                // A controller passes only when its driver version has exactly four non-empty
                // dot-separated parts and falls within each bound that is set. An unset bound is
                // not checked, and a version with any other number of parts counts as failing.
                if (videoController.DriverVersion.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Length == 4 &&
                            (string.IsNullOrWhiteSpace(module.DriverVersionMin) || VideoController.CompareDrivers(videoController.DriverVersion, module.DriverVersionMin) >= 0) &&
                            (string.IsNullOrWhiteSpace(module.DriverVersionMax) || VideoController.CompareDrivers(videoController.DriverVersion, module.DriverVersionMax) <= 0))
                {

                    result = (IntPtr)ReturnCode.IGT_PROFILE_IS_NOT_DETECTED;
                }
                else
                {
                    if (videoController.Discrete)
                    {
                        module.dGeneric = 0;
                        module.dProfiled = 0;
                    }
                    else
                    {
                        module.Generic = 0;
                        module.Profiled = 0;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns IGT_PROFILE_IS_NOT_DETECTED for any configuration and game.
        /// </summary>
        internal static IntPtr GameVersionFilteringVerification(TelvirixConfiguration config, Data.Database.Models.Game game)
        {
            return (IntPtr)ReturnCode.IGT_PROFILE_IS_NOT_DETECTED;
        }

        /// <summary>
        /// Follows the same download-then-load pattern as PrepareDetector. The download's offline
        /// code takes precedence over a successful load.
        /// </summary>
        private IntPtr PrepareIGTManager(out LibLoader libLoader)
        {
            libLoader = null;
            IntPtr result = DownloadIGTManager();
            if (result.IsError())
            {
                return result;
            }
            IntPtr tempRes = LoadIGTManager(out libLoader);
            if (tempRes.IsError())
            {
                return tempRes;
            }
            if (result.Is(ReturnCode.USING_OFFLINE_DATA))
            {
                return result;
            }

            return tempRes;
        }

        private IntPtr DownloadIGTManager()
        {
            IntPtr result = new FileProvider(TELVIRIXConfiguration).DownloadOrUpdateIGTManager();
            CheckDownloadResult(result);
            return result;
        }

        /// <summary>
        /// A missing IGT manager file gives IGT_MANAGER_DLL_NOT_FOUND, and an unsuccessful load of
        /// IGTManager.IGTManager gives ASSEMBLY_LOAD_ERROR.
        /// </summary>
        private IntPtr LoadIGTManager(out LibLoader libLoader)
        {
            libLoader = null;
            if (File.Exists(TELVIRIXConfiguration.IGTManagerPath))
            {
                libLoader = new LibLoader(TELVIRIXConfiguration.IGTManagerPath, "IGTManager.IGTManager", TELVIRIXConfiguration);
            }
            else
            {
                return (IntPtr)ReturnCode.IGT_MANAGER_DLL_NOT_FOUND;
            }
            if (!libLoader.Loaded)
            {
                return (IntPtr)ReturnCode.ASSEMBLY_LOAD_ERROR;
            }
            return IntPtr.Zero;
        }
        #endregion

        #region Wrapper
        /// <summary>
        /// The game must be detected before settings are applied, because not-detected codes are
        /// returned as they are. The wrapper and the requested profile are downloaded, and
        /// ApplySettings is invoked with profileId. The apply code is then mapped by
        /// UsingOfflineData, which the detection call and the downloads may have set.
        /// </summary>
        public IntPtr ApplySettings(int titleId, int profileId = 1)
        {

            try
            {
                var res = DetectGame(titleId);
                if (res.IsError() || res.Is(ReturnCode.GAME_NOT_DETECTED) || res.Is(ReturnCode.GAME_NOT_DETECTED_USING_OFFLINE_DATA))
                {
                    return res;
                }

                res = PrepareWrapper(out LibLoader libLoader, titleId, true, profileId);
                if (res.IsError())
                {
                    return res;
                }

                res = LibLoader.InvokeMethod(libLoader, "ApplySettings", profileId);
                // Profile IGT is enabled after the settings are applied, and its result is
                // discarded, so an IGT failure does not change the code returned here.
                EnableProfileIGT(titleId, profileId);
                return DetermineApplyReturnCode(res);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.GetBaseException().Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr ApplySettings(string titleId, string profileId = "1")
        {
            return ApplySettings(Convert.ToInt32(titleId), Convert.ToInt32(profileId));
        }

        public IntPtr IsProfileApplicable(int titleId, int profileId = 1)
        {
            try
            {
                // Downloads the profile as well as the wrapper before asking the wrapper whether
                // the profile can be applied.
                IntPtr res = PrepareWrapper(out LibLoader libLoader, titleId, true, profileId);
                if (res.IsError())
                {
                    return res;
                }

                return LibLoader.InvokeMethod(libLoader, "CheckIfProfileApplicable", profileId);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr IsProfileApplicable(string titleId, string profileId = "1")
        {
            return IsProfileApplicable(Convert.ToInt32(titleId), Convert.ToInt32(profileId));
        }

        public IntPtr IsProfileActive(int titleId, int profileId = 1)
        {
            try
            {
                IGTDataProvider igtDataProvider = new IGTDataProvider(TELVIRIXConfiguration);
                // The profile download is skipped here, so the profile number passed to
                // PrepareWrapper has no effect. Only the wrapper is downloaded and loaded.
                var res = PrepareWrapper(out LibLoader libLoader, titleId, false, 1);
                if (res.IsError())
                {
                    return res;
                }
                res = LibLoader.InvokeMethod(libLoader, "IsProfileActive", profileId);
                igtDataProvider.GetAllIGTProfiledEnabledGames(out var gamesWithEnabledIGTProfiles);
                // When the wrapper reports IGT_POSSIBLE_BUT_NOT_ENABLED for a title that is still
                // recorded with profiled IGT enabled, profiled IGT is turned off for it. The
                // wrapper's code is still returned unchanged.
                if (res == (IntPtr)ReturnCode.IGT_POSSIBLE_BUT_NOT_ENABLED && gamesWithEnabledIGTProfiles.Count > 0)
                {
                    if (gamesWithEnabledIGTProfiles.Select(s => s.TitleId).ToList().Contains(titleId))
                    {
                        DisableProfileIGT(titleId);
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr IsProfileActive(string titleId, string profileId = "1")
        {
            return IsProfileActive(Convert.ToInt32(titleId), Convert.ToInt32(profileId));
        }

        /// <summary>
        /// The out list starts empty, so errors yield an empty list. On success the provider's list
        /// is returned with IntPtr.Zero, and any offline code from the provider is not passed on.
        /// </summary>
        public IntPtr ListAvailableGameProfiles(out List<int> profileIds, int titleId)
        {
            profileIds = new List<int>();
            try
            {
                ApiDataProvider apiDataProvider = new ApiDataProvider(TELVIRIXConfiguration);
                var res = apiDataProvider.GetGameProfilesIds(out var foundProfileIds, titleId);
                if (res.IsError())
                {
                    return res;
                }

                profileIds = foundProfileIds;
                return IntPtr.Zero;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }
        public IntPtr ListAvailableGameProfiles(string cacheFilePath, string titleId)
        {
            IntPtr res = ListAvailableGameProfiles(out List<int> profileIds, Convert.ToInt32(titleId));

            SaveToCacheFile(cacheFilePath, profileIds);
            return res;
        }

        /// <summary>
        /// Detected games are read straight from the database, and the context is disposed before
        /// verification. After VerifyTelvirixStatus, only games with TelvirixStatus 0, which means
        /// a profile is available, are kept, and their available profile IDs are then attached.
        /// </summary>
        public IntPtr ListOptimizableGames(out List<GameInfo> optimizableGames)
        {
            optimizableGames = new List<GameInfo>();
            try
            {
                List<Data.Database.Models.Game> knownGames;
                IntPtr res;
                using (var context = new TELVIRIXDatabase(TELVIRIXConfiguration.CredentialManager))
                {
                    knownGames = context.Games.GetAllDetected().ToList();
                }

                res = VerifyTelvirixStatus(ref knownGames);
                if (res.IsError())
                {
                    return res;
                }

                optimizableGames = knownGames.Where(s => s.TelvirixStatus == 0).Select(s => new GameInfo(s)).ToList();

                res = CheckAvailableProfiles(ref optimizableGames);
                if (res.IsError())
                {
                    return res;
                }

                return IntPtr.Zero;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr ListOptimizableGames(string cacheFilePath)
        {
            IntPtr res = ListOptimizableGames(out List<GameInfo> optimizableGames);

            SaveToCacheFile(cacheFilePath, optimizableGames);
            return res;
        }

        /// <summary>
        /// Reads only the local database, with no download or status verification, so it also works
        /// with no connection.
        /// </summary>
        public IntPtr ListOptimizedGames(out List<GameInfo> optimizedGames)
        {
            optimizedGames = new List<GameInfo>();
            try
            {
                using (var context = new TELVIRIXDatabase(TELVIRIXConfiguration.CredentialManager))
                {
                    optimizedGames = context.Games.GetAllOptimized().Select(s => new GameInfo(s)).ToList();
                }
                return IntPtr.Zero;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr ListOptimizedGames(string cacheFilePath)
        {
            IntPtr res = ListOptimizedGames(out List<GameInfo> optimizedGames);

            SaveToCacheFile(cacheFilePath, optimizedGames);
            return res;
        }

        /// <summary>
        /// Only the wrapper is needed to restore settings, so no profile is downloaded.
        /// RestoreSettings is invoked with a null argument.
        /// </summary>
        public IntPtr RestoreSettings(int titleId)
        {
            try
            {
                IntPtr res = PrepareWrapper(out LibLoader libLoader, titleId, false);
                if (res.IsError())
                {
                    return res;
                }

                return LibLoader.InvokeMethod(libLoader, "RestoreSettings", null);

            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        public IntPtr RestoreSettings(string titleId)
        {
            return RestoreSettings(Convert.ToInt32(titleId));
        }

        /// <summary>
        /// The wrapper download comes first, the profile download is optional, and the load comes
        /// last. A download's USING_OFFLINE_DATA is not returned here because the load's code
        /// replaces it, but CheckDownloadResult has already set UsingOfflineData.
        /// </summary>
        private IntPtr PrepareWrapper(out LibLoader libLoader, int titleId, bool downloadProfile, int profileId = 1)
        {
            Logger.Verbose("Preparing Wrapper");
            libLoader = null;
            IntPtr result = DownloadWrapper(titleId);
            if (result.IsError())
            {
                return result;
            }
            if (downloadProfile)
            {
                result = DownloadProfile(titleId, profileId);
                if (result.IsError())
                {
                    return result;
                }
            }
            return LoadWrapper(out libLoader, titleId);
        }

        private IntPtr DownloadWrapper(int titleId)
        {
            IntPtr result = new FileProvider(TELVIRIXConfiguration).DownloadOrUpdateWrapper(titleId);
            CheckDownloadResult(result);
            return result;
        }

        private IntPtr DownloadProfile(int titleId, int profileId)
        {
            IntPtr result = new FileProvider(TELVIRIXConfiguration).DownloadOrUpdateProfile(titleId, profileId);
            CheckDownloadResult(result);
            return result;
        }

        private IntPtr LoadWrapper(out LibLoader libLoader, int titleId)
        {
            libLoader = null;
            // Wrappers are stored one per title and named by title ID, for example 1234.dll for
            // title 1234 inside WrappersDirPath.
            string wrapperPath = System.IO.Path.Combine(TELVIRIXConfiguration.WrappersDirPath, $"{titleId}.dll");
            if (File.Exists(wrapperPath))
            {
                libLoader = new LibLoader(wrapperPath, "TELVIRIX.Wrapper", TELVIRIXConfiguration);
            }
            else
            {
                return (IntPtr)ReturnCode.WRAPPER_DLL_NOT_FOUND;
            }
            if (!libLoader.Loaded)
            {
                return (IntPtr)ReturnCode.ASSEMBLY_LOAD_ERROR;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Unlike the detection mapping, only OK is rewritten, to
        /// SETTINGS_APPLIED_USING_OFFLINE_DATA, and only while UsingOfflineData is set. All other
        /// codes pass through.
        /// </summary>
        private IntPtr DetermineApplyReturnCode(IntPtr result)
        {
            if (result.IsError() || !UsingOfflineData) //Either an error code or Ok with current database data
            {
                return result;
            }

            if (result.Is(ReturnCode.OK))
            {
                return (IntPtr)ReturnCode.SETTINGS_APPLIED_USING_OFFLINE_DATA;
            }
            return result;
        }
        #endregion
    }
}
