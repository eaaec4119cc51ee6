namespace SyviZa.Indexer
{
    internal static class DriveScanner
    {
        /// <summary>
        /// Brings a folder path into the form the indexer stores folders in: backslashes only, and no
        /// trailing backslash except on a drive root such as "c:\".
        /// </summary>
        public static string NormalizeDirectoryPath(string path)
        {
            path = path.Replace('/', '\\');
            while (path.Length > 3 && path.EndsWith("\\"))
                path = path.Substring(0, path.Length - 1);
            return path;
        }
    }
}
