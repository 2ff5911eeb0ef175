/*
 * Drives TELVIRIXDatabase directly on a fresh temporary folder, checking its stores of games, JSON
 * entries and files. A first lookup misses with a code specific to each store. AddOrUpdate inserts
 * and then overwrites by key, and the typed getters find rows by id, path or kind. The last test
 * points the database at an ordinary file to show that a failed open is reported as
 * DB_CONNECTION_ERROR.
 */
using System;
using System.IO;
using System.Linq;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.Data;
using TELVIRIX.Core.Data.Database;
using TELVIRIX.Core.Data.Database.Models;
using TELVIRIX.Core.Protection;
using Xunit;
using static TELVIRIX.Core.Tests.Sandbox;

namespace TELVIRIX.Core.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the temp path, so no test sees rows left by another; Dispose
        /// deletes it with its contents.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvirix-db-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Each call opens a new connection on the same folder. The tests wrap it in using so it is
        /// closed before Dispose deletes the folder.
        /// </summary>
        private TELVIRIXDatabase Open() => new TELVIRIXDatabase(new CredentialManager(_dir));

        [Fact]
        public void Games_are_not_found_then_added_then_updated()
        {
            using (var db = Open())
            {
                // A miss gives DB_GAME_NOT_FOUND and leaves the out game null.
                AssertCode(ReturnCode.DB_GAME_NOT_FOUND, db.Games.Get(out var missing, 101));
                Assert.Null(missing);

                AssertCode(ReturnCode.OK, db.Games.AddOrUpdate(new Game { TitleId = 101, TitleName = "Racer" }));
                // The second write for TitleId 101 replaces the first row's values: the new name
                // and the detection status are what is read back.
                AssertCode(ReturnCode.OK, db.Games.AddOrUpdate(new Game
                {
                    TitleId = 101,
                    TitleName = "Sample Racer",
                    TelvirixGameDetectionStatus = new TelvirixGameDetectionStatus { State = 1, ExecutableLocation = "/games/racer" }
                }));

                AssertCode(ReturnCode.OK, db.Games.Get(out var game, 101));
                Assert.Equal("Sample Racer", game.TitleName);
                // Only the second write carried a detection status, and GetAllDetected returns
                // exactly this one game.
                Assert.Equal(101, db.Games.GetAllDetected().Single().TitleId);
                AssertCode(ReturnCode.OK, db.Games.GetExecutableLocation(out var location, 101));
                Assert.Equal("/games/racer", location);
                // A detection status is not enough for GetActiveProfileId. Without a Telvirix
                // status record the game gives DB_MISSING_GAME_TELVIRIX_STATUS_RECORD.
                AssertCode(ReturnCode.DB_MISSING_GAME_TELVIRIX_STATUS_RECORD, db.Games.GetActiveProfileId(out _, 101));
                // Id 102 was never added, so updating its status fails instead of creating a row.
                AssertCode(ReturnCode.DB_GAME_NOT_FOUND, db.Games.UpdateTelvirixGameStatus(new TelvirixGameStatus(), 102));
            }
        }

        [Fact]
        public void Json_storages_are_not_found_then_added_then_updated()
        {
            using (var db = Open())
            {
                // The JSON store misses with its own code, DB_ENTRY_NOT_FOUND, not the game one.
                AssertCode(ReturnCode.DB_ENTRY_NOT_FOUND, db.JsonStorages.Get(out _, "MasterJson"));
                AssertCode(ReturnCode.OK, db.JsonStorages.AddOrUpdate(new JsonStorage("MasterJson", "[]", 1)));
                // The second write under MasterJson replaces both the content and the version;
                // "[{}]" and 2 are read back.
                AssertCode(ReturnCode.OK, db.JsonStorages.AddOrUpdate(new JsonStorage("MasterJson", "[{}]", 2)));

                AssertCode(ReturnCode.OK, db.JsonStorages.Get(out var storage, "MasterJson"));
                Assert.Equal("[{}]", storage.Content);
                Assert.Equal(2, storage.Version);
            }
        }

        [Fact]
        public void Files_are_found_by_path_and_kind_and_updated()
        {
            // The path follows a Profiles/title/profile layout inside the temporary folder.
            string profile = Path.Combine(_dir, "Profiles", "101", "1", "Settings.zip");
            using (var db = Open())
            {
                // No core file has been added, so GetCore reports FILE_NOT_FOUND.
                AssertCode(ReturnCode.FILE_NOT_FOUND, db.TELVIRIXFiles.GetCore(out _));
                AssertCode(ReturnCode.OK, db.TELVIRIXFiles.AddOrUpdate(new TelvirixFile(profile, 1, 101, 1)));
                // Same path with version 2: the entry is keyed by path, so Get then reads version
                // 2.
                AssertCode(ReturnCode.OK, db.TELVIRIXFiles.AddOrUpdate(new TelvirixFile(profile, 2, 101, 1)));

                AssertCode(ReturnCode.OK, db.TELVIRIXFiles.Get(out var file, profile));
                Assert.Equal(2, file.Version);
                AssertCode(ReturnCode.OK, db.TELVIRIXFiles.GetProfile(out _, 101, 1));
                // Profile 2 of title 101 was never added.
                AssertCode(ReturnCode.FILE_NOT_FOUND, db.TELVIRIXFiles.GetProfile(out _, 101, 2));

                // Two files for title 101 with no profile, one under IGTLibs and one under
                // Wrappers. GetWrapper returns the Wrappers one, so the title id alone does not
                // decide which file is the wrapper.
                string igtLibrary = Path.Combine(_dir, "IGTLibs", "igt101.dll"), wrapper = Path.Combine(_dir, "Wrappers", "101.dll");
                db.TELVIRIXFiles.AddOrUpdate(new TelvirixFile(igtLibrary, 1, 101));
                db.TELVIRIXFiles.AddOrUpdate(new TelvirixFile(wrapper, 1, 101));
                AssertCode(ReturnCode.OK, db.TELVIRIXFiles.GetWrapper(out file, 101));
                Assert.Equal(wrapper, file.FullPath);
            }
        }

        [Fact]
        public void A_file_that_cannot_be_opened_is_a_connection_error()
        {
            // A plain file stands where the database expects a folder, which makes the open fail.
            string notAFolder = Path.Combine(_dir, "file");
            File.WriteAllText(notAFolder, string.Empty);
            using (var db = new TELVIRIXDatabase(new CredentialManager(notAFolder)))
            {
                // The constructor does not throw; the failure is read from ConnectionStatus.
                AssertCode(ReturnCode.DB_CONNECTION_ERROR, db.ConnectionStatus);
            }

            // IGTDataProvider, built on the same file, passes the connection error through and
            // hands back an empty list rather than null.
            AssertCode(ReturnCode.DB_CONNECTION_ERROR, new IGTDataProvider(new TelvirixConfiguration(notAFolder)).GetAllIGTProfiledEnabledGames(out var games));
            Assert.Empty(games);
        }

        public void Dispose() => Directory.Delete(_dir, true);
    }
}
