/*
 * Applies, checks and undoes game-settings profiles for one title. Each public entry point first
 * requires a successful handshake. It then runs a fixed chain of steps, each returning an IntPtr
 * code, and stops at the first error. Applying a profile opens the profile's Settings.zip and
 * extracts it to a per-title temp folder. It then backs up the user's config files, records
 * restore copies in the database, rewrites sections and parameters by regex, and saves the result.
 * Restoring writes the recorded copies back and clears their database records. The steps pass
 * paths, the open archive, file names and edited content to each other through instance
 * properties, so they only work in the order the entry points call them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Extensions;
using TELVIRIX.Core.TELVIRIX.Config;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.Data;
using TELVIRIX.Core.Data.Database;
using TELVIRIX.Core.Data.Database.Models;
using TELVIRIX.Core.IO;
using TELVIRIX.Core.Protection;
using TELVIRIX.Core.WIN32;
using Newtonsoft.Json;

namespace TELVIRIX.Core.TELVIRIX
{
    /// <summary>
    /// Derived classes supply the title id, the config file descriptions, the resolution regexes
    /// and the user settings directories through the abstract members. This base class runs the
    /// shared apply, restore and check flows over them.
    /// </summary>
    public abstract class TelvirixBaseConfig
    {
        /// <summary>
        /// The decrypted handshake token must carry ExpectedTokenValue before its underscore, and a
        /// successful handshake answers with ReturnTokenValue.
        /// </summary>
        protected internal const string ExpectedTokenValue = "AGSVALUE";
        protected internal const string ReturnTokenValue = "GCPVALUE";

        protected internal const string DefaultResWidth = "1920";
        protected internal const string DefaultResHeight = "1080";

        /// <summary>
        /// TitleId keys every database call and names the per-title Temp and Restore folders under
        /// the cache location; ToString returns it.
        /// </summary>
        protected abstract int TitleId { get; }

        /// <summary>
        /// Every directory in this list gets each GameSettingFiles entry backed up, compared and
        /// rewritten. A directory's index in the list names its backup subfolder, and RestoreFiles
        /// falls back to index 0. With an empty list, the per-directory loops do nothing.
        /// </summary>
        protected List<string> UserSettingsDirectories = new List<string>();

        /// <summary>
        /// The zip in a profile folder must contain exactly these file names, and each must also
        /// exist under every user settings directory at its OverridenRelativePath.
        /// </summary>
        protected abstract List<SettingsFile> GameSettingFiles { get; }

        /// <summary>
        /// The resolution code reads Groups[1], Groups[2] and Groups[3] of these matches as prefix,
        /// number and suffix. ReplaceResolution also demands exactly four groups: the whole match
        /// plus those three.
        /// </summary>
        protected abstract Regex ResolutionWidthRegex { get; }
        protected abstract Regex ResolutionHeightRegex { get; }
        /// <summary>
        /// ReplaceResolution applies scaling only when this pattern's text is non-empty.
        /// </summary>
        protected virtual Regex ResolutionScalingRegex { get; }

        /// <summary>
        /// Each flow calls this after GetExecutableLocations; its ReturnCode is cast to IntPtr and
        /// checked like every other step.
        /// </summary>
        internal abstract ReturnCode SetUserSettingsDirectory();

        protected TelvirixConfiguration TelvirixConfiguration { get; }
        /// <summary>
        /// Each database call opens a new TELVIRIXDatabase with these credentials and disposes it
        /// before returning.
        /// </summary>
        protected CredentialManager CredentialManager => TelvirixConfiguration.CredentialManager;
        /// <summary>
        /// Only Handshake sets this to true. Every public entry point checks it first and answers
        /// WRAPPER_HANDSHAKE_FAILED when it is false.
        /// </summary>
        public bool HandshakeSuccessful { get; set; }

        protected string LogFileName => "TELVIRIX.log";
        protected string ExecutableLocation { get; private set; }
        /// <summary>
        /// GetCacheLocation sets this from the configuration's StorageDirPath. It is the root for
        /// both Temp/&lt;TitleId&gt; and Restore/&lt;TitleId&gt;.
        /// </summary>
        protected string CacheLocation { get; set; }
        protected string ProfilePath { get; set; }

        /// <summary>
        /// VerifyZipContent opens this archive, and ExtractZipFile disposes it. Failure paths in
        /// VerifyZipContent, ExtractZipFile and SetupTempDirectory also dispose it, so it is not
        /// reused after extraction.
        /// </summary>
        protected ZipArchive ZipArchive { get; set; }

        /// <summary>
        /// ExtractZipFile sets this to Temp/&lt;TitleId&gt;/ProfileFiles; GetProfileTempFilePath
        /// builds paths on it.
        /// </summary>
        protected string ExtractedFilesTempPath { get; set; }
        /// <summary>
        /// CreateTemporaryBackup sets this to Temp/&lt;TitleId&gt;/Backup; RollbackSavingFiles
        /// reads from it.
        /// </summary>
        protected string BackupFilesTempPath { get; set; }

        /// <summary>
        /// Holds entry names only, without zip folders, so an entry "x/a.ini" is listed as "a.ini".
        /// </summary>
        protected List<string> ProfileFileNames { get; set; }

        /// <summary>
        /// Keyed by the full user file path. ModifyUserSettings fills it and SaveModifiedUserFiles
        /// writes it. Dictionary.Add throws if two directory and relative path combinations produce
        /// the same path.
        /// </summary>
        protected Dictionary<string, string> ModifiedUserFilesContent { get; set; }
        /// <summary>
        /// GetFilesToRestore loads this from the database; VerifyIfFilesToRestoreExists and
        /// RestoreFiles then walk it.
        /// </summary>
        private List<TelvirixGameRestoreFile> FilesToRestore { get; set; }

        /// <summary>
        /// Runs the handshake with the credential manager's token, so HandshakeSuccessful is
        /// settled before any entry point is called; the reply string is discarded. It then opens
        /// one database connection and throws if that connection reports an error, so an instance
        /// cannot be built without working credentials.
        /// </summary>
        protected TelvirixBaseConfig(TelvirixConfiguration telvirixConfiguration)
        {
            TelvirixConfiguration = telvirixConfiguration;
            Handshake(TelvirixConfiguration.CredentialManager.HandshakeToken);
            using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
            {
                if (dbConMan.ConnectionStatus.IsError())
                    throw new Exception("Can't connect to DB using provided credentials");
            }
        }

        public override string ToString()
        {
            return TitleId.ToString();
        }

        /// <summary>
        /// Decrypts the token and splits it on '_'; exactly two parts are required: a value and a
        /// local timestamp in "yyyy-MM-dd HH-mm-ss" form. The token is accepted when the value
        /// equals ExpectedTokenValue and the timestamp lies strictly between 90 seconds ago and
        /// now. For example, at 12-00-00 a stamp of 11-59-00 passes, while 11-58-00 fails as too
        /// old. On success the method returns an encrypted ReturnTokenValue plus the current time;
        /// on any failure it returns an encrypted random number.
        /// </summary>
        public string Handshake(string encryptedToken)
        {
            try
            {
                Logger.Info("Handshake started");
                Logger.Info("Received token");
                // A value or timestamp containing an underscore produces more than two parts and
                // lands in the rejection branch.
                var token = Encryption.Decrypt(encryptedToken).Split('_');
                if (token.Length != 2)
                {
                    int rand = new Random().Next();
                    // The failure answer carries a random number instead of ReturnTokenValue and
                    // leaves HandshakeSuccessful as it was.
                    return Exit(Encryption.Encrypt(rand.ToString()));
                }

                string sentToken = token[0];
                // A null provider means the current culture is used. A timestamp in any other form
                // throws FormatException, which the catch below turns into a random reply.
                DateTime encryptedTokenDate =
                    DateTime.ParseExact(token[1], "yyyy-MM-dd HH-mm-ss", null);

                if (sentToken == ExpectedTokenValue
                    && encryptedTokenDate < DateTime.Now
                    && encryptedTokenDate > DateTime.Now.AddSeconds(-90))
                {
                    HandshakeSuccessful = true;
                    Logger.Info("Handshake Successful");
                    return Encryption.Encrypt(
                        $"{ReturnTokenValue}_{DateTime.Now:yyyy-MM-dd HH-mm-ss}");
                }

                int rand2 = new Random().Next();
                return Exit(Encryption.Encrypt(rand2.ToString()));
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error occured!");
                Logger.Error("Exception: " + e.GetBaseException().Message);
                int rand = new Random().Next();
                // Decryption and parse failures end here. They give the same kind of random reply,
                // but without the Exit log line.
                return Encryption.Encrypt(rand.ToString());
            }
        }

        /// <summary>
        /// Steps run in this order because each one sets the state the next needs: paths, then the
        /// open archive, then the extracted files, then the backup. An error from a step before
        /// saving is returned directly, so the temp folder is left as it is. Only the saving and
        /// final paths go through Exit with clearTemp set.
        /// </summary>
        public virtual IntPtr ApplySettings(int profileId)
        {
            try
            {
                if (!HandshakeSuccessful)
                    return Exit(ReturnCode.WRAPPER_HANDSHAKE_FAILED);
                Logger.Info("ApplySettings started");


                var retVal = DbConnectionConfigured();
                if (retVal.IsError()) return retVal;

                retVal = GetExecutableLocations();
                if (retVal.IsError()) return retVal;

                retVal = (IntPtr)SetUserSettingsDirectory();
                if (retVal.IsError()) return retVal;

                retVal = GetCacheLocation();
                if (retVal.IsError()) return retVal;

                retVal = GetProfilePath(profileId);
                if (retVal.IsError()) return retVal;

                // ZipFileExists and VerifyZipContent must come before extraction, because
                // VerifyZipContent opens the ZipArchive that ExtractZipFile reads and disposes.
                retVal = ZipFileExists();
                if (retVal.IsError()) return retVal;

                retVal = VerifyZipContent();
                if (retVal.IsError()) return retVal;

                // The temp folder is emptied before extraction; ExtractToDirectory without
                // overwrite throws if a target file already exists.
                retVal = SetupTempDirectory();
                if (retVal.IsError()) return retVal;

                retVal = ExtractZipFile();
                if (retVal.IsError()) return retVal;

                retVal = VerifyZipExtraction();
                if (retVal.IsError()) return retVal;

                // The backup is taken before any user file is touched, so RollbackSavingFiles has
                // copies if saving fails.
                retVal = CreateTemporaryBackup();
                if (retVal.IsError()) return retVal;

                // CreateRestoreIfNeeded answers SETTINGS_IDENTICAL when the user files already
                // match the profile, and in that case has already marked the profile as applied.
                // That result and any error are returned as they are, before anything is modified.
                retVal = CreateRestoreIfNeeded(profileId);
                if (retVal.IsError() || retVal.Is(ReturnCode.SETTINGS_IDENTICAL))
                    return retVal;
                //if they are the same no point in doing anything for ApplySettings
                retVal = ModifyUserSettings();
                if (retVal.IsError()) return retVal;

                // A failed save copies every backed-up file back over the user files, and only
                // then clears the temp folder through Exit. The restore copies recorded in the
                // database are not touched.
                retVal = SaveModifiedUserFiles();
                if (retVal.IsError())
                {
                    RollbackSavingFiles();
                    return Exit(retVal, true);
                }

                // The applied status is written only after every modified file has been saved, and
                // its result becomes the method's result.
                retVal = SetTelvirixGameStatusApplied(profileId);

                return Exit(retVal, true);
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error occured!");
                Logger.Error("Exception: " + e.GetBaseException().Message);
                return Exit(ReturnCode.UNKNOWN_ERROR);
            }
        }

        /// <summary>
        /// Puts back the user files recorded by the last apply, then sets the game status to 0 and
        /// clears the Restore/&lt;TitleId&gt; folder. No profile or zip is involved in this flow.
        /// </summary>
        public virtual IntPtr RestoreSettings()
        {
            try
            {
                if (!HandshakeSuccessful)
                    return Exit(ReturnCode.WRAPPER_HANDSHAKE_FAILED);
                Logger.Info("RestoreSettings started");

                var retVal = DbConnectionConfigured();
                if (retVal.IsError()) return retVal;

                retVal = GetExecutableLocations();
                if (retVal.IsError()) return retVal;

                retVal = (IntPtr)SetUserSettingsDirectory();
                if (retVal.IsError()) return retVal;

                retVal = GetCacheLocation();
                if (retVal.IsError()) return retVal;

                retVal = GetFilesToRestore();
                if (retVal.IsError()) return retVal;

                // When the database holds no restore records, the status is still reset and the
                // restore folder cleared. The code is then returned without Exit.
                if (retVal.Is(ReturnCode.NO_SETTINGS_TO_RESTORE))
                {
                    SetTelvirixGameStatus(0);
                    Storage.ClearDirectory(GetRestoreDirectoryPath(CacheLocation), true);
                    return retVal;
                }

                // Every recorded copy must exist before any of them is written back.
                retVal = VerifyIfFilesToRestoreExists();
                if (retVal.IsError()) return retVal;

                retVal = RestoreFiles();
                if (retVal.IsError()) return retVal;

                retVal = SetTelvirixGameStatus(0);
                Storage.ClearDirectory(GetRestoreDirectoryPath(CacheLocation), true);
                return Exit(retVal, true);
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error occured!");
                Logger.Error("Exception: " + e.GetBaseException().Message);
                return Exit(ReturnCode.UNKNOWN_ERROR);
            }
        }

        /// <summary>
        /// With a null profileId, the active profile id is read from the database for this title.
        /// If that read yields null, profileId.Value throws and the catch returns UNKNOWN_ERROR.
        /// The profile is extracted as in ApplySettings but only compared, never written; Exit then
        /// clears the temp folder.
        /// </summary>
        public virtual IntPtr IsProfileActive(int? profileId)
        {
            try
            {
                if (!HandshakeSuccessful)
                    return Exit(ReturnCode.WRAPPER_HANDSHAKE_FAILED);
                Logger.Info("IsProfileActive started");

                var retVal = DbConnectionConfigured();
                if (retVal.IsError()) return retVal;

                retVal = GetExecutableLocations();
                if (retVal.IsError()) return retVal;

                retVal = (IntPtr)SetUserSettingsDirectory();
                if (retVal.IsError()) return retVal;

                retVal = GetCacheLocation();
                if (retVal.IsError()) return retVal;

                if (profileId is null)
                {
                    using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
                    {
                        retVal = dbConMan.Games.GetActiveProfileId(out int? fetchedProfileId, TitleId);
                        if (retVal.IsError()) return retVal;
                        profileId = fetchedProfileId;
                    }
                }

                retVal = GetProfilePath(profileId.Value);
                if (retVal.IsError()) return retVal;

                retVal = ZipFileExists();
                if (retVal.IsError()) return retVal;

                retVal = VerifyZipContent();
                if (retVal.IsError()) return retVal;

                retVal = SetupTempDirectory();
                if (retVal.IsError()) return retVal;

                retVal = ExtractZipFile();
                if (retVal.IsError()) return retVal;

                retVal = VerifyZipExtraction();
                if (retVal.IsError()) return retVal;

                retVal = VerifyIsProfileActive();
                return Exit(retVal, true);
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error occured!");
                Logger.Error("Exception: " + e.GetBaseException().Message);
                return Exit(ReturnCode.UNKNOWN_ERROR);
            }
        }

        /// <summary>
        /// Stores the fixed version text "1.0" for this title; no game files are read.
        /// </summary>
        public virtual IntPtr UpdateGameVersion()
        {
            try
            {
                if (!HandshakeSuccessful)
                    return Exit(ReturnCode.WRAPPER_HANDSHAKE_FAILED);
                Logger.Info("UpdateGameVersion started");

                var retVal = DbConnectionConfigured();
                if (retVal.IsError()) return retVal;

                const string version = "1.0";

                return SetGameVersion(version);
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error occured!");
                Logger.Error("Exception: " + e.GetBaseException().Message);
                return Exit(ReturnCode.UNKNOWN_ERROR);
            }
        }

        /// <summary>
        /// Reads the stored detection status for this title and discards its GameVersion. Any
        /// exception from that read or the lookup ends in the catch as UNKNOWN_ERROR; otherwise the
        /// result is OK.
        /// </summary>
        public virtual IntPtr CheckIfWrapperCompatible()
        {
            try
            {
                if (!HandshakeSuccessful)
                    return Exit(ReturnCode.WRAPPER_HANDSHAKE_FAILED);
                using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
                {
                    var retVal = dbConMan.Games.GetTelvirixGameDetectionStatus(out TelvirixGameDetectionStatus detectionStatus, TitleId);
                    if(retVal.IsError()) return retVal;
                    _ = detectionStatus.GameVersion;
                }

                return Exit(ReturnCode.OK);
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error occured!");
                Logger.Error("Exception: " + e.GetBaseException().Message);
                return Exit(ReturnCode.UNKNOWN_ERROR);
            }
        }

        /// <summary>
        /// Follows the same chain as IsProfileActive up to extraction. VerifyIsProfileApplicable
        /// then only checks that sections and required parameters can be found on both sides; it
        /// does not compare their values.
        /// </summary>
        public virtual IntPtr CheckIfProfileApplicable(int profileId)
        {
            try
            {
                if (!HandshakeSuccessful)
                    return Exit(ReturnCode.WRAPPER_HANDSHAKE_FAILED);
                Logger.Info("CheckIfProfileApplicable started");

                var retVal = DbConnectionConfigured();
                if (retVal.IsError()) return retVal;

                retVal = GetExecutableLocations();
                if (retVal.IsError()) return retVal;

                retVal = (IntPtr)SetUserSettingsDirectory();
                if (retVal.IsError()) return retVal;

                retVal = GetCacheLocation();
                if (retVal.IsError()) return retVal;


                retVal = GetProfilePath(profileId);
                if (retVal.IsError()) return retVal;

                retVal = ZipFileExists();
                if (retVal.IsError()) return retVal;

                retVal = VerifyZipContent();
                if (retVal.IsError()) return retVal;

                retVal = SetupTempDirectory();
                if (retVal.IsError()) return retVal;

                retVal = ExtractZipFile();
                if (retVal.IsError()) return retVal;

                retVal = VerifyZipExtraction();
                if (retVal.IsError()) return retVal;

                retVal = VerifyIsProfileApplicable();
                return Exit(retVal, true);
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error occured!");
                Logger.Error("Exception: " + e.GetBaseException().Message);
                return Exit(ReturnCode.UNKNOWN_ERROR);
            }
        }

        /// <summary>
        /// Does not need the profile, executable or user directories: it loads the restore records
        /// only to check for an error, then ClearRestore drops the database records and empties the
        /// restore folder.
        /// </summary>
        public virtual IntPtr ClearRestoreCache()
        {
            try
            {
                if (!HandshakeSuccessful)
                    return Exit(ReturnCode.WRAPPER_HANDSHAKE_FAILED);
                Logger.Info("ClearRestoreCache started");
                var retVal = GetCacheLocation();
                if (retVal.IsError()) return retVal;

                retVal = GetFilesToRestore();
                if (retVal.IsError()) return retVal;

                return ClearRestore();
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error occured!");
                Logger.Error("Exception: " + e.GetBaseException().Message);
                return Exit(ReturnCode.UNKNOWN_ERROR);
            }
        }

        /// <summary>
        /// Replaces every match. The static Replace runs on the pattern text with default options,
        /// so options given when the Regex was constructed are not applied, though inline options
        /// in the pattern are. Doubling "$" makes the replacement literal: "a$1" becomes "a$$1" and
        /// is inserted as "a$1".
        /// </summary>
        internal virtual string ReplaceSetting(string input, Regex parameterRegex, string replacement) =>
            Regex.Replace(input, parameterRegex.ToString(), replacement.Replace("$", "$$"));

        /// <summary>
        /// Rebuilds a section from its three groups: prefix, then the body with trailing whitespace
        /// trimmed, then the new value, then the suffix. For example, groups "[S]", "a=1\n\n" and
        /// "[T]" with the value "\nb=2\n" give "[S]a=1\nb=2\n[T]".
        /// </summary>
        internal virtual string AppendSetting(Match sectionMatch, string value) =>
            (sectionMatch.Groups[1].Value + sectionMatch.Groups[2].Value.TrimEnd() + value +
             sectionMatch.Groups[3].Value);

        /// <summary>
        /// Deletes every match of the parameter pattern. Like ReplaceSetting, it uses only the
        /// pattern text.
        /// </summary>
        internal virtual string RemoveSetting(string input, Regex parameterRegex) =>
            Regex.Replace(input, parameterRegex.ToString(), String.Empty);

        /// <summary>
        /// ModifyUserSettings calls this hook for each file after the section edits and before the
        /// resolution edit. An override may change the content and set the error flag; the base
        /// version does nothing.
        /// </summary>
        internal virtual void AdditionalModification(string fileName, ref string userFileContent,
            ref bool regexReplacementError) { }

        /// <summary>
        /// Success is IntPtr.Zero. Missing credentials and a failed connection each have their own
        /// return code.
        /// </summary>
        protected IntPtr DbConnectionConfigured()
        {
            if (CredentialManager is null)
            {
                Logger.Error("Connection parameters not specified");
                return (IntPtr)ReturnCode.DB_CONNECTION_PARAMETERS_NOT_SPECIFIED;
            }

            Logger.Info("Verifying DB connection");
            using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
            {
                if (dbConMan.ConnectionStatus.IsError())
                {
                    Logger.Error("Unable to connect to the database");
                    return (IntPtr)ReturnCode.DB_CONNECTION_ERROR;
                }

                Logger.Info("DB Connection: OK");
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// The path comes from the database for this title, and the file must exist there. On
        /// success the database call's own code is returned.
        /// </summary>
        protected IntPtr GetExecutableLocations()
        {
            using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
            {
                var retVal = dbConMan.Games.GetExecutableLocation(out string locationPath, TitleId);
                if (retVal.IsError()) return retVal;
                ExecutableLocation = locationPath;
                if (!new FileInfo(ExecutableLocation).Exists)
                {
                    Logger.Error($"File {ExecutableLocation} not exists");
                    return (IntPtr)ReturnCode.APP_EXE_NOT_FOUND;
                }

                return retVal;
            }
        }

        /// <summary>
        /// A null or empty StorageDirPath stops the flow here, before any path is built from it.
        /// </summary>
        protected IntPtr GetCacheLocation()
        {
            CacheLocation = TelvirixConfiguration.StorageDirPath;
            if (string.IsNullOrEmpty(CacheLocation))
                return (IntPtr)ReturnCode.MISSING_CACHE_LOCATION_PATH;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Looks up the profile by TitleId and profileId. Its LocationPath must be an existing
        /// directory; ZipFileExists looks for Settings.zip inside it.
        /// </summary>
        protected IntPtr GetProfilePath(int profileId)
        {
            using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
            {
                var retVal = dbConMan.Games.GetProfile(out var profile, TitleId, profileId);
                if (retVal.IsError()) return retVal;

                ProfilePath = profile.LocationPath;
                if (!Directory.Exists(ProfilePath))
                {
                    Logger.Error($"Profile path: {ProfilePath} not exists!");
                    return (IntPtr)ReturnCode.PROFILE_DIRECTORY_NOT_FOUND;
                }

                Logger.Info($"Profile Path - {ProfilePath}");
                return IntPtr.Zero;
            }
        }

        protected IntPtr ZipFileExists()
        {
            if (!File.Exists(GetSettingsZipFilePath(ProfilePath)))
            {
                Logger.Error($"Missing Zip File ({GetSettingsZipFilePath(ProfilePath)})");
                return (IntPtr)ReturnCode.SETTINGS_ZIP_NOT_FOUND;
            }

            Logger.Info($"Zip File - {GetSettingsZipFilePath(ProfilePath)}");
            return IntPtr.Zero;
        }

        /// <summary>
        /// Opens the zip and keeps it open for ExtractZipFile, disposing it here only when a check
        /// fails. A folder entry has an empty Name, which counts as one more file and makes the
        /// count check fail.
        /// </summary>
        protected IntPtr VerifyZipContent()
        {
            ZipArchive = ZipFile.OpenRead(GetSettingsZipFilePath(ProfilePath));
            ProfileFileNames = ZipArchive.Entries.Select(s => s.Name).ToList();
            Logger.Info($"Recommended Files Count: {ProfileFileNames.Count}");
            ProfileFileNames.ForEach(s => Logger.Info($"File - {s}"));
            if (!ZipFileContainsRequiredFiles(ProfileFileNames,
                GameSettingFiles.Select(s => s.FileName)))
            {
                ZipArchive.Dispose();
                return (IntPtr)ReturnCode.SETTINGS_ZIP_CONFIG_FILES_ERROR;
            }

            if (!AllFilesForReplacementExists(ProfileFileNames, GameSettingFiles))
            {
                ZipArchive.Dispose();
                return (IntPtr)ReturnCode.MISSING_USER_CONFIG_FILES;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Passes only when the zip has as many names as there are required files and every
        /// required name is among them. Required {a,b} with zip {a,b,c} fails on the count; zip
        /// {a,a} passes the count but fails because b is missing.
        /// </summary>
        protected bool ZipFileContainsRequiredFiles(
            List<string> recommendedFileNames, IEnumerable<string> requiredFiles)
        {
            bool retVal = true;
            // The names are materialized once, so the count and the loop do not enumerate the
            // source twice.
            var gameSettingsFileNames = requiredFiles as string[] ?? requiredFiles.ToArray();
            if (recommendedFileNames.Count != gameSettingsFileNames.Count())
            {
                retVal = false;
            }

            foreach (var fileName in gameSettingsFileNames)
            {
                if (!recommendedFileNames.Contains(fileName))
                {
                    Logger.Error($"Zip does not contain required file: {fileName}");
                    retVal = false;
                }
            }

            if (retVal) Logger.Info("Zip file contains required files");
            return retVal;
        }

        /// <summary>
        /// For each zip name, finds the matching SettingsFile and checks that it exists under every
        /// user settings directory. The name check has already passed by now, so every zip name has
        /// a matching SettingsFile. Each missing file is logged before the result is returned.
        /// </summary>
        protected bool AllFilesForReplacementExists(List<string> recommendedFileNames,
            List<SettingsFile> gameSettingsFiles)
        {
            bool retVal = true;
            foreach (var file in recommendedFileNames.Select(fileNameToCheck => gameSettingsFiles.FirstOrDefault(f => f.FileName.Equals(fileNameToCheck))))
                foreach(string userSettingPath in UserSettingsDirectories)
                {
                    var fileReplacementPath = Path.Combine(userSettingPath, file.OverridenRelativePath, file.FileName);
                    if (!File.Exists(fileReplacementPath))
                    {
                        Logger.Error($"Can't find file: {fileReplacementPath}");
                        retVal = false;
                    }
                }

            if (retVal) Logger.Info("All files for replacement exists");
            return retVal;
        }

        /// <summary>
        /// Extracts entries by their full names under Temp/&lt;TitleId&gt;/ProfileFiles. The
        /// archive is disposed whether extraction succeeds or fails.
        /// </summary>
        protected IntPtr ExtractZipFile()
        {
            Logger.Info("Extracting: settings.zip");
            try
            {
                ExtractedFilesTempPath = Path.Combine(GetTempDirectoryPath(CacheLocation), "ProfileFiles");
                ZipArchive.ExtractToDirectory(ExtractedFilesTempPath);
            }
            catch (Exception e)
            {
                Logger.Error("An error occured while extracting zip file");
                Logger.Error("Exception " + e.Message);
                ZipArchive.Dispose();
                return (IntPtr)ReturnCode.SETTINGS_ZIP_EXTRACTION_ERROR;
            }

            ZipArchive.Dispose();

            return IntPtr.Zero;
        }

        protected IntPtr VerifyZipExtraction()
        {
            // Each name is looked up directly under ProfileFiles, so an entry stored inside a zip
            // folder is missed here. That fails the check, and the temp folder is cleared.
            if (ProfileFileNames.All(fileName => new FileInfo(Path.Combine(GetTempDirectoryPath(CacheLocation),
                "ProfileFiles", fileName)).Exists))
            {
                Logger.Info("Zip files extracted properly");
                return IntPtr.Zero;
            }

            Logger.Error("Error while extracting zip file");
            Storage.ClearDirectory(GetTempDirectoryPath(CacheLocation), false);
            return (IntPtr)ReturnCode.SETTINGS_ZIP_EXTRACTION_ERROR;
        }

        /// <summary>
        /// Creates the per-title temp folder or empties an existing one. The archive is already
        /// open at this point in every flow, so a failure disposes it.
        /// </summary>
        protected IntPtr SetupTempDirectory()
        {
            try
            {
                var tempPath = GetTempDirectoryPath(CacheLocation);
                if (!Directory.Exists(tempPath))
                {
                    Storage.CreateDirIfNotExists(tempPath);
                    Logger.Info("Temp directory created");
                }
                else
                {
                    Storage.ClearDirectory(tempPath, false);
                    Logger.Info("Temp directory cleared");
                }
            }
            catch (Exception e)
            {
                Logger.Error("An error occured on temp directory setup");
                Logger.Error("Exception " + e.Message);
                ZipArchive?.Dispose();
                return (IntPtr)ReturnCode.TEMP_DIRECTORY_SETUP_ERROR;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Empties any earlier restore copies. Only the not-optimized branch of
        /// CreateRestoreIfNeeded calls this, immediately before new copies are made.
        /// </summary>
        protected IntPtr SetupRestoreDirectory()
        {
            try
            {
                var restorePath = GetRestoreDirectoryPath(CacheLocation);
                if (!Directory.Exists(restorePath))
                {
                    Storage.CreateDirIfNotExists(restorePath);
                    Logger.Info("Restore directory created");
                }
                else
                {
                    Storage.ClearDirectory(restorePath, false);
                    Logger.Info("Restore directory cleared");
                }
            }
            catch (Exception e)
            {
                Logger.Error("An error occured on restore directory setup");
                Logger.Error("Exception " + e.Message);
                return (IntPtr)ReturnCode.RESTORE_DIRECTORY_SETUP_ERROR;
            }

            return IntPtr.Zero;
        }

        protected IntPtr CreateTemporaryBackup()
        {
            Logger.Info("Creating temporary backup");

            try
            {
                BackupFilesTempPath = Path.Combine(GetTempDirectoryPath(CacheLocation), "Backup");
                Storage.CreateDirIfNotExists(BackupFilesTempPath);
                for(int directoryNumber = 0; directoryNumber < UserSettingsDirectories.Count; directoryNumber+=1)
                    foreach (var settingsFile in GameSettingFiles)
                    {
                        var fileName = settingsFile.FileName;
                        var targetLocation = Path.Combine(UserSettingsDirectories[directoryNumber], settingsFile.OverridenRelativePath);
                        var fileToCopy = Path.Combine(targetLocation, fileName);
                        // The backup path uses the directory's index rather than its path.
                        // RollbackSavingFiles rebuilds the same relative path to find the copy.
                        var backupFilePath = GetBackupTempFilePath(Path.Combine(directoryNumber.ToString(), fileName));
                        Logger.Verbose($"Copying {fileName} from {targetLocation}");
                        Directory.CreateDirectory(Path.GetDirectoryName(backupFilePath));
                        File.Copy(fileToCopy, backupFilePath);
                    }
            }
            catch (Exception e)
            {
                Logger.Error("An error occured creating temporary backup");
                Logger.Error("Exception " + e.Message);
                return (IntPtr)ReturnCode.TEMPORARY_BACKUP_CONFIGURATION_ERROR;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Compares the user files with the extracted profile and branches on the result. OK marks
        /// the profile applied and reports SETTINGS_IDENTICAL; SETTINGS_NOT_APPLICABLE is passed
        /// back. SETTINGS_NOT_OPTIMIZED snapshots each user file into the restore folder and
        /// replaces the title's restore records with them. Any other code returns zero, so applying
        /// continues without new restore copies.
        /// </summary>
        protected IntPtr CreateRestoreIfNeeded(int profileId)
        {
            var retVal = VerifyIsProfileActive();
            switch ((ReturnCode)retVal)
            {
                case ReturnCode.SETTINGS_NOT_APPLICABLE:
                    return retVal; //Not applicable
                case ReturnCode.OK:
                    SetTelvirixGameStatusApplied(profileId);
                    Logger.Info("User and Profile settings are identical");
                    return (IntPtr)ReturnCode.SETTINGS_IDENTICAL;
                case ReturnCode.SETTINGS_NOT_OPTIMIZED:
                    try
                    {
                        retVal = SetupRestoreDirectory();
                        if (retVal.IsError()) return retVal;

                        var restoreFiles = new List<TelvirixGameRestoreFile>();

                        foreach(string userSettingDir in UserSettingsDirectories)
                            foreach (var gameSettingFile in GameSettingFiles)
                            {
                                var originalFilePath = Path.Combine(userSettingDir,
                                    gameSettingFile.OverridenRelativePath, gameSettingFile.FileName);
                                // Each copy gets a fresh GUID name, so same-named files from
                                // different directories do not overwrite one another in the flat
                                // restore folder.
                                var guid = Guid.NewGuid().ToString();
                                Logger.Info("Generated Guid: " + guid);
                                var restoreFilePath = GetRestoreFilePath(CacheLocation, guid);
                                File.Copy(originalFilePath, restoreFilePath);
                                restoreFiles.Add(new TelvirixGameRestoreFile()
                                {
                                    OriginalFileName = gameSettingFile.FileName,
                                    OriginalLocationDir =
                                        Path.GetDirectoryName(originalFilePath),
                                    LocationPath = restoreFilePath.TrimStart('\\')
                                });
                            }

                        // The record update replaces all restore records for the title, and its
                        // result becomes this step's result.
                        using (var conMan = new TELVIRIXDatabase(CredentialManager))
                        {
                            return conMan.Games.UpdateAllTelvirixGameRestoreFiles(restoreFiles, TitleId);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("An error occured creating temporary backup");
                        Logger.Error("Exception " + e.Message);
                        return (IntPtr)ReturnCode.RESTORE_CREATION_ERROR;
                    }
                default:
                    return IntPtr.Zero;
            }
        }

        /// <summary>
        /// For each user directory and settings file, this reads the extracted profile copy and the
        /// user file. It then edits each section found in both: required parameters take the
        /// profile's match, and optional parameters are replaced, appended or removed to mirror the
        /// profile. The edited section is put back into the file, followed by the hook and the
        /// resolution edit. Problems set a flag but processing continues, and every file's content
        /// is still stored. A flagged result stops ApplySettings before anything is saved.
        /// </summary>
        protected virtual IntPtr ModifyUserSettings()
        {
            ModifiedUserFilesContent = new Dictionary<string, string>();
            bool regexReplacementError = false;
            bool resolutionReplacementError = false;
            foreach(string userSettingDir in UserSettingsDirectories)
                foreach (var gameSettingFile in GameSettingFiles)
                {
                    Logger.Info("Applying Profile settings to " + gameSettingFile.FileName);
                    var userFilePath = Path.Combine(userSettingDir,
                        gameSettingFile.OverridenRelativePath,
                        gameSettingFile.FileName);
                    var profileFileContent =
                        ReadFileContent(GetProfileTempFilePath(gameSettingFile.FileName));
                    var userFileContent = ReadFileContent(userFilePath);
                    Logger.Info("User and Profile config files read");

                    foreach (var fileSection in gameSettingFile.FileSections)
                    {
                        var profileSectionMatch = fileSection.Regex.Match(profileFileContent);
                        var userSectionMatch = fileSection.Regex.Match(userFileContent);
                        if (profileSectionMatch.Success && userSectionMatch.Success)
                        {
                            // This holds the profile's section text and is only read; all edits go
                            // to modifiedUserSectionContent.
                            var modifiedSectionContent = profileSectionMatch.Value;
                            var modifiedUserSectionContent = userSectionMatch.Value;
                            foreach (var requiredParameter in fileSection.RequiredParameters)
                            {
                                var profileParameterMatch =
                                    requiredParameter.Match(modifiedSectionContent);
                                var userParameterMatch =
                                    requiredParameter.Match(modifiedUserSectionContent);
                                if (profileParameterMatch.Success && userParameterMatch.Success)
                                {
                                    // The replacement is the profile's whole parameter match, so
                                    // both the parameter's name part and its value come from the
                                    // profile.
                                    modifiedUserSectionContent = ReplaceSetting(
                                        modifiedUserSectionContent,
                                        requiredParameter, profileParameterMatch.Value);
                                    Logger.Success($"Replaced setting {profileParameterMatch.Value.Trim()}");
                                }
                                else
                                {
                                    Logger.Error($"Replacing regex {requiredParameter}");
                                    Logger.Error(
                                        $"[ProfileSettingMatch] {profileParameterMatch.Success}");
                                    Logger.Error($"[UserSettingMatch] {userParameterMatch.Success}");
                                    regexReplacementError = true;
                                }

                                // The section pattern is run again on the edited section alone, so
                                // AppendSetting later receives groups from current text. If that
                                // match fails, Value is empty and the following parameters work on
                                // an empty string.
                                userSectionMatch =
                                    fileSection.Regex.Match(modifiedUserSectionContent);
                                modifiedUserSectionContent = userSectionMatch.Value;
                            }

                            foreach (var optionalParameter in fileSection.OptionalParameters)
                            {
                                var profileParameterMatch =
                                    optionalParameter.Match(modifiedSectionContent);
                                var userParameterMatch =
                                    optionalParameter.Match(modifiedUserSectionContent);
                                if (profileParameterMatch.Success && userParameterMatch.Success)
                                {
                                    modifiedUserSectionContent = ReplaceSetting(
                                        modifiedUserSectionContent,
                                        optionalParameter, profileParameterMatch.Value);
                                    Logger.Success($"Replaced setting {profileParameterMatch.Value.Trim()}");
                                }
                                else if (profileParameterMatch.Success && !userParameterMatch.Success)
                                {
                                    // The parameter exists only in the profile, so its text is
                                    // appended to the end of the user section's body.
                                    modifiedUserSectionContent =
                                        AppendSetting(userSectionMatch, profileParameterMatch.Value);
                                    Logger.Success($"Added {profileParameterMatch.Value.Trim()}");
                                }
                                else if (!profileParameterMatch.Success && userParameterMatch.Success)
                                {
                                    modifiedUserSectionContent = RemoveSetting(
                                        modifiedUserSectionContent, optionalParameter);
                                    Logger.Success($"Removed {userParameterMatch.Value.Trim()}");
                                }

                                userSectionMatch =
                                    fileSection.Regex.Match(modifiedUserSectionContent);
                                modifiedUserSectionContent = userSectionMatch.Value;
                            }

                            // Every match of the section pattern in the whole user file is
                            // replaced by this one edited section; "$" is doubled so it is written
                            // literally.
                            userFileContent = Regex.Replace(userFileContent,
                                fileSection.Regex.ToString(), modifiedUserSectionContent.Replace("$", "$$"));
                        }
                        else
                        {
                            Logger.Error(
                                $"Unable to match section {fileSection.SectionName} in {gameSettingFile} file");
                            regexReplacementError = true;
                        }
                    }

                    AdditionalModification(gameSettingFile.FileName, ref userFileContent,
                        ref regexReplacementError);
                    // The resolution edit runs on content that already carries the section edits.
                    // The |= keeps an earlier file's failure when a later file succeeds.
                    if (gameSettingFile.ContainsResolution)
                    {
                        resolutionReplacementError |= ReplaceResolution(userFileContent,
                            profileFileContent, out userFileContent);
                    }

                    ModifiedUserFilesContent.Add(userFilePath, userFileContent);
                }

            return (regexReplacementError || resolutionReplacementError)
                ? (IntPtr)ReturnCode.REGEX_REPLACEMENT_ERROR
                : IntPtr.Zero;
        }

        /// <summary>
        /// Compares every user file with the profile copy without changing anything. It keeps two
        /// findings: settingsNotApplicableValue for sections, required parameters or resolution
        /// values that cannot be found or parsed, and settingsNotOptimizedValue for values that
        /// differ. The end result is settingsNotApplicableValue when IsError reports it, otherwise
        /// settingsNotOptimizedValue when IsError reports that, otherwise OK.
        /// </summary>
        protected virtual IntPtr VerifyIsProfileActive()
        {
            //Check if settings are not applicable.
            var settingsNotApplicableValue = (IntPtr)ReturnCode.OK; //default value
            var settingsNotOptimizedValue = (IntPtr)ReturnCode.OK;
            foreach (string userSettingDir in UserSettingsDirectories)
                foreach (var gameSettingsFile in GameSettingFiles)
                {
                    Logger.Info("Comparing settings in " + gameSettingsFile.FileName + " file");
                    var profileFileContent =
                        ReadFileContent(GetProfileTempFilePath(gameSettingsFile.FileName));
                    var userFileContent = ReadFileContent(Path.Combine(userSettingDir,
                        gameSettingsFile.OverridenRelativePath, gameSettingsFile.FileName));
                    Logger.Info("User and Profile config files read");
                    foreach (var section in gameSettingsFile.FileSections)
                    {
                        var profileSectionMatch = section.Regex.Match(profileFileContent);
                        var userSectionMatch = section.Regex.Match(userFileContent);
                        Logger.Verbose("Looking for " + section.SectionName + " section");
                        if (profileSectionMatch.Success && userSectionMatch.Success)
                        {
                            Logger.Verbose("Sections matched successfully.");
                            var profileSectionContent = profileSectionMatch.Value;
                            var userSectionContent = userSectionMatch.Value;

                            //required parameters comparison
                            CheckParametersIsProfileActive(ref settingsNotOptimizedValue,
                                ref settingsNotApplicableValue, section.RequiredParameters,
                                profileSectionContent, userSectionContent);
                            //optional parameters comparison
                            CheckParametersIsProfileActive(ref settingsNotOptimizedValue,
                                ref settingsNotApplicableValue, section.OptionalParameters,
                                profileSectionContent, userSectionContent, true);
                        }
                        else
                        {
                            if (!profileSectionMatch.Success)
                                Logger.Error("Unable to match section in profile");
                            if (!userSectionMatch.Success)
                                Logger.Error("Unable to match section in user settings");
                            settingsNotApplicableValue = (IntPtr)ReturnCode.SETTINGS_NOT_APPLICABLE;
                        }
                    }

                    // A not-applicable resolution result goes to the applicable finding. Otherwise
                    // an earlier not-optimized finding is kept, or else the resolution result is
                    // stored.
                    if (gameSettingsFile.ContainsResolution)
                    {
                        Logger.Info("Comparing resolution setting in " + gameSettingsFile.FileName +
                                    " file");
                        var checkResolutionValue =
                            (IntPtr)CheckResolutionValue(userFileContent, profileFileContent);
                        if (checkResolutionValue == (IntPtr)ReturnCode.SETTINGS_NOT_APPLICABLE)
                            settingsNotApplicableValue = checkResolutionValue;
                        else
                            settingsNotOptimizedValue = settingsNotOptimizedValue.IsError()
                                ? settingsNotOptimizedValue
                                : checkResolutionValue;
                    }
                }

            if (!settingsNotApplicableValue.IsError())
                return settingsNotOptimizedValue.IsError()
                    ? settingsNotOptimizedValue
                    : (IntPtr)ReturnCode.OK;
            return settingsNotApplicableValue;
        }

        /// <summary>
        /// Compares each parameter's trimmed matches, so surrounding whitespace does not count as a
        /// difference. If both sides match with different text, the result is not optimized. A
        /// required parameter missing on either side is not applicable. An optional parameter
        /// absent on both sides is fine, while one present on only one side is not optimized. The
        /// code only ever raises a finding here and never clears one.
        /// </summary>
        private static void CheckParametersIsProfileActive(ref IntPtr notOptimizedResult,
                                                           ref IntPtr notApplicableResult,
                                                           List<Regex> parameters,
                                                           string profileSectionContent,
                                                           string userSectionContent,
                                                           bool optionalParameters = false)
        {
            foreach (var parameter in parameters)
            {
                var profileParameterMatch = parameter.Match(profileSectionContent);
                var userParameterMatch = parameter.Match(userSectionContent);
                if (profileParameterMatch.Success && userParameterMatch.Success)
                {
                    Logger.Info($"Regex matched - {parameter}");
                    if (profileParameterMatch.Value.Trim() == userParameterMatch.Value.Trim())
                    {
                        Logger.Success("Values matches [" + profileParameterMatch.Value.Trim() + "]");
                    }
                    else
                    {
                        Logger.Warning("[Different values]");
                        Logger.Warning("[ProfileSetting] " + profileParameterMatch.Value.Trim());
                        Logger.Warning("[UserSetting] " + userParameterMatch.Value.Trim());
                        notOptimizedResult = (IntPtr)ReturnCode.SETTINGS_NOT_OPTIMIZED;
                    }
                }
                else if (optionalParameters && !profileParameterMatch.Success &&
                         !userParameterMatch.Success)
                {
                    Logger.Success("Both setting values are not present");
                }
                else if (optionalParameters)
                {
                    Logger.Warning($"Regex not matched - {parameter}");
                    Logger.Warning($"[ProfileSettingMatch] {profileParameterMatch.Success}");
                    Logger.Warning($"[UserSettingMatch] {userParameterMatch.Success}");
                    notOptimizedResult = (IntPtr)ReturnCode.SETTINGS_NOT_OPTIMIZED;
                }
                else
                {
                    Logger.Error($"Regex not matched {parameter}");
                    Logger.Error($"[ProfileSettingMatch] {profileParameterMatch.Success}");
                    Logger.Error($"[UserSettingMatch] {userParameterMatch.Success}");
                    notApplicableResult = (IntPtr)ReturnCode.SETTINGS_NOT_APPLICABLE;
                }
            }
        }

        /// <summary>
        /// Equal trimmed width and height matches give OK at once. Otherwise the profile size is
        /// clamped to the screen maximum, replacing both dimensions when either one is too large.
        /// The user file's Groups[2] text must then equal the resulting numbers. Example: profile
        /// 2560x1440 on a 1920x1080 maximum with a user value of 1920x1080 gives OK, and a user
        /// value of 1600x900 gives SETTINGS_NOT_OPTIMIZED.
        /// </summary>
        private ReturnCode CheckResolutionValue(string userFileContent,
                                                string profileFileContent)
        {
            if (string.IsNullOrEmpty(ResolutionWidthRegex.ToString()) ||
                string.IsNullOrEmpty(ResolutionHeightRegex.ToString()))
            {
                Logger.Error("No resolution width or height regex found.");
                return ReturnCode.SETTINGS_NOT_APPLICABLE;
            }

            var profileResolutionHeightMatch = ResolutionHeightRegex.Match(profileFileContent);
            var profileResolutionWidthMatch = ResolutionWidthRegex.Match(profileFileContent);
            if (!profileResolutionHeightMatch.Success || !profileResolutionWidthMatch.Success)
            {
                Logger.Error(
                    $"Cannot find resolution parameter in profile file using {ResolutionHeightRegex} and " +
                    $"{ResolutionWidthRegex}");
                return ReturnCode.SETTINGS_NOT_APPLICABLE;
            }

            var userResolutionHeightMatch = ResolutionHeightRegex.Match(userFileContent);
            var userResolutionWidthMatch = ResolutionWidthRegex.Match(userFileContent);
            if (!userResolutionHeightMatch.Success || !userResolutionWidthMatch.Success)
            {
                Logger.Error(
                    $"Cannot find resolution parameter in user config file using {ResolutionHeightRegex} and " +
                    $"{ResolutionWidthRegex}");
                return ReturnCode.SETTINGS_NOT_APPLICABLE;
            }

            if (profileResolutionHeightMatch.Value.Trim() ==
                userResolutionHeightMatch.Value.Trim() &&
                profileResolutionWidthMatch.Value.Trim() ==
                userResolutionWidthMatch.Value.Trim())
            {
                Logger.Info("Resolution values matches");
                return ReturnCode.OK;
            }

            int[] maxSupportedResolution = GetMaxSupportedResolution();
            if (!int.TryParse(profileResolutionWidthMatch.Groups[2].Value, out var profileWidth) ||
                !int.TryParse(profileResolutionHeightMatch.Groups[2].Value,
                    out var profileHeight))
            {
                Logger.Error("Cannot parse resolutions values from profile settings file: " +
                             profileResolutionWidthMatch.Groups[2].Value + ", " +
                             profileResolutionHeightMatch.Groups[2].Value);
                return ReturnCode.SETTINGS_NOT_APPLICABLE;
            }

            int optimalWidth = profileWidth;
            int optimalHeight = profileHeight;
            if (profileWidth > maxSupportedResolution[0] || profileHeight > maxSupportedResolution[1])
            {
                Logger.Info("Resolution values in profile files are bigger then supported by user's device." +
                            Environment.NewLine + "Using max supported values instead");
                optimalHeight = maxSupportedResolution[1];
                optimalWidth = maxSupportedResolution[0];
            }

            // This is a string comparison against the formatted number, so a user value of "01920"
            // does not equal 1920.
            if (userResolutionWidthMatch.Groups[2].Value != optimalWidth.ToString() ||
                userResolutionHeightMatch.Groups[2].Value != optimalHeight.ToString())
            {
                return ReturnCode.SETTINGS_NOT_OPTIMIZED;
            }

            return ReturnCode.OK;
        }

        /// <summary>
        /// Checks only that each section matches on both sides and that each required parameter is
        /// present in both, not that the values agree. A section match without exactly four groups
        /// ends the whole check at once with SETTINGS_NOT_APPLICABLE. Other problems are logged and
        /// the scan continues.
        /// </summary>
        protected virtual IntPtr VerifyIsProfileApplicable()
        {
            ReturnCode returnValue = ReturnCode.OK; //default value
            foreach (string userSettingDir in UserSettingsDirectories)
                foreach (var section in GameSettingFiles)
                {
                    Logger.Info("Comparing settings in " + section.FileName + " file");
                    var profileFileContent =
                        ReadFileContent(GetProfileTempFilePath(section.FileName));
                    var userFileContent =
                        ReadFileContent(Path.Combine(userSettingDir, section.OverridenRelativePath, section.FileName));
                    Logger.Info("User and Profile config files read");
                    foreach (var fileSection in section.FileSections)
                    {
                        var profileSectionMatch = fileSection.Regex.Match(profileFileContent);
                        var userSectionMatch = fileSection.Regex.Match(userFileContent);
                        if (profileSectionMatch.Groups.Count != 4 || userSectionMatch.Groups.Count != 4)
                        {
                            Logger.Error("Profile section group miscount");
                            Logger.Error(
                                $"profileSectionMatch: {profileSectionMatch.Groups.Count} userSectionMatch: {userSectionMatch.Groups.Count}");
                            return (IntPtr)ReturnCode.SETTINGS_NOT_APPLICABLE;
                        }

                        if (profileSectionMatch.Success && userSectionMatch.Success)
                        {
                            Logger.Info($"Section {fileSection.SectionName} in {section} file matched");
                            var profileSectionContent = profileSectionMatch.Value;
                            var userSectionContent = userSectionMatch.Value;

                            //required parameters comparison
                            foreach (var parameter in fileSection.RequiredParameters)
                            {
                                var profileParameterMatch = parameter.Match(profileSectionContent);
                                var userParameterMatch = parameter.Match(userSectionContent);
                                if (!profileParameterMatch.Success || !userParameterMatch.Success)
                                {
                                    Logger.Error($"Regex not matched {parameter}");
                                    Logger.Error(
                                        $"[ProfileSettingMatch] {profileParameterMatch.Success}");
                                    Logger.Error($"[UserSettingMatch] {userParameterMatch.Success}");
                                    returnValue = ReturnCode.SETTINGS_NOT_APPLICABLE;
                                }
                            }
                        }
                        else
                        {
                            Logger.Error(
                                $"Unable to match section {fileSection.SectionName} in {section} file");
                            returnValue = ReturnCode.SETTINGS_NOT_APPLICABLE;
                        }
                    }
                }

            return (IntPtr)returnValue;
        }
        /// <summary>
        /// Returns true on failure. Scaling is replaced first, when a scaling pattern is set, and
        /// its result becomes the return value unless a resolution step fails. If the profile size
        /// exceeds the screen maximum, both dimensions are written from the maximum, wrapped in the
        /// profile match's prefix and suffix. For example, a profile of 3840x2160 on a 1920x1080
        /// maximum writes 1920 and 1080. Otherwise the profile's whole width and height matches are
        /// copied in.
        /// </summary>
        internal virtual bool ReplaceResolution(string input, string profileContent,
                                                out string modified)
        {
            var retVal = false;
            if (!string.IsNullOrEmpty(ResolutionScalingRegex.ToString()))
            {
                retVal = ReplaceResolutionScaling(input, profileContent, out modified);
            }
            else
            {
                modified = input;
            }

            // These matches are taken from the unmodified input, while the edits below apply to
            // modified, which may already carry the scaling change.
            var userResolutionHeightMatch = ResolutionHeightRegex.Match(input);
            var userResolutionWidthMatch = ResolutionWidthRegex.Match(input);
            if (!userResolutionHeightMatch.Success || !userResolutionWidthMatch.Success ||
                userResolutionHeightMatch.Groups.Count != 4 ||
                userResolutionWidthMatch.Groups.Count != 4)
            {
                Logger.Error(
                    $"[Failed] Unable to match resolution regexes {ResolutionWidthRegex} and {ResolutionHeightRegex} in user file");
                return true; //Failed to match regex
            }

            var profileResolutionHeightMatch = ResolutionHeightRegex.Match(profileContent);
            var profileResolutionWidthMatch = ResolutionWidthRegex.Match(profileContent);
            if (!profileResolutionHeightMatch.Success || !profileResolutionWidthMatch.Success
                                                      || profileResolutionHeightMatch.Groups.Count != 4
                                                      || profileResolutionWidthMatch.Groups.Count != 4)
            {
                Logger.Error(
                    $"[Failed] Unable to match resolution regexes {ResolutionWidthRegex} and {ResolutionHeightRegex} in profile file");
                return true; //Failed to match regex
            }

            var maxSupportedResolution = GetMaxSupportedResolution();
            var recommendedHeight = profileResolutionHeightMatch.Groups[2].Value;
            var recommendedWidth = profileResolutionWidthMatch.Groups[2].Value;
            if (!int.TryParse(recommendedHeight, out var recommendedHeightValue) ||
                !int.TryParse(recommendedWidth, out var recommendedWidthValue))
            {
                Logger.Error("Failure when parsing recommended resolution values from profile file");
                return true; //Failed to match regex
            }

            if (recommendedHeightValue > maxSupportedResolution[1] ||
                recommendedWidthValue > maxSupportedResolution[0])
            {
                Logger.Info($"Recommended resolution {recommendedWidthValue}x{profileResolutionHeightMatch} " +
                            $"is higher than max supported by screen {maxSupportedResolution[0]}x{maxSupportedResolution[1]}");
                modified = Regex.Replace(modified, ResolutionHeightRegex.ToString(),
                    profileResolutionHeightMatch.Groups[1] +
                    maxSupportedResolution[1].ToString() +
                    profileResolutionHeightMatch.Groups[3]);
                Logger.Info(
                    $"[Success] Replaced regex {ResolutionHeightRegex} with max supported value");
                modified = Regex.Replace(modified, ResolutionWidthRegex.ToString(),
                    profileResolutionWidthMatch.Groups[1] +
                    maxSupportedResolution[0].ToString() +
                    profileResolutionWidthMatch.Groups[3]);
                Logger.Info(
                    $"[Success] Replaced regex {ResolutionWidthRegex}  with max supported value");
            }
            else
            {
                modified = Regex.Replace(modified, ResolutionHeightRegex.ToString(),
                    profileResolutionHeightMatch.Value);
                modified = Regex.Replace(modified, ResolutionWidthRegex.ToString(),
                    profileResolutionWidthMatch.Value);
                Logger.Info("[Success] Set resolution value: (" +
                            profileResolutionWidthMatch.Groups[2].Value + " x " +
                            profileResolutionHeightMatch.Groups[2].Value + ")");
            }

            return retVal;
        }

        /// <summary>
        /// Both the user text (input) and the profile text must match with exactly four groups. The
        /// user's scaling setting is then replaced with the profile's whole match, and the method
        /// returns false.
        /// </summary>
        internal virtual bool ReplaceResolutionScaling(string input, string profileContent,
                                                       out string modified)
        {
            modified = input;
            var userResolutionScalingMatch = ResolutionScalingRegex.Match(input);
            if (!userResolutionScalingMatch.Success ||
                userResolutionScalingMatch.Groups.Count != 4)
            {
                Logger.Error(
                    $"Unable to match scaling regex {ResolutionScalingRegex} in profile file");
                return true; //Failed to match regex
            }

            var profileResolutionScalingMatch = ResolutionScalingRegex.Match(profileContent);
            if (!profileResolutionScalingMatch.Success || profileResolutionScalingMatch.Groups.Count != 4)
            {
                Logger.Error(
                    $"Unable to match scaling regex {ResolutionScalingRegex} in user config file");
                return true; //Failed to match regex
            }

            modified = Regex.Replace(modified, ResolutionScalingRegex.ToString(),
                profileResolutionScalingMatch.Value);

            return false;
        }

        /// <summary>
        /// Writes files in dictionary order and stops at the first failure, leaving earlier files
        /// already written. That is why ApplySettings answers a failure with a full rollback.
        /// </summary>
        protected IntPtr SaveModifiedUserFiles()
        {
            try
            {
                foreach (var fileContent in ModifiedUserFilesContent)
                {
                    Logger.Info($"Saving file: {Path.GetFileName(fileContent.Key)}");
                    WriteFileContent(fileContent.Key, fileContent.Value);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to save file");
                Logger.Error("Exception " + e.Message);
                return (IntPtr)ReturnCode.SAVING_SETTING_FILE_FAILED;
            }

            return IntPtr.Zero;
        }

        protected void RollbackSavingFiles()
        {
            Logger.Info("Rollback started");
            try
            {
                for (int directoryNumber = 0; directoryNumber < UserSettingsDirectories.Count; directoryNumber+=1)
                foreach (var settingsFile in GameSettingFiles)
                {
                    var targetLocation = Path.Combine(UserSettingsDirectories[directoryNumber], settingsFile.OverridenRelativePath);
                    var fileName = settingsFile.FileName;
                    var noSavedFile = Path.Combine(targetLocation, fileName);
                    var backupFilePath = Path.Combine(directoryNumber.ToString(), fileName);
                    Logger.Info($"Copying {fileName}");
                    Logger.Info($"From: {GetBackupTempFilePath(backupFilePath)}");
                    Logger.Info($"To: {noSavedFile}");
                    File.Copy(GetBackupTempFilePath(backupFilePath), noSavedFile, true);
                }
            }
            catch (Exception e)
            {
                Logger.Error("An error occured on rollback");
                Logger.Error("Exception " + e.Message);
            }
        }

        /// <summary>
        /// On NO_SETTINGS_TO_RESTORE or an error, the code is returned without assigning
        /// FilesToRestore.
        /// </summary>
        protected IntPtr GetFilesToRestore()
        {
            using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
            {
                var retVal = dbConMan.Games.GetAllTelvirixGameRestoreFiles(out var restoreFiles, TitleId);
                if (retVal.IsError() || retVal.Is(ReturnCode.NO_SETTINGS_TO_RESTORE))
                    return retVal;
                FilesToRestore = restoreFiles;
            }

            FilesToRestore.ForEach(s =>
                Logger.Info($"Restore file - {s.OriginalFileName} ({s.LocationPath})"));
            return IntPtr.Zero;
        }

        /// <summary>
        /// Checks every record instead of stopping at the first gap, so all missing copies are
        /// logged.
        /// </summary>
        protected IntPtr VerifyIfFilesToRestoreExists()
        {
            ReturnCode retVal = ReturnCode.OK;
            foreach (var restoreFile in FilesToRestore)
            {
                if (!File.Exists(restoreFile.LocationPath))
                {
                    Logger.Error(
                        $"Missing restore file - {restoreFile.OriginalFileName} ({restoreFile.LocationPath})");
                    retVal = ReturnCode.MISSING_RESTORE_FILE;
                }
            }

            if (retVal == ReturnCode.OK) Logger.Info("All files for restore exists");
            return (IntPtr)retVal;
        }

        /// <summary>
        /// Writes each copy's text to its recorded original path, or under the first user settings
        /// directory when no directory was recorded, and then deletes the copy. The first failure
        /// returns RESTORE_FILE_MOVE_ERROR. Files restored before it stay restored and their copies
        /// deleted, while the database records remain. The records are cleared only after every
        /// file has gone back.
        /// </summary>
        protected IntPtr RestoreFiles()
        {
            foreach (var file in FilesToRestore)
            {
                try
                {
                    var backupContent = File.ReadAllText(file.LocationPath);
                    // With an empty UserSettingsDirectories list, the index below throws, and the
                    // catch reports RESTORE_FILE_MOVE_ERROR.
                    if (string.IsNullOrEmpty(file.OriginalLocationDir))
                    {
                        string restoreLocationPath = Path.Combine(UserSettingsDirectories[0], file.OriginalFileName);
                        File.WriteAllText(restoreLocationPath, backupContent);
                        Logger.Info($"Restored file: {file.LocationPath} to {restoreLocationPath}");
                    }
                    else
                    {
                        File.WriteAllText(file.OriginalLocationPath, backupContent);
                        Logger.Info(
                            $"Restored file: {file.LocationPath} to {file.OriginalLocationPath}");
                    }

                    File.Delete(file.LocationPath);
                    Logger.Info($"Deleted {file.LocationPath}");
                }
                catch (Exception e)
                {
                    Logger.Error(
                        $"Error while restoring file - {file.OriginalFileName} ({file.LocationPath})");
                    Logger.Error("Exception " + e.Message);
                    return (IntPtr)ReturnCode.RESTORE_FILE_MOVE_ERROR;
                }
            }

            using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
            {
                return dbConMan.Games.UpdateAllTelvirixGameRestoreFiles(null, TitleId);
            }
        }

        /// <summary>
        /// Clears the database records first and empties the restore folder only when IsOk reports
        /// success, so the folder is never cleared while its records remain.
        /// </summary>
        protected IntPtr ClearRestore()
        {
            try
            {
                IntPtr retVal;
                using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
                {
                    retVal = dbConMan.Games.UpdateAllTelvirixGameRestoreFiles(null, TitleId);
                }

                if (retVal.IsOk())
                {
                    Storage.ClearDirectory(GetRestoreDirectoryPath(CacheLocation), false);
                }

                return retVal;
            }
            catch (Exception e)
            {
                Logger.Error("Error at ClearRestore");
                Logger.Error("Exception " + e.Message);
                return (IntPtr)ReturnCode.CLEANUP_ERROR;
            }
        }

        /// <summary>
        /// Status 1 together with the profile id marks the profile as applied; both the apply path
        /// and the identical-settings path use it.
        /// </summary>
        protected IntPtr SetTelvirixGameStatusApplied(int profileId)
        {
            var gameStatus = new TelvirixGameStatus()
            {
                GameOptimizationStatus = 1,
                ProfileUsed = profileId
            };
            using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
            {
                return dbConMan.Games.UpdateTelvirixGameStatus(gameStatus, TitleId);
            }
        }

        /// <summary>
        /// The restore flows pass 0, and the profile reference is always cleared here.
        /// </summary>
        protected IntPtr SetTelvirixGameStatus(int status)
        {
            var gameStatus = new TelvirixGameStatus()
            {
                GameOptimizationStatus = status,
                ProfileUsed = null
            };
            using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
            {
                return dbConMan.Games.UpdateTelvirixGameStatus(gameStatus, TitleId);
            }
        }

        protected IntPtr SetGameVersion(string version)
        {
            using (var dbConMan = new TELVIRIXDatabase(CredentialManager))
            {
                return dbConMan.Games.UpdateGameVersion(version, TitleId);
            }
        }

        /// <summary>
        /// Optionally empties the temp folder, logs the numeric code with its name, and returns the
        /// code as an IntPtr.
        /// </summary>
        protected IntPtr Exit(ReturnCode rc, bool clearTemp = false)
        {
            if (clearTemp)
            {
                Storage.ClearDirectory(GetTempDirectoryPath(CacheLocation), false);
                Logger.Info("Cleared temp directory");
            }

            Logger.Info($"Exited with code {(int)rc} ({rc})");
            return new IntPtr((int)rc);
        }

        protected IntPtr Exit(IntPtr rc, bool clearTemp)
        {
            if (clearTemp)
            {
                Storage.ClearDirectory(GetTempDirectoryPath(CacheLocation), false);
                Logger.Info("Cleared temp directory");
            }

            // The IntPtr is cast to int and then to ReturnCode just to print the name.
            Logger.Info($"Exited with code {rc} ({(ReturnCode)(int)rc})");
            return rc;
        }

        /// <summary>
        /// A number that ReturnCode does not define is logged without a name; no cleanup is done.
        /// </summary>
        protected IntPtr Exit(int rc)
        {
            Logger.Info(Enum.IsDefined(typeof(ReturnCode), rc)
                ? $"Exited with code {rc} ({(ReturnCode)rc})"
                : $"Exited with code {rc}");
            return new IntPtr(rc);
        }

        /// <summary>
        /// Handshake uses this overload to log and return its encrypted reply unchanged.
        /// </summary>
        protected string Exit(string rc)
        {
            Logger.Info($"Exited with code {rc}");
            return rc;
        }

        /// <summary>
        /// Index 0 holds the width and index 1 the height; both resolution methods read it in that
        /// order.
        /// </summary>
        protected int[] GetMaxSupportedResolution()
        {
            var primaryDisplayData = SystemInfo.GetPrimaryDisplayData();
            return new[]
            {primaryDisplayData.MaxSupportedResolution.Width, primaryDisplayData.MaxSupportedResolution.Height};
        }

        protected int GetMaxSupportedRefreshRate() => SystemInfo.GetMaxSupportedRefreshRate();

        /// <summary>
        /// Returns the name of the first video controller that reports non-zero adapter RAM, or
        /// null when none does.
        /// </summary>
        protected string GetGraphicsAdapterName()
        {
            var systemInfo = new SystemInfoProvider(TelvirixConfiguration);
            systemInfo.GetVideoControllersData(out var controllers);
            return controllers.FirstOrDefault(s => s.AdapterRAM != 0)?.Name;
        }

        protected static string GetSettingsZipFilePath(string profilePath) =>
            Path.Combine(profilePath, "Settings.zip");

        /// <summary>
        /// For example, a cache "C:\Cache" and TitleId 42 give "C:\Cache\Temp\42". The Restore path
        /// follows the same pattern.
        /// </summary>
        protected string GetTempDirectoryPath(string cachePath) =>
            Path.Combine(cachePath, "Temp", TitleId.ToString());

        /// <summary>
        /// Relies on ExtractedFilesTempPath, which is set only by ExtractZipFile.
        /// </summary>
        protected string GetProfileTempFilePath(string fileName) =>
            Path.Combine(ExtractedFilesTempPath, fileName);

        protected string GetBackupTempFilePath(string relativePath) =>
            Path.Combine(BackupFilesTempPath, relativePath);

        protected string GetRestoreDirectoryPath(string cachePath) =>
            Path.Combine(cachePath, "Restore", TitleId.ToString());

        protected string GetRestoreFilePath(string cachePath, string fileName) =>
            Path.Combine(GetRestoreDirectoryPath(cachePath), fileName);

        /// <summary>
        /// ModifyUserSettings, the comparison checks and SaveModifiedUserFiles read and write
        /// through these two methods, while RestoreFiles uses File directly.
        /// </summary>
        protected virtual string ReadFileContent(string filePath) => File.ReadAllText(filePath);

        protected virtual void WriteFileContent(string filePath, string contents) =>
            File.WriteAllText(filePath, contents);
    }
}
