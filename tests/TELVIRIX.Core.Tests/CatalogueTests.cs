/*
 * Exercises the manager's catalogue calls: listing supported games, looking up a name by id,
 * listing profile ids, and reading or storing the core package version. Each call is used in two
 * forms. One fills an out value; the other writes XML to a cache file whose text is then searched.
 * Several tests first make an online call so the catalogue is stored, then switch to ForceOffline
 * or call _sandbox.StopApi(), to show that the stored copy is what answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.CommonLib.Models;
using TELVIRIX.Core.Data.Database;
using Xunit;
using static TELVIRIX.Core.Common.TelvirixConfiguration;
using static TELVIRIX.Core.Tests.Sandbox;

namespace TELVIRIX.Core.Tests
{
    public class CatalogueTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test runs against its
        /// own Sandbox, and Dispose tears it down afterwards.
        /// </summary>
        private readonly Sandbox _sandbox = new Sandbox();

        /// <summary>
        /// The assertions compare sequences, so the order of these titles matters as well as the
        /// names.
        /// </summary>
        private static readonly string[] SampleNames = { "Sample Racer", "Sample Shooter", "Sample Puzzle" };

        /// <summary>
        /// Runs once with Normal and once with ForceDownload; both modes must give the same three
        /// titles.
        /// </summary>
        [Theory]
        [InlineData(DownloadOption.Normal)]
        [InlineData(DownloadOption.ForceDownload)]
        public void ListSupportedGames_answers_the_catalogue_of_the_api(DownloadOption mode)
        {
            var manager = _sandbox.Manager(mode);
            AssertCode(ReturnCode.OK, manager.ListSupportedGames(out List<GameInfo> games));
            Assert.Equal(SampleNames, games.Select(s => s.TitleName));
            // The third title, Sample Puzzle, is expected to be the only one that is not
            // optimizable.
            Assert.Equal(new[] { true, true, false }, games.Select(s => s.Optimizable));

            string cacheFile = Path.Combine(_sandbox.StorageDir, "supported.xml");
            // This overload writes the list to the given path instead of returning it; only the
            // TitleName elements are checked.
            AssertCode(ReturnCode.OK, manager.ListSupportedGames(cacheFile));
            Assert.All(SampleNames, name => Assert.Contains($"<TitleName>{name}</TitleName>", File.ReadAllText(cacheFile)));
        }

        [Fact]
        public void ListSupportedGames_offline_answers_the_stored_catalogue_or_an_error_when_none_is_stored()
        {
            var offline = _sandbox.Manager(DownloadOption.ForceOffline);
            // Nothing has been stored yet, so ForceOffline has no data and gives an error. The out
            // list is still an empty list rather than null, because Assert.Empty throws on null.
            Assert.True(offline.ListSupportedGames(out List<GameInfo> none).IsError());
            Assert.Empty(none);

            // A Normal-mode call on a second manager stores the catalogue. The offline manager
            // created earlier then reads it, so the stored catalogue is shared rather than held
            // per manager.
            _sandbox.Manager().ListSupportedGames(out List<GameInfo> _);
            // Answers taken from storage are marked USING_OFFLINE_DATA rather than OK;
            // ReturnCodeTests shows that this code is not an error.
            AssertCode(ReturnCode.USING_OFFLINE_DATA, offline.ListSupportedGames(out List<GameInfo> stored));
            Assert.Equal(SampleNames, stored.Select(s => s.TitleName));
        }

        [Fact]
        public void Normal_mode_falls_back_to_the_stored_catalogue_when_the_api_is_stopped()
        {
            var manager = _sandbox.Manager();
            // Stores the catalogue while the API can still be reached.
            manager.ListSupportedGames(out List<GameInfo> _);
            _sandbox.StopApi();

            // A catalogue older than five minutes is asked for again first
            using (var db = new TELVIRIXDatabase(_sandbox.Configuration().CredentialManager))
            {
                db.JsonStorages.Get(out var masterJson, "MasterJson");
                // Ten minutes back is past the five-minute limit. The next call must try the
                // stopped API before falling back; without this step the fallback path would not
                // be exercised.
                masterJson.DownloadDate = DateTime.UtcNow.AddMinutes(-10);
                db.JsonStorages.Update(masterJson);
            }

            // A fallback after a failed fetch still reports OK here, unlike the USING_OFFLINE_DATA
            // answer of ForceOffline.
            AssertCode(ReturnCode.OK, manager.ListSupportedGames(out List<GameInfo> games));
            Assert.Equal(SampleNames, games.Select(s => s.TitleName));
            // GetGameName answers from the same stored catalogue after the fallback.
            AssertCode(ReturnCode.OK, manager.GetGameName(out string name, Shooter));
            Assert.Equal("Sample Shooter", name);
        }

        [Fact]
        public void GetGameName_answers_the_name_or_an_error_for_an_unknown_id()
        {
            var manager = _sandbox.Manager();
            AssertCode(ReturnCode.OK, manager.GetGameName(out string name, Racer));
            Assert.Equal("Sample Racer", name);

            string cacheFile = Path.Combine(_sandbox.StorageDir, "name.xml");
            // This overload takes the id as text and writes the single name as a string element.
            AssertCode(ReturnCode.OK, manager.GetGameName(cacheFile, Puzzle.ToString()));
            Assert.Contains("<string>Sample Puzzle</string>", File.ReadAllText(cacheFile));

            // 999 is not in the catalogue: the call gives an error and leaves the out name null.
            Assert.True(manager.GetGameName(out string unknown, 999).IsError());
            Assert.Null(unknown);
        }

        [Fact]
        public void ListAvailableGameProfiles_answers_the_platform_profiles_then_the_stored_ones()
        {
            var manager = _sandbox.Manager();
            AssertCode(ReturnCode.OK, manager.ListAvailableGameProfiles(out List<int> profiles, Racer));
            Assert.Equal(new[] { 1 }, profiles);
            string cacheFile = Path.Combine(_sandbox.StorageDir, "profiles.xml");
            // Shooter's list, written to XML, also holds profile 1.
            AssertCode(ReturnCode.OK, manager.ListAvailableGameProfiles(cacheFile, Shooter.ToString()));
            Assert.Contains("<int>1</int>", File.ReadAllText(cacheFile));

            // Downloading a profile stores it
            manager.DetectGame(Racer);
            // This call runs while the API is up. The stored profile it leads to is what answers
            // [1] once the API is stopped below.
            AssertCode(ReturnCode.OK, manager.IsProfileApplicable(Racer));
            _sandbox.StopApi();
            AssertCode(ReturnCode.OK, manager.ListAvailableGameProfiles(out List<int> stored, Racer));
            Assert.Equal(new[] { 1 }, stored);
        }

        [Fact]
        public void Core_package_versions_are_served_kept_and_stored()
        {
            var manager = _sandbox.Manager();
            AssertCode(ReturnCode.OK, manager.GetCurrentCorePackageVersion(out int current));
            // The served current version is 3. The same value still comes back after the API
            // stops, so the first call must have kept it.
            Assert.Equal(3, current);
            _sandbox.StopApi();
            AssertCode(ReturnCode.OK, manager.GetCurrentCorePackageVersion(out int kept));
            Assert.Equal(3, kept);

            // No local version has been set in a fresh sandbox, so reading it gives an error.
            Assert.True(manager.GetLocalCorePackageVersion(out int _).IsError());
            // The setter takes the version as a string, and the cache-file getter writes it back
            // as an int element.
            AssertCode(ReturnCode.OK, manager.SetLocalCorePackageVersion("7"));
            string cacheFile = Path.Combine(_sandbox.StorageDir, "local.xml");
            AssertCode(ReturnCode.OK, manager.GetLocalCorePackageVersion(cacheFile));
            Assert.Contains("<int>7</int>", File.ReadAllText(cacheFile));
        }

        public void Dispose() => _sandbox.Dispose();
    }
}
