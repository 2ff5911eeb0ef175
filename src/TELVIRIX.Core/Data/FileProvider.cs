using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.Data.Database;
using TELVIRIX.Core.Data.Database.Models;
using TELVIRIX.Core.IO;
using System;
using System.IO;

namespace TELVIRIX.Core.Data
{
    /// <summary>
    /// Class responsible for providing files from API or DB
    /// </summary>
    internal class FileProvider : ApiDataProvider
    {
        /// <summary>
        /// Each value picks a local path, a zip name, a download call and a version call. A new
        /// value needs a case in every switch in this class, or it reaches a default branch that
        /// throws.
        /// </summary>
        private enum FileType
        {
            Detector,
            Wrapper,
            Profile,
            IGTManager,
            IGTLibrary
        }

        /// <inheritdoc />
        internal FileProvider(TelvirixConfiguration telvirixConfiguration) : base(telvirixConfiguration)
        { }

        /// <summary>
        /// Downloads or updates TELVIRIX detector
        /// </summary>
        internal IntPtr DownloadOrUpdateDetector()
        {
            return DownloadOrUpdate(FileType.Detector);
        }

        /// <summary>
        /// Downloads or updates wrapper
        /// </summary>
        /// <param name="titleId">Game titleId, can be found in API</param>
        /// <returns>ReturnCode of the operation</returns>
        internal IntPtr DownloadOrUpdateWrapper(int titleId)
        {
            return DownloadOrUpdate(FileType.Wrapper, titleId);
        }

        /// <summary>
        /// Downloads or updates game profile
        /// </summary>
        /// <param name="titleId">TitleId of the game profile to update/download</param>
        /// <param name="profileId">ProfileId of the game profile to download</param>
        internal IntPtr DownloadOrUpdateProfile(int titleId, int profileId = 1)
        {
            // profileId defaults to 1, so the Profile branches can always use titleId.Value and
            // profileId.Value.
            return DownloadOrUpdate(FileType.Profile, titleId, profileId);
        }

        /// <summary>
        /// Downloads or updates IGT manager
        /// </summary>
        internal IntPtr DownloadOrUpdateIGTManager()
        {
            return DownloadOrUpdate(FileType.IGTManager);
        }

        /// <summary>
        /// Downloads or updates IGT library
        /// </summary>
        /// <param name="titleId">Game titleId, can be found in API</param>
        /// <returns>ReturnCode of the operation</returns>
        internal IntPtr DownloadOrUpdateIGTLibrary(int titleId)
        {
            return DownloadOrUpdate(FileType.IGTLibrary, titleId);
        }

        /// <summary>
        /// Downloads or updates file
        /// </summary>
        /// <param name="fileType">Type of file to download/update</param>
        /// <param name="titleId">TitleId of the game file to update/download, can be found in API</param>
        /// <param name="profileId">ProfileId of the game profile to download</param>
        private IntPtr DownloadOrUpdate(FileType fileType, int? titleId = null, int? profileId = null)
        {
            // This path is both the existence check and the DB key for the stored version. It must
            // match the path built in Download, or versions are recorded against a file that is
            // never written.
            string filePath;
            switch (fileType)
            {
                case FileType.Detector:
                    filePath = TelvirixConfiguration.DetectorPath;
                    break;
                case FileType.Wrapper:
                    // The public callers always pass titleId for Wrapper and IGTLibrary. A null
                    // titleId would give the file name ".dll" here.
                    filePath = Path.Combine(TelvirixConfiguration.WrappersDirPath, $"{titleId}.dll");
                    break;
                case FileType.Profile:
                    // Profiles are nested by title and profile. For example, title 42 with profile
                    // 1 gives ProfilesDirPath/42/1/Settings.zip.
                    filePath = Path.Combine(TelvirixConfiguration.ProfilesDirPath, titleId.ToString(), profileId.ToString(), "Settings.zip");
                    break;
                case FileType.IGTManager:
                    filePath = TelvirixConfiguration.IGTManagerPath;
                    break;
                case FileType.IGTLibrary:
                    filePath = Path.Combine(TelvirixConfiguration.IGTLibsDirPath, $"igt{titleId}.dll");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fileType), fileType, null);
            }

            IntPtr returnCode;
            int currentVersion;

