/*
 * Tracks whether settings are currently applied by whether a lock file exists. ChceckStatus reads
 * that marker to decide whether an Apply, Restore or Cleanup is needed, and SetStatus updates the
 * marker for the action. Apply expects the file to be absent and creates it. Restore and Cleanup
 * expect it to be present and delete it.
 */
using System;
using System.IO;
using TELVIRIX.CommonLib;

namespace TELVIRIX.Core.TELVIRIX
{
    public static class StatusValidator
    {
        public enum Action
        {
            Apply,
            Restore,
            Cleanup
        }

        /// <summary>
        /// validates if action is to be performed
        /// </summary>
        /// <returns>returns success if action is needed, else the appropriate error message</returns>
        public static ReturnCode ChceckStatus(Action action, string lockFilePath)
        {
            // FileInfo.Exists returns false instead of throwing when the file is missing, so a
            // missing lock file is an ordinary state here.
            var lockFileExist = new FileInfo(lockFilePath).Exists;
            // OK means the action should go ahead. A value outside the three cases keeps OK.
            var ret = ReturnCode.OK;

            switch (action)
            {
                case Action.Apply:
                    if (lockFileExist)
                    {
                        ret = ReturnCode.SETTINGS_IDENTICAL;
                    }

                    break;
                case Action.Restore:
                    if (!lockFileExist)
                    {
                        ret = ReturnCode.NO_SETTINGS_TO_RESTORE;
                    }

                    break;
                case Action.Cleanup:
                    if (!lockFileExist)
                    {
                        ret = ReturnCode.NO_SETTINGS_TO_CLEAN;
                    }

                    break;
            }

            Logger.Info($"Validation Status: {ret}");
            return ret;
        }

        public static void SetStatus(Action action, string lockFilePath)
        {
            switch (action)
            {
                case Action.Apply:
                    if (File.Exists(lockFilePath))
                    {
                        Logger.Info("Old lock file removed");
                        File.Delete(lockFilePath);
                    }
                    // File.Create returns an open stream, and closing it at once releases the
                    // handle so the empty marker file is not left locked.
                    File.Create(lockFilePath).Close();
                    Logger.Info("Log file Created");
                    break;
                case Action.Restore:
                    // File.Delete does not throw when the file is already gone, so deleting a
                    // missing marker is tolerated.
                    File.Delete(lockFilePath);
                    Logger.Info("Log file deleted");
                    break;
                case Action.Cleanup:
                    File.Delete(lockFilePath);
                    Logger.Info("Log file deleted");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(action), action, null);
            }
        }
    }
}
