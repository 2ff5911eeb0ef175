/*
 * Static helpers for configuration classes: they compare a zip's file list with the required
 * names, check that each listed file exists in every user settings directory, and log return codes
 * while turning them into IntPtr exit values. The directory list is one static field shared by all
 * subclasses. It must be filled before the existence check runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TELVIRIX.CommonLib;
// ReSharper disable InconsistentNaming
// ReSharper disable UnusedMember.Local
// ReSharper disable UnusedMemberInSuper.Global
// ReSharper disable ClassNeverInstantiated.Global
// ReSharper disable UnusedMember.Global
// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace TELVIRIX.Core.TELVIRIX
{
    public abstract class BaseConfig
    {
        protected static bool ZipFileContainsRequiredFiles(List<string> recommendedFileNames,
            IEnumerable<string> requiredFiles)
        {
            var success = true;
            var requiredArray = requiredFiles as string[] ?? requiredFiles.ToArray();
            // The counts must match exactly. For example, zip names [a,b,c] against required [a,b]
            // fail here even though every required name is present.
            if (recommendedFileNames.Count != requiredArray.Count())
            {
                success = false;
            }
            
            // Every missing name is logged rather than stopping at the first, so one run reports
            // them all.
            foreach (var filename in requiredArray)
            {
                if (recommendedFileNames.Contains(filename)) continue;
                Logger.Error("Zip does not contain required file: " + filename);
                success = false;
            }
            if (success)
            {
                Logger.Info("Zip file contains required files");
            }
            return success;
        }

        protected static bool AllFilesForReplacementExists(List<string> recommendedFileNames)
        {
            var success = true;
            // If no directories are registered, nothing is checked and the result is true.
            foreach (var dir in UserSettingsDirectories)
            {
                foreach (var filename in recommendedFileNames)
                {
                    var path = Path.Combine(dir, filename);
                    var file = new FileInfo(path);
                    if (file.Exists) continue;
                    Logger.Error("Can't find file: " + path);
                    success = false;
                }
            }

            if (success)
            {
                Logger.Info("All files for replacement exists");
            }
            return success;
        }
        
        /// <summary>
        /// Starts empty and is never filled in this class.
        /// </summary>
        protected static List<string> UserSettingsDirectories = new List<string>();

        protected static string GetUserFilePath(string settingsDir, string filename) =>
            Path.Combine(settingsDir, filename);

        protected static IntPtr Exit(ReturnCode rc)
        {
            Logger.Info($"Exited with code {(int)rc} ({rc})");
            return new IntPtr((int)rc);
        }
        protected static IntPtr Exit(int rc)
        {
            // The enum name is added only when the int matches a defined ReturnCode member.
            Logger.Info(Enum.IsDefined(typeof(ReturnCode), rc)
                ? $"Exited with code {rc} ({(ReturnCode)rc})"
                : $"Exited with code {rc}");
            return new IntPtr(rc);
        }
    }
}
