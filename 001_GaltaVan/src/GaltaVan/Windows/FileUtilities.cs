using System;
using System.IO;

namespace GaltaVan.Windows
{
    public static class FileUtilities
    {
        /// <summary>
        /// Returns the full path of the file, creating its folder when asked; null when the path is
        /// not valid or its folder can't be created.
        /// </summary>
        public static string ValidateFilePath(string filePath, bool createFolder)
        {
            try
            {
                string fullPath = Path.GetFullPath(filePath);
                string folder = Path.GetDirectoryName(fullPath);
                if (createFolder && !string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return fullPath;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return null;
            }
        }
    }
}
