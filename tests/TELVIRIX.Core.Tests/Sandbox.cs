using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using GameplayApi;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.TELVIRIX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELVIRIX.Core.Tests
{
    /// <summary>
    /// A temporary storage folder, the sample games installed in a temporary folder, the WMI sample data and the
    /// API stand-in serving the sample data on a loopback port
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Default simulated id; HardwareTests expects the same value when it is detected from the
        /// sample WMI data.
        /// </summary>
        public const string PlatformId = "BFEBFBFF000906EA_1F06";
        /// <summary>
        /// Puzzle is never installed, so it stays undetected.
        /// </summary>
        public const int Racer = 101, Shooter = 102, Puzzle = 103;

        /// <summary>
        /// Searches upward from the test output folder for the folder holding TELVIRIX.slnx.
        /// </summary>
        public static readonly string RepositoryDir = FindRepository();
        public static readonly string SampleWmiPath = Path.Combine(RepositoryDir, "stubs", "System.Management", "sample-wmi.json");

        public string StorageDir { get; }
        public string GamesDir { get; }
        public Uri ApiAddress { get; }
        private GameplayApiServer _server;

        public Sandbox()
        {
            // A unique root per sandbox; Dispose deletes it as the parent of StorageDir.
            string root = Path.Combine(Path.GetTempPath(), "telvirix-" + Guid.NewGuid().ToString("N"));
            StorageDir = Path.Combine(root, "storage");
            GamesDir = Path.Combine(root, "games");
            // Both variables are process-wide, which is why the assembly turns off parallel test
            // runs.
            Environment.SetEnvironmentVariable("TELVIRIX_GAMES", GamesDir);
            // Points WMI back at the sample data, undoing any file an earlier test set.
            Environment.SetEnvironmentVariable(ManagementObjectSearcher.DataFileVariable, SampleWmiPath);
            Install("SampleRacer", "settings.ini", "[Graphics]\nQuality=Low\nShadows=Low\nMotionBlur=On\n[Display]\nResolutionWidth=1280\nResolutionHeight=720\n");
            Install("SampleShooter", "config.cfg", "[Video]\ntexture_quality=low\nvsync=1\nfov=90\n");

            // Port 0 lets the system pick a free loopback port; the listener is stopped so the
            // server can bind it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            ApiAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/api/");
            port.Stop();
            StartApi();
        }

        public string RacerSettings => Path.Combine(GamesDir, "SampleRacer", "settings.ini");
        public string ShooterConfig => Path.Combine(GamesDir, "SampleShooter", "config.cfg");

        public void StartApi()
        {
            // The server binds scheme, host and port only; clients use ApiAddress with its /api/
            // path.
            _server = new GameplayApiServer(ApiAddress.GetLeftPart(UriPartial.Authority), Path.Combine(RepositoryDir, "stubs", "GameplayApi", "data"));
            _server.Start();
        }

        /// <summary>
        /// StartApi binds the same address again after this.
        /// </summary>
        public void StopApi() => _server.Dispose();

        /// <summary>
        /// Uses the simulated platform id unless a caller passes null to get detection.
        /// </summary>
        public TelvirixConfiguration Configuration(TelvirixConfiguration.DownloadOption mode = TelvirixConfiguration.DownloadOption.Normal, string simulatedPlatformId = PlatformId) =>
            new TelvirixConfiguration(StorageDir, Logger.LoggerLevelOptions.Verbose, ApiAddress, mode, simulatedPlatformId);

        public TELVIRIXManager Manager(TelvirixConfiguration.DownloadOption mode = TelvirixConfiguration.DownloadOption.Normal) =>
            new TELVIRIXManager(Configuration(mode));

        /// <summary>
        /// Writes the arguments it was started with to started.txt beside itself
        /// </summary>
        private void Install(string game, string settingsFile, string settings)
        {
            string dir = Directory.CreateDirectory(Path.Combine(GamesDir, game)).FullName;
            string executable = Path.Combine(dir, game + ".exe");
            File.WriteAllText(executable, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/started.txt\"\n");
            // On Unix the script runs only with the execute bit set.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.WriteAllText(Path.Combine(dir, settingsFile), settings);
        }

        /// <summary>
        /// Return codes come back as IntPtr and go through int to become the enum.
        /// </summary>
        public static void AssertCode(ReturnCode expected, IntPtr actual) => Assert.Equal(expected, (ReturnCode)(int)actual);

        private static string FindRepository()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!dir.GetFiles("TELVIRIX.slnx").Any())
            {
                dir = dir.Parent;
            }

            return dir.FullName;
        }

        public void Dispose()
        {
            _server.Dispose();
            // The log path is static, so it is cleared before the folder it points into is
            // deleted.
            Logger.LogFilePath = null;
            try
            {
                // A folder that can't be deleted is left behind rather than failing the test.
                Directory.Delete(Path.GetDirectoryName(StorageDir), true);
            }
            catch (IOException)
            {
            }
        }
    }
}
