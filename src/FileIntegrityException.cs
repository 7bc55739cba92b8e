using System;

namespace Sylalix.Desktop.Host
{
    /// <summary>
    /// Base of the errors that a downloaded file failed an integrity check.
    /// </summary>
    public class FileIntegrityException : Exception
    {
        public FileIntegrityException(string filePath)
        {
            FilePath = filePath;
        }

        /// <summary> The path of the file that failed the check. </summary>
        public string FilePath { get; }
    }
}