            switch (TelvirixConfiguration.DownloadMode)
            {
                case TelvirixConfiguration.DownloadOption.Normal:
                    // If the local file exists, a failed version query still lets the caller go on
                    // with the local copy. If the file is missing, the same failure is returned as
                    // an error.
                    if (CheckLocalFile(filePath).IsOk())
                    {
                        returnCode = GetCurrentFileVersion(out currentVersion, fileType, titleId, profileId);

                        // Server error - offline mode
                        if (returnCode.IsError())
                            return (IntPtr)ReturnCode.USING_OFFLINE_DATA;
                        
                        // Local file up to date
                        GetLocalFileVersion(out var localVersion, filePath);
                        if (localVersion >= currentVersion)
                            return (IntPtr)ReturnCode.OK;
                    }
                    else
                    {
                        returnCode = GetCurrentFileVersion(out currentVersion, fileType, titleId, profileId);

                        // Server error - no local file found
                        if (returnCode.IsError())
                            return returnCode;
                    }

                    returnCode = Download(fileType, titleId, profileId);

                    // If a copy still exists on disk after a failed download or extract, the
                    // caller is told to use offline data instead of getting the error. ExtractFile
                    // deletes the destination before extracting, so an extract failure can leave
                    // no file behind.
                    if (returnCode.IsError())
                        return File.Exists(filePath) ? (IntPtr)ReturnCode.USING_OFFLINE_DATA : returnCode;

                    // A profile needs both its version record and its row in the
                    // available-profiles table. The version is stored first, and the table is not
                    // updated if that fails.
                    if (fileType == FileType.Profile)
                    {
                        returnCode = AddOrUpdateFileVersion(currentVersion, filePath, titleId, profileId);

                        if (returnCode.IsError())
                            return returnCode;

                        return UpdateProfileDbEntry(titleId.Value, profileId.Value, filePath);
                    }

                    // The version stored is the one read from the server before the download, not
                    // one read from the downloaded file.
                    return AddOrUpdateFileVersion(currentVersion, filePath, titleId, profileId);

                // In this mode no version is queried or stored. Only the profile table is updated,
                // so the DB version is left as it was before.
                case TelvirixConfiguration.DownloadOption.ForceDownload:
                    returnCode = Download(fileType, titleId, profileId);

                    if (returnCode.IsError())
                        return returnCode;

                    if (fileType == FileType.Profile)
                    {
                        return UpdateProfileDbEntry(titleId.Value, profileId.Value, filePath);
                    }
                    return returnCode;

                // In this mode the network is never used. Only the presence of the local file
                // decides the result.
                case TelvirixConfiguration.DownloadOption.ForceOffline:
                    returnCode = CheckLocalFile(filePath);

                    // A missing file becomes a code specific to its type, so callers can tell
                    // which component is absent. Any other result from CheckLocalFile is returned
                    // unchanged.
                    if (returnCode.Is(ReturnCode.FILE_NOT_FOUND))
                    {
                        switch (fileType)
                        {
                            case FileType.Detector:
                                return (IntPtr)ReturnCode.DETECTOR_DLL_NOT_FOUND;
                            case FileType.Wrapper:
                                return (IntPtr)ReturnCode.WRAPPER_DLL_NOT_FOUND;
                            case FileType.Profile:
                                return (IntPtr)ReturnCode.SETTINGS_ZIP_NOT_FOUND;
                            case FileType.IGTManager:
                                return (IntPtr)ReturnCode.IGT_MANAGER_DLL_NOT_FOUND;
                            case FileType.IGTLibrary:
                                return (IntPtr)ReturnCode.IGT_LIBRARY_NOT_FOUND;
                            default:
                                throw new ArgumentOutOfRangeException(nameof(fileType), fileType, null);
                        }
                    }

                    return returnCode;

                default:
                    // An unrecognised download mode returns an error code instead of throwing.
                    return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// Downloads file, then calls <see cref="ExtractFile"/> to extract it.
        /// </summary>
        /// <param name="fileType">Type of file to download/update</param>
        /// <param name="titleId">TitleId of the game file to update/download</param>
        /// <param name="profileId">ProfileId of the game profile to download</param>
        /// <returns><see cref="ReturnCode"/>.OK on success, other negative ReturnCode on error</returns>
        private IntPtr Download(FileType fileType, int? titleId = null, int? profileId = null)
        {
            string zipName;
            string filePath;
            switch (fileType)
            {
                case FileType.Detector:
                    zipName = "Detector.zip";
                    filePath = TelvirixConfiguration.DetectorPath;
                    break;
                case FileType.Wrapper:
                    zipName = $"{titleId}.zip";
                    filePath = Path.Combine(TelvirixConfiguration.WrappersDirPath, $"{titleId}.dll");
                    break;
                case FileType.Profile:
                    zipName = "Settings.zip";
                    filePath = Path.Combine(TelvirixConfiguration.ProfilesDirPath, titleId.ToString(), profileId.ToString(), "Settings.zip");
                    break;
                case FileType.IGTManager:
                    zipName = "IGTManager.zip";
                    filePath = TelvirixConfiguration.IGTManagerPath;
                    break;
                case FileType.IGTLibrary:
                    zipName = $"igt{titleId}.zip";
                    filePath = Path.Combine(TelvirixConfiguration.IGTLibsDirPath, $"igt{titleId}.dll");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fileType), fileType, null);
            }

