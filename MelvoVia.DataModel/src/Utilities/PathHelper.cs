using System.IO;

namespace MelvoVia.Utilities
{
    public static class PathHelper
    {
        /// <summary>
        /// Shortens a path for display to at most maxLength characters, keeping its root and the
        /// file name and putting "..." in place of the folders left out, e.g. C:\...\folder\file.
        /// </summary>
        public static string ShortenPath(string path, int maxLength)
        {
            if (path == null || path.Length <= maxLength)
                return path;

            string root = Path.GetPathRoot(path) ?? "";
            string fileName = Path.GetFileName(path);
            string rest = path.Substring(root.Length, path.Length - root.Length - fileName.Length);
            string prefix = root + "...";

            // Whole folders are dropped from the front until the rest fits.
            while (rest.Length > 0 && prefix.Length + rest.Length + fileName.Length > maxLength)
            {
                int next = rest.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, 1);
                rest = next < 0 ? "" : rest.Substring(next);
            }

            string result = prefix + (rest.Length > 0 ? rest : Path.DirectorySeparatorChar.ToString()) + fileName;
            return result.Length <= maxLength ? result : "..." + path.Substring(path.Length - maxLength + 3);
        }
    }
}
