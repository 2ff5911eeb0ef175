/*
 * Directory helpers used by the storage code.
 */
using System.IO;

namespace TELVIRIX.Core.IO
{
    internal static class Storage
    {
        public static void CreateDirIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Removes the content of a directory, and the directory itself when <paramref name="removeItself"/> is set
        /// </summary>
        public static void ClearDirectory(string path, bool removeItself)
        {
            var directory = new DirectoryInfo(path);
            // A missing directory is left alone without an exception, whatever removeItself says.
            if (!directory.Exists)
            {
                return;
            }

            // With removeItself, the whole tree goes in one recursive delete. Otherwise the files
            // and the subdirectory trees are deleted one by one, and the directory itself stays.
            if (removeItself)
            {
                directory.Delete(true);
                return;
            }

            foreach (var file in directory.GetFiles())
            {
                file.Delete();
            }

            foreach (var subDirectory in directory.GetDirectories())
            {
                subDirectory.Delete(true);
            }
        }
    }
}
