/*
 * Starts an executable from its own folder without waiting for it, logs the attempt and reports
 * the outcome as a ReturnCode cast to IntPtr.
 */
using System;
using System.Diagnostics;
using System.IO;
using TELVIRIX.CommonLib;

namespace TELVIRIX.Core.WIN32
{
    internal static class Windows
    {
        /// <summary>
        /// Starts an executable with the given arguments
        /// </summary>
        public static IntPtr RunExternalExecutable(string executablePath, string arguments)
        {
            if (!File.Exists(executablePath))
            {
                Logger.Error($"Executable {executablePath} not found");
                return (IntPtr)ReturnCode.APP_EXE_NOT_FOUND;
            }

            try
            {
                // Null arguments become empty, and the working directory is the executable's
                // folder, so relative paths the program opens resolve beside it.
                var startInfo = new ProcessStartInfo(executablePath, arguments ?? string.Empty)
                {
                    WorkingDirectory = Path.GetDirectoryName(executablePath)
                };
                // Only the Process handle is disposed here; the started program keeps running and
                // is not tracked.
                Process.Start(startInfo)?.Dispose();
                Logger.Info($"Started {executablePath} {arguments}");
                return (IntPtr)ReturnCode.OK;
            }
            catch (Exception e)
            {
                Logger.Error($"Unable to start {executablePath}");
                Logger.Error(e.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }
    }
}
