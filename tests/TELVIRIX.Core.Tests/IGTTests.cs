/*
 * Covers the manager's IGT calls: whether a detected game reports IGT as available, turning
 * generic and profile IGT on and off, and how UpdateIGTStatus reacts to a removed library. It also
 * covers UpdateAllAssets online and offline. In these tests Racer's IGTAvailable starts at 1, goes
 * to 2 while generic IGT is enabled and back to 1 after disabling, and is 0 for Shooter and for
 * old drivers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Models;
using Xunit;
using static TELVIRIX.Core.Common.TelvirixConfiguration;
using static TELVIRIX.Core.Tests.Sandbox;

namespace TELVIRIX.Core.Tests
{
    public class IGTTests : IDisposable
    {
        private readonly Sandbox _sandbox = new Sandbox();

        /// <summary>
        /// Uses a new manager on each call and maps title id to IGTAvailable; ToDictionary would
        /// throw on a repeated title id.
        /// </summary>
        private Dictionary<int, int> IGTAvailable()
        {
            _sandbox.Manager().ListDetectedGames(out List<GameInfo> detected);
            return detected.ToDictionary(s => s.TitleId, s => s.IGTAvailable);
        }

        [Fact]
        public void IGT_is_available_for_a_game_with_a_module_whose_driver_bounds_hold()
        {
            _sandbox.Manager().DetectGames(out List<GameInfo> _);
            Assert.Equal(new Dictionary<int, int> { [Racer] = 1, [Shooter] = 0 }, IGTAvailable());

            // Rewrites every driver version starting with 31.0. to 30.0., which is enough to make
            // Racer's availability 0.
            string oldDrivers = File.ReadAllText(SampleWmiPath).Replace("\"31.0.", "\"30.0.");
            string wmiPath = Path.Combine(_sandbox.StorageDir, "wmi.json");
            File.WriteAllText(wmiPath, oldDrivers);
            // This changes the WMI data file for the whole process.
            Environment.SetEnvironmentVariable(ManagementObjectSearcher.DataFileVariable, wmiPath);
            Assert.Equal(0, IGTAvailable()[Racer]);
        }

        [Fact]
        public void Generic_IGT_is_enabled_and_disabled_once()
        {
            var manager = _sandbox.Manager();
            manager.DetectGames(out List<GameInfo> _);
            // Accepts the id as text or as int. A second enable in a row gives ALREADY_ENABLED,
            // and a second disable gives NOT_ENABLED, instead of IGT_OK.
            AssertCode(ReturnCode.IGT_OK, manager.EnableGenericIGT(Racer.ToString()));
            Assert.Equal(2, IGTAvailable()[Racer]);
            AssertCode(ReturnCode.IGT_GENERIC_ALREADY_ENABLED, manager.EnableGenericIGT(Racer));

            AssertCode(ReturnCode.IGT_OK, manager.DisableGenericIGT(Racer.ToString()));
            Assert.Equal(1, IGTAvailable()[Racer]);
            AssertCode(ReturnCode.IGT_NOT_ENABLED, manager.DisableGenericIGT(Racer));
        }

        [Fact]
        public void Profile_IGT_downloads_the_library_and_is_enabled_for_the_listed_profile_only()
        {
            var manager = _sandbox.Manager();
            manager.DetectGames(out List<GameInfo> _);
            // Profile 5 has no library description. Disabling before any profile IGT is on gives
            // IGT_PROFILE_IS_NOT_DETECTED.
            AssertCode(ReturnCode.IGT_LIBRARY_DESCRIPTION_NOT_FOUND, manager.EnableProfileIGT(Racer, 5));
            AssertCode(ReturnCode.IGT_PROFILE_IS_NOT_DETECTED, manager.DisableProfileIGT(Racer));

            // Enabling profile 1 puts the library at IGTLibs/igt101.dll in the storage folder.
            AssertCode(ReturnCode.IGT_OK, manager.EnableProfileIGT(Racer, 1));
            Assert.True(File.Exists(Path.Combine(_sandbox.StorageDir, "IGTLibs", "igt101.dll")));
            AssertCode(ReturnCode.IGT_PROFILED_ALREADY_ENABLED, manager.EnableProfileIGT(Racer, 1));

            AssertCode(ReturnCode.IGT_OK, manager.DisableProfileIGT(Racer));
            AssertCode(ReturnCode.IGT_PROFILE_IS_NOT_DETECTED, manager.DisableProfileIGT(Racer));
        }

        [Fact]
        public void UpdateIGTStatus_turns_off_a_profile_IGT_whose_library_is_gone()
        {
            var manager = _sandbox.Manager();
            manager.DetectGames(out List<GameInfo> _);
            manager.EnableProfileIGT(Racer, 1);
            // With the library present, profile IGT stays on, as the repeated enable still reports
            // ALREADY_ENABLED.
            AssertCode(ReturnCode.IGT_OK, manager.UpdateIGTStatus(Racer));
            AssertCode(ReturnCode.IGT_PROFILED_ALREADY_ENABLED, manager.EnableProfileIGT(Racer, 1));

            File.Delete(Path.Combine(_sandbox.StorageDir, "IGTLibs", "igt101.dll"));
            // Once the library is deleted, UpdateIGTStatus still returns IGT_OK but turns profile
            // IGT off, so disabling finds nothing.
            AssertCode(ReturnCode.IGT_OK, manager.UpdateIGTStatus(Racer));
            AssertCode(ReturnCode.IGT_PROFILE_IS_NOT_DETECTED, manager.DisableProfileIGT(Racer));
        }

        [Fact]
        public void UpdateAllAssets_reapplies_a_changed_profile_online_and_answers_offline_data_offline()
        {
            var manager = _sandbox.Manager();
            manager.ApplySettings(Racer);
            string optimized = File.ReadAllText(_sandbox.RacerSettings);
            // Editing the applied file to Quality=Low makes it differ from the profile; the online
            // update rewrites it to the optimized text.
            File.WriteAllText(_sandbox.RacerSettings, optimized.Replace("Quality=High", "Quality=Low"));

            AssertCode(ReturnCode.OK, manager.UpdateAllAssets());
            Assert.Equal(optimized, File.ReadAllText(_sandbox.RacerSettings));

            // A detector that can't be put in place, with no stored one to fall back to, fails the update
            string detector = Path.Combine(_sandbox.StorageDir, "Detector", "Detector.dll");
            // Deleting Detector.dll and creating a folder of the same name removes the stored copy
            // and blocks writing a new file at that path.
            File.Delete(detector);
            Directory.CreateDirectory(detector);
            AssertCode(ReturnCode.ASSETS_UPDATE_FAILED, manager.UpdateAllAssets());

            // A ForceOffline manager answers USING_OFFLINE_DATA even after the failed online
            // update above.
            AssertCode(ReturnCode.USING_OFFLINE_DATA, _sandbox.Manager(DownloadOption.ForceOffline).UpdateAllAssets());
        }

        public void Dispose() => _sandbox.Dispose();
    }
}
