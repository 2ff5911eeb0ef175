/*
 * Base for game configs whose settings files are replaced wholesale by the profile's version
 * instead of being merged. For every user settings directory and every game settings file,
 * ModifyUserSettings takes the profile temp file's text, lets a subclass adjust it, and rewrites
 * the resolution if the file has one. It then stores the result, keyed by full path, in
 * ModifiedUserFilesContent. The verify overrides treat a missing user file as not applicable. If
 * the base result is not applicable but a user file exists, they report the settings as not
 * optimized instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;

namespace TELVIRIX.Core.TELVIRIX
{
    public abstract class TelvirixReplaceConfig : TelvirixBaseConfig
    {
        protected TelvirixReplaceConfig(TelvirixConfiguration telvirixConfiguration) : base(telvirixConfiguration)
        {
        }

        protected override IntPtr ModifyUserSettings()
        {
            // Recreated on each call. Dictionary.Add below throws on a duplicate path, so file
            // names must be unique within a directory.
            ModifiedUserFilesContent = new Dictionary<string, string>();
            var needTelvirixAdjusting = false;
            var resChanged = false;

            foreach (var userDir in UserSettingsDirectories)
            {
                foreach (var gameSettingFile in GameSettingFiles)
                {
                    Logger.Info($"Applying Profile settings to {Path.Combine(userDir, gameSettingFile.FileName)}");
                    var optimizedContent = File.ReadAllText(GetProfileTempFilePath(gameSettingFile.FileName));
                    var userContent = File.ReadAllText(Path.Combine(userDir, gameSettingFile.FileName));
                    Logger.Info("User and Profile config files read");


                    Logger.Info("Replacing all user settings");
                    userContent = optimizedContent;
                    Logger.Info("All user settings replaced");


                    // Runs after the replacement, so the subclass hook edits the profile text and
                    // may set needTelvirixAdjusting.
                    AdditionalModification(gameSettingFile.FileName, ref userContent, ref needTelvirixAdjusting);
                    // ReplaceResolution receives the edited text and the original profile text and
                    // writes its output back into userContent. Any true result is ORed into
                    // resChanged, so one change in any file keeps the flag set.
                    if (gameSettingFile.ContainsResolution)
                        resChanged |= ReplaceResolution(userContent, optimizedContent, out userContent);

                    ModifiedUserFilesContent.Add(Path.Combine(userDir, gameSettingFile.FileName), userContent);
                }
            }

            // If either flag is set, the whole call returns REGEX_REPLACEMENT_ERROR, cast to
            // IntPtr to match the base signature. For example, one file whose resolution changed
            // gives that code even though every file's content was stored.
            return (IntPtr)((needTelvirixAdjusting || resChanged) ? ReturnCode.REGEX_REPLACEMENT_ERROR : ReturnCode.OK);
        }

        protected override IntPtr VerifyIsProfileActive()
        {
            var ret = base.VerifyIsProfileActive();

            // Only a SETTINGS_NOT_APPLICABLE result from the base is reconsidered. A user file
            // found in any directory turns it into SETTINGS_NOT_OPTIMIZED.
            if (ret == (IntPtr)ReturnCode.SETTINGS_NOT_APPLICABLE)
            {
                foreach (var userDir in UserSettingsDirectories)
                {
                    foreach (var gameSettingFile in GameSettingFiles)
                    {
                        if (File.Exists(Path.Combine(userDir, gameSettingFile.FileName)))
                        {
                            Logger.Warning($"Settings mismatch but {gameSettingFile.FileName} file exists so the settings can be applied");
                            ret = (IntPtr)ReturnCode.SETTINGS_NOT_OPTIMIZED;
                        }
                    }
                }
            }

            return ret;
        }

        protected override IntPtr VerifyIsProfileApplicable()
        {
            var res = ReturnCode.OK;

            foreach (var userDir in UserSettingsDirectories)
            {
                foreach (var gameSettingFile in GameSettingFiles)
                {
                    Logger.Info($"Comparing settings in {gameSettingFile.FileName} file");

                    // if setting does not exist, return SETTINGS_NOT_APPLICABLE
                    if (!File.Exists(Path.Combine(userDir, gameSettingFile.FileName)))
                    {
                        Logger.Warning($"User's {gameSettingFile.FileName} file doesn't exist");
                        // The loops continue after a miss, so every missing file is logged, and
                        // once set the result stays SETTINGS_NOT_APPLICABLE.
                        res = ReturnCode.SETTINGS_NOT_APPLICABLE;
                    }
                }
            }

            return (IntPtr)res;
        }
    }
}
