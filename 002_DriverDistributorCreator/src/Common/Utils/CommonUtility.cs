using System.IO;

namespace DriverDistributor.Common.Utils
{
    public static class CommonUtility
    {
        /// <summary>
        /// Deletes the file if it is there.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Deletes the folder if it is there, with its content when recursive.
        /// </summary>
        public static void DeleteDirectory(string path, bool recursive)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive);
            }
        }
    }
}
