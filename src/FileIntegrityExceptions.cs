/*
 * Two FileIntegrityException subtypes report which integrity check a file failed, carrying the
 * expected and actual values and building Message from them.
 */
namespace Sylalix.Desktop.Host
{
    public class FileSizeIntegrityException : FileIntegrityException
    {
        public FileSizeIntegrityException(string filePath, long expectedSize, long actualSize) : base(filePath)
        {
            ExpectedSize = expectedSize;
            ActualSize = actualSize;
        }

        public long ExpectedSize { get; }
        public long ActualSize { get; }

        public override string Message
        {
            get
            {
                // N0 formats with the culture's group separators and no decimals, so 1234567 shows
                // as "1,234,567" under an English culture.
                return $"The file \"{FilePath}\" did not have the correct size. Expected {ExpectedSize:N0} bytes but was {ActualSize:N0}.";
            }
        }
    }

    public class FileChecksumIntegrityException : FileIntegrityException
    {
        public FileChecksumIntegrityException(string filePath, string expectedChecksum, string actualChecksum) : base(filePath)
        {
            ExpectedChecksum = expectedChecksum;
            ActualChecksum = actualChecksum;
        }

        public string ExpectedChecksum { get; }
        public string ActualChecksum { get; }

        public override string Message
        {
            get
            {
                // IntegrityData passes both checksums as the uppercase hex strings made by
                // Md5Checksum.
                return $"The file \"{FilePath}\" did not have the correct checksum. Expected \"{ExpectedChecksum}\" but was \"{ActualChecksum}\".";
            }
        }
    }
}
