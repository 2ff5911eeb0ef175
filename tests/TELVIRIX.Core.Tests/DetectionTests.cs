/*
 * Checks game detection and launching through the Sandbox manager. DetectGames and DetectGame find
 * the sample executables under GamesDir. ConfirmGameDetection and ListDetectedGames drop a game
 * whose executable was deleted. StartGame and RunExternalExecutable launch programs, which is
 * observed through a started.txt file next to the executable, so the assertions expect the sample
 * program to write its arguments there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.CommonLib.Models;
using Xunit;
using static TELVIRIX.Core.Common.TelvirixConfiguration;
using static TELVIRIX.Core.Tests.Sandbox;

namespace TELVIRIX.Core.Tests
{
    public class DetectionTests : IDisposable
    {
        private readonly Sandbox _sandbox = new Sandbox();

        /// <summary>
        /// For example, SampleRacer gives GamesDir/SampleRacer/SampleRacer.exe.
        /// </summary>
        private string Executable(string game) => Path.Combine(_sandbox.GamesDir, game, game + ".exe");

        /// <summary>
        /// Waits for a launched program to leave started.txt beside its executable and returns the
        /// file's text.
        /// </summary>
        private static string StartedWith(string executable)
        {
            string started = Path.Combine(Path.GetDirectoryName(executable), "started.txt");
            // Polls at most 50 times at 100 ms, about five seconds. If the file never appears,
            // ReadAllText below throws FileNotFoundException and the test fails.
            for (int i = 0; i < 50 && !File.Exists(started); i++)
            {
                Thread.Sleep(100);
            }

            // Trim drops trailing line breaks so the text compares equal to the argument string;
            // an empty file gives an empty string.
            return File.ReadAllText(started).Trim();
        }

        [Fact]
        public void DetectGames_lists_the_installed_games_then_uses_stored_data_offline()
        {
            AssertCode(ReturnCode.OK, _sandbox.Manager().DetectGames(out List<GameInfo> detected));
            // Puzzle has no executable, so only Racer and Shooter appear, in the same order as the
            // catalogue.
            Assert.Equal(new[] { Racer, Shooter }, detected.Select(s => s.TitleId));
            Assert.Equal(new[] { Executable("SampleRacer"), Executable("SampleShooter") }, detected.Select(s => s.ExecutableLocation));

            string cacheFile = Path.Combine(_sandbox.StorageDir, "detected.xml");
            // ForceOffline reuses what the online call stored and says so with
            // DETECTION_USED_OFFLINE_DATA; the XML still carries Shooter's executable path.
            AssertCode(ReturnCode.DETECTION_USED_OFFLINE_DATA, _sandbox.Manager(DownloadOption.ForceOffline).DetectGames(cacheFile));
            Assert.Contains($"<ExecutableLocation>{Executable("SampleShooter")}</ExecutableLocation>", File.ReadAllText(cacheFile));
        }

        [Fact]
        public void DetectGame_answers_detected_not_detected_or_an_error_for_an_unknown_id()
        {
            var manager = _sandbox.Manager();
            // DetectGame comes in three forms: an int id, an id with an out GameInfo, and a cache
            // file with the id as text.
            AssertCode(ReturnCode.OK, manager.DetectGame(Racer));
            AssertCode(ReturnCode.OK, manager.DetectGame(out GameInfo shooter, Shooter));
            Assert.True(shooter.Detected);
            Assert.Equal(Executable("SampleShooter"), shooter.ExecutableLocation);

            string cacheFile = Path.Combine(_sandbox.StorageDir, "game.xml");
            AssertCode(ReturnCode.OK, manager.DetectGame(cacheFile, Racer.ToString()));
            Assert.Contains("<Detected>true</Detected>", File.ReadAllText(cacheFile));

            // Puzzle is in the catalogue but not installed, so it gives GAME_NOT_DETECTED. 999 is
            // not in the catalogue at all and gives an error code.
            AssertCode(ReturnCode.GAME_NOT_DETECTED, manager.DetectGame(Puzzle.ToString()));
            Assert.True(manager.DetectGame(999).IsError());
        }

        [Fact]
        public void ConfirmGameDetection_and_ListDetectedGames_follow_the_executable()
        {
            var manager = _sandbox.Manager();
            // Detects both games first so ConfirmGameDetection has a game to check.
            manager.DetectGames(out List<GameInfo> _);
            AssertCode(ReturnCode.OK, manager.ConfirmGameDetection(Racer));

            AssertCode(ReturnCode.OK, manager.ListDetectedGames(out List<GameInfo> detected));
            // Every detected game is optimizable and offers profile 1.
            Assert.All(detected, game => Assert.True(game.Optimizable));
            Assert.All(detected, game => Assert.Equal(new[] { 1 }, game.AvailableProfiles));

            // Deleting the executable makes confirmation fail and removes Racer from the detected
            // list, while Shooter stays.
            File.Delete(Executable("SampleRacer"));
            AssertCode(ReturnCode.GAME_NOT_DETECTED, manager.ConfirmGameDetection(Racer.ToString()));
            string cacheFile = Path.Combine(_sandbox.StorageDir, "detected.xml");
            AssertCode(ReturnCode.OK, manager.ListDetectedGames(cacheFile));
            Assert.DoesNotContain("Sample Racer", File.ReadAllText(cacheFile));
            Assert.Contains("Sample Shooter", File.ReadAllText(cacheFile));

            // Overwriting TELVIRIX.db with a block of empty bytes leaves a file that no longer
            // opens as the database.
            File.WriteAllBytes(Path.Combine(_sandbox.StorageDir, "TELVIRIX.db"), new byte[8192]);
            AssertCode(ReturnCode.DB_CONNECTION_ERROR, manager.ListDetectedGames(out detected));
        }

        [Fact]
        public void StartGame_starts_a_detected_game_with_its_arguments()
        {
            var manager = _sandbox.Manager();
            AssertCode(ReturnCode.OK, manager.StartGame(Racer.ToString()));
            // The test passes no arguments, yet Racer starts with -fullscreen -fps 60, so they
            // come from the manager's data for the game.
            Assert.Equal("-fullscreen -fps 60", StartedWith(Executable("SampleRacer")));

            // Puzzle is not installed, so it is not started.
            AssertCode(ReturnCode.GAME_NOT_DETECTED, manager.StartGame(Puzzle));
        }

        [Fact]
        public void RunExternalExecutable_starts_the_file_with_or_without_arguments()
        {
            var manager = _sandbox.Manager();
            // The optional second argument becomes the command line. Without it, the started
            // program records an empty line.
            AssertCode(ReturnCode.OK, manager.RunExternalExecutable(Executable("SampleRacer"), "-windowed"));
            Assert.Equal("-windowed", StartedWith(Executable("SampleRacer")));
            AssertCode(ReturnCode.OK, manager.RunExternalExecutable(Executable("SampleShooter")));
            Assert.Equal(string.Empty, StartedWith(Executable("SampleShooter")));

            // A path with no file behind it gives APP_EXE_NOT_FOUND.
            AssertCode(ReturnCode.APP_EXE_NOT_FOUND, manager.RunExternalExecutable(Path.Combine(_sandbox.GamesDir, "missing.exe")));
        }

        public void Dispose() => _sandbox.Dispose();
    }
}
