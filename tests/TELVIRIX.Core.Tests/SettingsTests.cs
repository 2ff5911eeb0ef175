/*
 * Checks applying and restoring game settings through the Sandbox manager. Racer's file is merged
 * with profile 1, and Shooter's config.cfg is overwritten whole by its replacing wrapper.
 * ApplySettings keeps a copy under Restore/<title> in storage and marks the game optimized;
 * RestoreSettings puts that copy back and clears the mark. Later tests load the Racer wrapper with
 * LibLoader to call base-class methods by name, and check StatusValidator's lock-file rules per
 * action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Models;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.Data.Database;
using TELVIRIX.Core.TELVIRIX;
using Xunit;
using static TELVIRIX.Core.Tests.Sandbox;

namespace TELVIRIX.Core.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Racer's file as expected after profile 1; tests also edit one value of it to fake a user
        /// change.
        /// </summary>
        private const string RacerOptimized = "[Graphics]\nQuality=High\nShadows=Medium\nAntiAliasing=TAA\n[Display]\nResolutionWidth=2560\nResolutionHeight=1440\n";

        private readonly Sandbox _sandbox = new Sandbox();

        [Fact]
        public void ApplySettings_merges_the_profile_keeps_a_restore_copy_and_marks_the_game_optimized()
        {
            var manager = _sandbox.Manager();
            string original = File.ReadAllText(_sandbox.RacerSettings);
            // Id and profile can be passed as strings. The one-argument overload used later also
            // ends with profile 1 applied here, the only profile Racer has in these tests.
            AssertCode(ReturnCode.OK, manager.ApplySettings(Racer.ToString(), "1"));

            // Required values replaced, AntiAliasing added, MotionBlur removed, 3840x2160 lowered to the display's 2560x1440
            Assert.Equal(RacerOptimized, File.ReadAllText(_sandbox.RacerSettings));
            // Single() requires exactly one restore copy for the title after the first apply.
            string restoreCopy = Directory.GetFiles(Path.Combine(_sandbox.StorageDir, "Restore", Racer.ToString())).Single();
            Assert.Equal(original, File.ReadAllText(restoreCopy));

            AssertCode(ReturnCode.OK, manager.ListOptimizedGames(out List<GameInfo> optimized));
            // AppliedProfile is nullable, hence the int? cast, so the tuple compares title and
            // profile in one assertion.
            Assert.Equal((Racer, (int?)1), (optimized.Single().TitleId, optimized.Single().AppliedProfile));
            string cacheFile = Path.Combine(_sandbox.StorageDir, "optimized.xml");
            AssertCode(ReturnCode.OK, manager.ListOptimizedGames(cacheFile));
            Assert.Contains("<AppliedProfile>1</AppliedProfile>", File.ReadAllText(cacheFile));

            // Applying again to a file that already matches the profile gives SETTINGS_IDENTICAL.
            AssertCode(ReturnCode.SETTINGS_IDENTICAL, manager.ApplySettings(Racer));
        }

        [Fact]
        public void ApplySettings_refuses_a_game_that_is_not_installed_or_a_file_without_a_required_setting()
        {
            var manager = _sandbox.Manager();
            // Puzzle is not installed.
            AssertCode(ReturnCode.GAME_NOT_DETECTED, manager.ApplySettings(Puzzle));

            string withoutShadows = "[Graphics]\nQuality=Low\n[Display]\nResolutionWidth=1280\nResolutionHeight=720\n";
            File.WriteAllText(_sandbox.RacerSettings, withoutShadows);
            // The file lacks the Shadows line, so both ApplySettings and IsProfileApplicable
            // refuse it and leave the file exactly as written.
            AssertCode(ReturnCode.SETTINGS_NOT_APPLICABLE, manager.ApplySettings(Racer));
            AssertCode(ReturnCode.SETTINGS_NOT_APPLICABLE, manager.IsProfileApplicable(Racer.ToString(), "1"));
            Assert.Equal(withoutShadows, File.ReadAllText(_sandbox.RacerSettings));
        }

        [Fact]
        public void IsProfileActive_follows_the_user_file()
        {
            var manager = _sandbox.Manager();
            manager.DetectGame(Racer);
            // Applicable but not yet applied, so the profile is not active.
            AssertCode(ReturnCode.OK, manager.IsProfileApplicable(Racer));
            AssertCode(ReturnCode.SETTINGS_NOT_OPTIMIZED, manager.IsProfileActive(Racer));

            manager.ApplySettings(Racer);
            AssertCode(ReturnCode.OK, manager.IsProfileActive(Racer.ToString(), "1"));

            // Changing a single value to Shadows=Ultra is enough to make the profile count as
            // inactive again.
            File.WriteAllText(_sandbox.RacerSettings, RacerOptimized.Replace("Shadows=Medium", "Shadows=Ultra"));
            AssertCode(ReturnCode.SETTINGS_NOT_OPTIMIZED, manager.IsProfileActive(Racer));
        }

        [Fact]
        public void RestoreSettings_brings_the_user_file_back_and_clears_the_optimized_state()
        {
            var manager = _sandbox.Manager();
            string original = File.ReadAllText(_sandbox.RacerSettings);
            manager.ApplySettings(Racer);

            // RestoreSettings takes the id as text; the file returns to its original text and the
            // game leaves the optimized list.
            AssertCode(ReturnCode.OK, manager.RestoreSettings(Racer.ToString()));
            Assert.Equal(original, File.ReadAllText(_sandbox.RacerSettings));
            manager.ListOptimizedGames(out List<GameInfo> optimized);
            Assert.Empty(optimized);

            // The first restore used up the copy, so a second one has nothing to restore.
            AssertCode(ReturnCode.NO_SETTINGS_TO_RESTORE, manager.RestoreSettings(Racer));
        }

        [Fact]
        public void A_replacing_wrapper_replaces_the_whole_file_and_restores_it()
        {
            var manager = _sandbox.Manager();
            string original = File.ReadAllText(_sandbox.ShooterConfig);
            AssertCode(ReturnCode.OK, manager.ApplySettings(Shooter));
            // The whole file becomes the profile's four lines, and RestoreSettings brings back the
            // earlier text exactly.
            Assert.Equal("[Video]\ntexture_quality=ultra\nvsync=0\nfov=100\n", File.ReadAllText(_sandbox.ShooterConfig));

            AssertCode(ReturnCode.OK, manager.RestoreSettings(Shooter));
            Assert.Equal(original, File.ReadAllText(_sandbox.ShooterConfig));
        }

        [Fact]
        public void ListOptimizableGames_lists_the_detected_games_with_profiles()
        {
            var manager = _sandbox.Manager();
            manager.DetectGames(out List<GameInfo> _);
            AssertCode(ReturnCode.OK, manager.ListOptimizableGames(out List<GameInfo> optimizable));
            Assert.Equal(new[] { Racer, Shooter }, optimizable.Select(s => s.TitleId));
            Assert.All(optimizable, game => Assert.Equal(new[] { 1 }, game.AvailableProfiles));

            string cacheFile = Path.Combine(_sandbox.StorageDir, "optimizable.xml");
            AssertCode(ReturnCode.OK, manager.ListOptimizableGames(cacheFile));
            Assert.Contains("Sample Shooter", File.ReadAllText(cacheFile));
        }

        [Fact]
        public void The_wrapper_base_updates_the_game_version_checks_compatibility_and_clears_the_restore_cache()
        {
            var manager = _sandbox.Manager();
            manager.ListSupportedGames(out List<GameInfo> _);
            manager.RestoreSettings(Racer);
            var configuration = _sandbox.Configuration();
            // Loads Racer's wrapper from Wrappers/101.dll by type name. InvokeMethod then calls
            // wrapper methods by name and returns their codes.
            var wrapper = new LibLoader(Path.Combine(configuration.WrappersDirPath, "101.dll"), "TELVIRIX.Wrapper", configuration);

            // Stored from the catalogue but never detected: no version to set
            AssertCode(ReturnCode.DB_MISSING_AGSGAMEDETECTION_RECORD, LibLoader.InvokeMethod(wrapper, "UpdateGameVersion"));
            // A method name the wrapper lacks gives UNKNOWN_ERROR rather than throwing.
            AssertCode(ReturnCode.UNKNOWN_ERROR, LibLoader.InvokeMethod(wrapper, "NoSuchMethod"));

            // After ApplySettings the game has a detection record, so UpdateGameVersion can store
            // version 1.0.
            manager.ApplySettings(Racer);
            AssertCode(ReturnCode.OK, LibLoader.InvokeMethod(wrapper, "UpdateGameVersion"));
            using (var db = new TELVIRIXDatabase(configuration.CredentialManager))
            {
                db.Games.GetTelvirixGameDetectionStatus(out var status, Racer);
                Assert.Equal("1.0", status.GameVersion);
            }

            AssertCode(ReturnCode.OK, LibLoader.InvokeMethod(wrapper, "CheckIfWrapperCompatible"));
            // ClearRestoreCache empties Racer's Restore folder, so the restore that follows has no
            // copy to use.
            AssertCode(ReturnCode.OK, LibLoader.InvokeMethod(wrapper, "ClearRestoreCache"));
            Assert.Empty(Directory.GetFiles(Path.Combine(configuration.StorageDirPath, "Restore", Racer.ToString())));
            AssertCode(ReturnCode.NO_SETTINGS_TO_RESTORE, manager.RestoreSettings(Racer));
        }

        [Theory]
        [InlineData(StatusValidator.Action.Apply, ReturnCode.OK, ReturnCode.SETTINGS_IDENTICAL)]
        [InlineData(StatusValidator.Action.Restore, ReturnCode.NO_SETTINGS_TO_RESTORE, ReturnCode.OK)]
        [InlineData(StatusValidator.Action.Cleanup, ReturnCode.NO_SETTINGS_TO_CLEAN, ReturnCode.OK)]
        public void StatusValidator_checks_and_sets_the_lock_file(StatusValidator.Action action, ReturnCode withoutLock, ReturnCode withLock)
        {
            // The lock file sits in GamesDir and does not exist at the start.
            string lockFile = Path.Combine(_sandbox.GamesDir, "telvirix.lock");
            Assert.Equal(withoutLock, StatusValidator.ChceckStatus(action, lockFile));
            File.WriteAllText(lockFile, string.Empty);
            Assert.Equal(withLock, StatusValidator.ChceckStatus(action, lockFile));

            // After SetStatus the lock file exists only for Apply; Restore and Cleanup leave it
            // absent.
            StatusValidator.SetStatus(action, lockFile);
            Assert.Equal(action == StatusValidator.Action.Apply, File.Exists(lockFile));
        }

        public void Dispose() => _sandbox.Dispose();
    }
}
