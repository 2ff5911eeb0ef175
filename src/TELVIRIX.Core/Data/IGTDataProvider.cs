/*
 * Looks up IGT modules for a platform's games and lists the games marked as IGT profiled enabled,
 * answering with ReturnCode values cast to IntPtr. CheckAllGamesIGTAvailability asks the API
 * unless offline mode is forced. It then either falls back to each game's stored modules or
 * filters the downloaded ones through TELVIRIXManager's driver and game-version checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.Data.Database;
using TELVIRIX.Core.Data.Database.Models;
using TELVIRIX.Core.TELVIRIX;

namespace TELVIRIX.Core.Data
{
    /// <summary>
    /// Provides Instant Game Tuning data from API or DB
    /// </summary>
    internal class IGTDataProvider : ApiDataProvider
    {
        /// <inheritdoc />
        internal IGTDataProvider(TelvirixConfiguration telvirixConfiguration) : base(telvirixConfiguration)
        { }

        /// <summary>
        /// Gets the IGT module of every game for the platform, null where the game has none
        /// or where the module doesn't suit the drivers or the game version
        /// </summary>
        internal IntPtr CheckAllGamesIGTAvailability(out Dictionary<int, TelvirixIGTModule> igtModules, List<Game> games, string platformId)
        {
            // Created first so that the out argument holds an empty map even when the
            // ForceDownload path returns early.
            igtModules = new Dictionary<int, TelvirixIGTModule>();

            List<dynamic> igtsInfo = null;
            // Under ForceOffline this value is never replaced, which sends control straight to the
            // stored-module branch.
            var getResult = (IntPtr)ReturnCode.USING_OFFLINE_DATA;
            if (TelvirixConfiguration.DownloadMode != TelvirixConfiguration.DownloadOption.ForceOffline)
            {
                getResult = Retry.OnExpectedValue(() => Api.GetAllGamesIGTInfo(out igtsInfo, platformId), (IntPtr)ReturnCode.API_NO_CONTENT);
                // Only ForceDownload turns a failed download into a failure; the other modes fall
                // back to stored data.
                if (getResult.IsError() && (TelvirixConfiguration.DownloadMode == TelvirixConfiguration.DownloadOption.ForceDownload))
                {
                    return getResult;
                }
            }

            if (getResult.IsError() || getResult.Is(ReturnCode.USING_OFFLINE_DATA))
            {
                // Use offline data
                foreach (var game in games)
                {
                    // Takes the game's first stored module, or null when it has none or its list
                    // is null; Add throws if two games share a TitleId.
                    igtModules.Add(game.TitleId, game.TelvirixIGTModules?.FirstOrDefault());
                }

                return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
            }

            var modules = igtsInfo.Select(s => ((JObject)s).ToObject<TelvirixIGTModule>()).ToList();
            foreach (var game in games)
            {
                var module = modules.FirstOrDefault(s => s.TitleId == game.TitleId);
                // The checks short-circuit, so the game-version check runs only when the driver
                // check passes. The driver check gets the module by ref, so it may replace it. Any
                // version result other than IGT_PROFILE_IS_NOT_DETECTED drops the module.
                if (module != null &&
                    (TELVIRIXManager.DriverFilteringVerification(ref module).Is(ReturnCode.IGT_DRIVER_REQUIREMENTS_NOT_MET) ||
                     TELVIRIXManager.GameVersionFilteringVerification(TelvirixConfiguration, game).IsNot(ReturnCode.IGT_PROFILE_IS_NOT_DETECTED)))
                {
                    Logger.Info($"IGT module of {game.TitleId} is not compatible");
                    module = null;
                }

                igtModules.Add(game.TitleId, module);
            }

            return (IntPtr)ReturnCode.OK;
        }

        internal IntPtr GetAllIGTProfiledEnabledGames(out List<Game> games)
        {
            games = new List<Game>();
            using (var db = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                // On a failed connection the out list stays empty and the connection status is
                // returned as the result.
                if (db.ConnectionStatus.IsError())
                    return db.ConnectionStatus;

                games = db.Games.GetAllIGTProfiledEnabled().ToList();
            }

            return (IntPtr)ReturnCode.OK;
        }
    }
}
