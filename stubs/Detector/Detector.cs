// Stand-in for the TELVIRIX detector plug-in (Detector/Detector.dll, type Detection.Detector) that the API serves.
// It handles the DefaultInstallPath detection action and the DefaultGameStarter start option, working on the
// games stored in the library's LiteDB file.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LiteDB;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.TELVIRIX.Detection;
using TELVIRIX.Core.TELVIRIX.Startup;

namespace Detection
{
    public class Detector
    {
        private readonly TelvirixConfiguration _configuration;

        public Detector(TelvirixConfiguration configuration)
        {
            _configuration = configuration;
        }

        public IntPtr DetectGame(int titleId)
        {
            return WithGame(titleId, game =>
            {
                var actions = game["TelvirixGameDetectionActions"].IsArray ? game["TelvirixGameDetectionActions"].AsArray : new BsonArray();
                if (actions.Count == 0)
                {
                    return ReturnCode.GAME_DETECTION_ACTIONS_ARE_MISSING;
                }

                string executable = actions.OrderBy(a => a["Priority"].AsInt32)
                    .Where(a => a["ActionId"].AsInt32 == (int)ActionNames.DefaultInstallPath)
                    .Select(a => Environment.ExpandEnvironmentVariables(a["Arguments"].AsString))
                    .FirstOrDefault(File.Exists);
                return SetDetection(game, executable);
            });
        }

        public IntPtr ConfirmGameDetection(int titleId)
        {
            return WithGame(titleId, game => SetDetection(game, StoredExecutable(game)));
        }

        public IntPtr StartGame(int titleId)
        {
            return WithGame(titleId, game =>
            {
                string executable = StoredExecutable(game);
                if (executable == null)
                {
                    return ReturnCode.GAME_NOT_DETECTED;
                }

                var arguments = game["TelvirixGameStartupArguments"].IsArray ? game["TelvirixGameStartupArguments"].AsArray : new BsonArray();
                var starter = arguments.OrderBy(a => a["Priority"].AsInt32).FirstOrDefault();
                if (starter == null || starter["StarterId"].AsInt32 != (int)StarterNames.DefaultGameStarter)
                {
                    return ReturnCode.GAME_START_OPTION_UNDEFINED;
                }

                try
                {
                    Process.Start(new ProcessStartInfo(executable, starter["Arguments"].AsString ?? string.Empty)
                    {
                        WorkingDirectory = Path.GetDirectoryName(executable)
                    });
                    return ReturnCode.OK;
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                    return ReturnCode.GAME_START_FAIL;
                }
            });
        }

        private static string StoredExecutable(BsonDocument game)
        {
            var status = game["TelvirixGameDetectionStatus"];
            string executable = status.IsDocument ? status["ExecutableLocation"].AsString : null;
            return executable != null && File.Exists(executable) ? executable : null;
        }

        /// <summary>
        /// Stores the detection state of the game, detected when the executable is found
        /// </summary>
        private static ReturnCode SetDetection(BsonDocument game, string executable)
        {
            var status = game["TelvirixGameDetectionStatus"].IsDocument ? game["TelvirixGameDetectionStatus"].AsDocument : new BsonDocument();
            status["State"] = executable == null ? 0 : 1;
            status["ExecutableLocation"] = executable;
            game["TelvirixGameDetectionStatus"] = status;
            game["Detected"] = executable != null;
            return executable == null ? ReturnCode.GAME_NOT_DETECTED : ReturnCode.OK;
        }

        private IntPtr WithGame(int titleId, Func<BsonDocument, ReturnCode> action)
        {
            using (var db = new LiteDatabase(_configuration.CredentialManager.ConnectionString))
            {
                var games = db.GetCollection("Game");
                var game = games.FindById(titleId);
                if (game == null)
                {
                    return (IntPtr)ReturnCode.DB_GAME_NOT_FOUND;
                }

                var result = action(game);
                games.Update(game);
                Logger.Info($"Detector: {titleId} {result}");
                return (IntPtr)result;
            }
        }
    }
}
