// Stand-in for the driver-side Instant Game Tuning manager (IGTManager/IGTManager.dll, type IGTManager.IGTManager).
// No graphics driver is switched: it keeps the game's IGT status in the library's LiteDB file, the way
// TELVIRIXManager reads it (Available to Enabled and back, for the integrated and the discrete controller).
using System;
using System.IO;
using LiteDB;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.TELVIRIX.InstantGameTuning;

namespace IGTManager
{
    public class IGTManager
    {
        private const string Generic = "GenericIGTStatus";
        private const string Profiled = "ProfiledIGTStatus";
        private const string Available = nameof(StatusProfiled.Available);
        private const string Enabled = nameof(StatusProfiled.Enabled);

        private readonly TelvirixConfiguration _configuration;

        public IGTManager(TelvirixConfiguration configuration)
        {
            _configuration = configuration;
        }

        public IntPtr EnableGenericIGT(int titleId) => Enable(titleId, Generic, ReturnCode.IGT_GENERIC_ALREADY_ENABLED);

        public IntPtr DisableGenericIGT(int titleId) => Disable(titleId, Generic);

        public IntPtr EnableProfileIGT(int titleId, int profileId)
        {
            if (!File.Exists(LibraryPath(titleId)))
            {
                Logger.Error($"IGT library of {titleId} not found");
                return (IntPtr)ReturnCode.IGT_LIBRARY_NOT_FOUND;
            }

            return Enable(titleId, Profiled, ReturnCode.IGT_PROFILED_ALREADY_ENABLED);
        }

        public IntPtr DisableProfileIGT(int titleId) => Disable(titleId, Profiled);

        /// <summary>
        /// A profile IGT whose library is gone falls back to available
        /// </summary>
        public IntPtr UpdateIGTStatus(int titleId)
        {
            return WithStatus(titleId, status =>
            {
                if (!File.Exists(LibraryPath(titleId)))
                {
                    Switch(status, Profiled, Enabled, Available);
                }

                return ReturnCode.IGT_OK;
            });
        }

        private IntPtr Enable(int titleId, string kind, ReturnCode alreadyEnabled)
        {
            return WithStatus(titleId, status =>
            {
                if (status["i" + kind] == Enabled || status["d" + kind] == Enabled)
                {
                    return alreadyEnabled;
                }

                return Switch(status, kind, Available, Enabled) ? ReturnCode.IGT_OK : ReturnCode.IGT_NOT_ENABLED;
            });
        }

        private IntPtr Disable(int titleId, string kind)
        {
            return WithStatus(titleId, status => Switch(status, kind, Enabled, Available) ? ReturnCode.IGT_OK : ReturnCode.IGT_NOT_ENABLED);
        }

        /// <summary>
        /// Sets the integrated and discrete status of a kind from one value to another
        /// </summary>
        /// <returns>Whether any was switched</returns>
        private static bool Switch(BsonDocument status, string kind, string from, string to)
        {
            bool switched = false;
            foreach (string key in new[] { "i" + kind, "d" + kind })
            {
                if (status[key] == from)
                {
                    status[key] = to;
                    switched = true;
                }
            }

            return switched;
        }

        private string LibraryPath(int titleId) => Path.Combine(_configuration.IGTLibsDirPath, $"igt{titleId}.dll");

        private IntPtr WithStatus(int titleId, Func<BsonDocument, ReturnCode> action)
        {
            using (var db = new LiteDatabase(_configuration.CredentialManager.ConnectionString))
            {
                var games = db.GetCollection("Game");
                var game = games.FindById(titleId);
                if (game == null)
                {
                    return (IntPtr)ReturnCode.DB_GAME_NOT_FOUND;
                }

                if (!game["TelvirixIGTStatus"].IsDocument)
                {
                    return (IntPtr)ReturnCode.IGT_NOT_ENABLED;
                }

                var result = action(game["TelvirixIGTStatus"].AsDocument);
                games.Update(game);
                Logger.Info($"IGT manager: {titleId} {result}");
                return (IntPtr)result;
            }
        }
    }
}
