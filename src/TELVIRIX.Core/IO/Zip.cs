/*
 * Unpacks a zip archive into a folder. When overwrite is false, a file that already exists makes
 * the extraction throw an IOException.
 */
using System.IO.Compression;

namespace TELVIRIX.Core.IO
{
    internal static class Zip
    {
        public static void Extract(string zipPath, string destinationDirPath, bool overwrite)
        {
            ZipFile.ExtractToDirectory(zipPath, destinationDirPath, overwrite);
        }
    }
}
