/*
 * Holds the settings one run of the core uses. These are a storage root from which every working
 * directory and library path is derived, the API base address, the download mode, an optional
 * simulated platform id, the logging level and a credential manager rooted in storage. Each
 * constructor sets the storage root first, then builds the credential manager and pushes the level
 * and log file path into Logger. Derived paths are recomputed on every read and follow later
 * changes to StorageDirPath. The credential manager and log path keep the root given at
 * construction.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using TELVIRIX.CommonLib;
using static TELVIRIX.CommonLib.Logger;
using TELVIRIX.Core.Protection;

namespace TELVIRIX.Core.Common
{
    public class TelvirixConfiguration
    {
        public enum DownloadOption
        {
            Normal,
            ForceDownload,
            ForceOffline
        }

        private Uri _apiBaseAddress;
        private DownloadOption _downloadMode;
        /// <summary>
        /// Machine-wide application data folder, used when no storage root is passed in.
        /// </summary>
        private readonly string _defaultDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Intel",
            "TELVIRIX");

        public string StorageDirPath { get; set; }
        /// <summary>
        /// Recomputed from StorageDirPath on each read. If StorageDirPath is null, Path.Combine
        /// throws for this and every other derived path.
        /// </summary>
        public string DetectorDirPath => Path.Combine(StorageDirPath, "Detector");
        public string DetectorPath => Path.Combine(DetectorDirPath, "Detector.dll");
        public string IGTLibsDirPath => Path.Combine(StorageDirPath, "IGTLibs");
        public string IGTManagerDirPath => Path.Combine(StorageDirPath, "IGTManager");
        public string IGTManagerPath => Path.Combine(IGTManagerDirPath, "IGTManager.dll");
        public string WrappersDirPath => Path.Combine(StorageDirPath, "Wrappers");
        public string ProfilesDirPath => Path.Combine(StorageDirPath, "Profiles");
        public string TempDirPath => Path.Combine(StorageDirPath, "Temp");
        public string CacheDirPath => Path.Combine(StorageDirPath, "Cache");
        public string LibsDirPath => Path.Combine(StorageDirPath, "Libs");
        public string CorePath => Path.Combine(LibsDirPath, "TELVIRIX.Core.dll");
        public bool IsPlatformIdSimulated { get; }
        public string PlatformId { get; set; }
        public LoggerLevelOptions LoggerLevel { get; set; }
        public CredentialManager CredentialManager { get; }
        public TELVIRIXEnvironment TargetEnvironment { get; }

        public Uri APIBaseAddress
        {
            get
            {
                // An explicitly set address overrides the environment mapping. The second and
                // third constructors assign their apiBaseAddress argument, so a non-null value
                // there is used as is.
                if (_apiBaseAddress != null) return _apiBaseAddress;

                // A new Uri is built on each read. Only Prod and Beta are mapped, and any other
                // value throws. The second and third constructors never assign TargetEnvironment,
                // so in those cases it keeps the enum's default value.
                switch (TargetEnvironment)
                {
                    case TELVIRIXEnvironment.Prod: return new Uri("https://gameplayapi.example/api/");
                    case TELVIRIXEnvironment.Beta: return new Uri("https://tst-gameplayapi.example/api/");
                    default: throw new ArgumentOutOfRangeException();
                }
            }
            set => _apiBaseAddress = value;
        }

        private const string LogFileName = "TELVIRIX.log";

        public DownloadOption DownloadMode
        {
            get
            {
                // Only Normal is overridden. With no network each read reports ForceOffline
                // without changing the stored mode, so Normal returns once the network does.
                // ForceDownload is returned even when offline.
                if (_downloadMode == DownloadOption.Normal && !NetworkInterface.GetIsNetworkAvailable())
                {
                    Logger.Warning("Unable to connect to the network. Forcing offline mode");
                    return DownloadOption.ForceOffline;
                }

                return _downloadMode;
            }
            set => _downloadMode = value;
        }

        public TelvirixConfiguration(TELVIRIXEnvironment targetEnvironment)
        {
            StorageDirPath = _defaultDirectory;
            LoggerLevel = LoggerLevelOptions.Disabled;
            DownloadMode = DownloadOption.Normal;
            PlatformId = null;
            TargetEnvironment = targetEnvironment;
            // Must follow the StorageDirPath assignment, since the credential manager is rooted
            // there. The same order holds in the other constructors.
            CredentialManager = new CredentialManager(this.StorageDirPath);
            SetLogger();
        }

        public TelvirixConfiguration(LoggerLevelOptions loggerLevel = LoggerLevelOptions.Disabled,
            Uri apiBaseAddress = null,
            DownloadOption downloadOption = DownloadOption.Normal,
            string simulatedPlatformId = null)
        {
            StorageDirPath = _defaultDirectory;
            LoggerLevel = loggerLevel;
            DownloadMode = downloadOption;

            // PlatformId and IsPlatformIdSimulated are set only here. Without a simulated id,
            // PlatformId stays null and the flag stays false.
            if (simulatedPlatformId != null)
            {
                PlatformId = simulatedPlatformId;
                IsPlatformIdSimulated = true;
            }

            APIBaseAddress = apiBaseAddress;
            CredentialManager = new CredentialManager(StorageDirPath);
            SetLogger();
        }

        public TelvirixConfiguration(string storageDirPath,
            LoggerLevelOptions loggerLevel = LoggerLevelOptions.Disabled,
            Uri apiBaseAddress = null,
            DownloadOption downloadOption = DownloadOption.Normal,
            string simulatedPlatformId = null)
        {
            StorageDirPath = storageDirPath;
            LoggerLevel = loggerLevel;
            DownloadMode = downloadOption;

            if (simulatedPlatformId != null)
            {
                PlatformId = simulatedPlatformId;
                IsPlatformIdSimulated = true;
            }

            APIBaseAddress = apiBaseAddress;
            CredentialManager = new CredentialManager(storageDirPath);
            SetLogger();
        }

        private void SetLogger()
        {
            // Logger is set through its type name, so the most recently constructed configuration
            // decides the level and log file for the whole process. Later changes to LoggerLevel
            // or StorageDirPath are not pushed to it.
            Logger.LoggerLevel = LoggerLevel;
            Logger.LogFilePath = Path.Combine(StorageDirPath, LogFileName);
        }
    }
}