            // A fresh GUID directory per call keeps parallel or repeated downloads from sharing a
            // zip path. ExtractFile later removes this whole directory through the zip's parent
            // folder.
            var tempDirPath = Path.Combine(TelvirixConfiguration.TempDirPath, Guid.NewGuid().ToString());
            var tempZipPath = Path.Combine(tempDirPath, zipName);

            Logger.Info($"Downloading files to {tempZipPath}");

            IntPtr returnCode;
            switch (fileType)
            {
                case FileType.Detector:
                    returnCode = Retry.OnExpectedValue(()=>Api.DownloadDetectorZip(tempZipPath), (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                case FileType.Wrapper:
                    // titleId.Value and profileId.Value throw if these types are reached without
                    // ids. The public entry points always supply them.
                    returnCode = Retry.OnExpectedValue(() => Api.DownloadWrapperZip(titleId.Value, tempZipPath),
                        (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                case FileType.Profile:
                    returnCode = Retry.OnExpectedValue(() =>
                        Api.DownloadGameProfile(TelvirixConfiguration.PlatformId, titleId.Value,
                            profileId.Value, tempZipPath), (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                case FileType.IGTManager:
                    returnCode = Retry.OnExpectedValue(() => Api.DownloadIGTManagerZip(tempZipPath), (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                case FileType.IGTLibrary:
                    returnCode = Retry.OnExpectedValue(() => Api.DownloadIGTLibZip(titleId.Value, tempZipPath),
                        (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fileType), fileType, "Wrong file type provided");
            }

            // The download result is returned as is, and nothing is extracted.
            if (returnCode.IsError())
                return returnCode;

            Logger.Info("Files downloaded successfully. Extracting zip file");

            return ExtractFile(tempZipPath, filePath);
        }

        /// <summary>
        /// Adds or updates file version in DB
        /// </summary>
        /// <param name="currentVersion">Version to set</param>
        /// <param name="filePath">Path to the file with the version to add or update</param>
        /// <param name="titleId">TitleId of the game file to update/download</param>
        /// <param name="profileId">ProfileId of the game profile to download</param>
        /// <returns><see cref="ReturnCode.OK"/> on success, <see cref="ReturnCode.DB_OPERATION_EXCEPTION"/> on db error</returns>
        private IntPtr AddOrUpdateFileVersion(int currentVersion, string filePath, int? titleId = null,
            int? profileId = null)
        {
            using (var telvirixDb = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
                return telvirixDb.TELVIRIXFiles.AddOrUpdate(
                    new TelvirixFile(filePath, currentVersion, titleId, profileId));
        }

        /// <summary>
        /// Extracts zip file downloaded by calling <see cref="Download"/>
        /// </summary>
        /// <param name="zipPath">Path of the zip file to extract</param>
        /// <param name="destinationPath">Destination path for extraction</param>
        /// <returns><see cref="ReturnCode"/>.OK on success</returns>
        protected IntPtr ExtractFile(string zipPath, string destinationPath)
        {
            // The temp directory is found from the zip's own location, so the zip must sit
            // directly in the per-call GUID directory built by Download.
            var zipFilePath = new FileInfo(zipPath);
            var tempDir = zipFilePath.DirectoryName;
            var zipName = zipFilePath.Name;

            try
            {
                // The old file is removed before extraction. From this point a failed extraction
                // leaves no copy at destinationPath.
                if (File.Exists(destinationPath))
                    File.Delete(destinationPath);

                // Only the directory of destinationPath is used, and existing entries are
                // overwritten. The file names that appear come from the zip's contents.
                Zip.Extract(zipPath, new FileInfo(destinationPath).DirectoryName, true);
            }
            catch (IOException e)
            {
                Logger.Error($"I/O error while extracting {zipName}:");
                Logger.Error(e.Message);
                Storage.ClearDirectory(tempDir, true);
                return (IntPtr)ReturnCode.FILE_EXTRACT_IO_ERROR;
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Error($"Unauthorized access while extracting {zipName}:");
                Logger.Error(e.Message);
                Storage.ClearDirectory(tempDir, true);
                return (IntPtr)ReturnCode.FILE_EXTRACT_UNAUTHORIZED_ACCESS_ERROR;
            }
            catch (Exception e)
            {
                Logger.Error($"Unknown error while extracting {zipName}:");
                Logger.Error(e.Message);
                Storage.ClearDirectory(tempDir, true);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }

            Storage.ClearDirectory(tempDir, true);
            Logger.Info($"Detector extracted to {TelvirixConfiguration.DetectorPath}");

            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Checks local file existence
        /// </summary>
        /// <param name="filePath">Path of the file to check</param>
        /// <returns><see cref="ReturnCode"/>.OK - file found, <see cref="ReturnCode"/>.FILE_NOT_FOUND - file not found</returns>
        private IntPtr CheckLocalFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                Logger.Verbose($"{Path.GetFileName(filePath)} file found");
                return (IntPtr)ReturnCode.OK;
            }
            else
            {
                Logger.Warning($"{Path.GetFileName(filePath)} file not found");
                return (IntPtr)ReturnCode.FILE_NOT_FOUND;
            }
        }

        /// <summary>
        /// Gets current file version on API
        /// </summary>
        /// <param name="currentVersion">Returns out param of the returned version</param>
        /// <param name="fileType">Type of file to get version for on API</param>
        /// <param name="titleId">TitleId of the game file to get version for, can be found in API</param>
        /// <param name="profileId">ProfileId of the profile to get version for</param>
        private IntPtr GetCurrentFileVersion(out int currentVersion, FileType fileType, int? titleId = null,
            int? profileId = null)
        {
            // On any API error the out value stays at -1.
            currentVersion = -1;
            // An out parameter cannot be captured inside a lambda in C#, so the API calls write
            // into this local, which is copied out only on success.
            int version = currentVersion;
            IntPtr returnCode;
            switch (fileType)
            {
                case FileType.Detector:
                    returnCode = Retry.OnExpectedValue(() => Api.GetDetectorVersion(out version), (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                case FileType.Wrapper:
                    returnCode = Retry.OnExpectedValue(() => Api.GetWrapperVersion(out version, titleId.Value),
                        (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                case FileType.Profile:
                    returnCode = Retry.OnExpectedValue(() =>
                        Api.GetGameProfileVersion(out version, TelvirixConfiguration.PlatformId, titleId.Value,
                            profileId.Value), (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                case FileType.IGTManager:
                    returnCode = 
                        Retry.OnExpectedValue(() => Api.GetIGTManagerVersion(out version), (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                case FileType.IGTLibrary:
                    returnCode = Retry.OnExpectedValue(() => Api.GetIGTLibVersion(titleId.Value, out version),
                        (IntPtr)ReturnCode.API_CONNECTION_ERROR);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fileType), fileType, null);
            }
            if (returnCode.IsError())
                return returnCode;

            currentVersion = version;
            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Gets local file version from DB
        /// </summary>
        /// <param name="localVersion">Returned out param of the version</param>
        /// <param name="filePath">Path to the file to get the version for</param>
        /// <returns><see cref="ReturnCode.OK"/> on success, <see cref="ReturnCode.DB_ENTRY_NOT_FOUND"/> when no version found</returns>
        private IntPtr GetLocalFileVersion(out int localVersion, string filePath)
        {
            IntPtr returnCode;
            TelvirixFile telvirixFile;

            using (var telvirixDb = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                Logger.Verbose("Getting " + Path.GetFileName(filePath) + " version from DB");
                // The file path is the lookup key, and it matches the path stored by
                // AddOrUpdateFileVersion.
                returnCode = telvirixDb.TELVIRIXFiles.Get(out telvirixFile, filePath);
            }

            if (returnCode.IsError())
            {
                Logger.Warning("Unable to get " + Path.GetFileName(filePath) + " version from DB");
                // -1 marks "no known version" so that the caller's >= comparison triggers a
                // download.
                localVersion = -1;
                return (IntPtr)ReturnCode.DB_ENTRY_NOT_FOUND;
            }

            localVersion = telvirixFile.Version;
            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// Updates telvirix_games_available_profiles table in db
        /// </summary>
        /// <param name="titleId">TitleId of the game file to update/download, can be found in API</param>
        /// <param name="profileId">ProfileId of the game profile to download</param>
        /// <param name="profilePath">Path to the game profile</param>
        /// <returns><see cref="ReturnCode.OK"/> on success, <see cref="ReturnCode.UNKNOWN_ERROR"/> otherwise</returns>
        internal IntPtr UpdateProfileDbEntry(int titleId, int profileId, string profilePath)
        {
            using (var telvirixDb = new TELVIRIXDatabase(TelvirixConfiguration.CredentialManager))
            {
                // The profile's directory is stored, not the path of the zip. For example,
                // .../42/1/Settings.zip is recorded as .../42/1.
                var game = new TelvirixGameAvailableProfile
                {
                    LocationPath = Path.GetDirectoryName(profilePath),
                    ProfileId = profileId
                };

                return telvirixDb.Games.UpdateTelvirixGameAvailableProfile(game, titleId);
            }
        }
    }
}
