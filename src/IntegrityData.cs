/*
 * Checks a local file against the size and MD5 expected for its source URI. Size is compared
 * first, then the uppercase hex MD5 of the whole stream. A mismatch throws the matching
 * FileIntegrityException, while a missing expectation or any other error only logs a warning and
 * lets the file pass.
 */
using System;
using System.IO;

namespace Sylalix.Desktop.Host
{
    public class IntegrityData
    {
        public IntegrityData(Uri sourceUri, long? expectedFileSize, byte[] expectedChecksum)
        {
            SourceUri = sourceUri;
            ExpectedFileSize = expectedFileSize;
            ExpectedChecksum = expectedChecksum;
        }

        public Uri SourceUri { get; }
        public long? ExpectedFileSize { get; }
        public byte[] ExpectedChecksum { get; }

        public void EnsureIntegrity(FileStream fileStream)
        {
            var filePath = fileStream.Name;
            // Drops the query and fragment, so log messages show only the scheme, host and path of
            // the source.
            var fileSourcePath = SourceUri.GetLeftPart(UriPartial.Path);

            Serilog.Log.Debug($"Performing integrity check (File: \"{filePath}\").");

            try
            {
                if (ExpectedFileSize.HasValue)
                {
                    var expectedSize = ExpectedFileSize.Value;
                    var actualSize = fileStream.Length;

                    if (expectedSize != actualSize)
                    {
                        throw new FileSizeIntegrityException(filePath, expectedSize, actualSize);
                    }
                }
                else
                {
                    Serilog.Log.Warning($"Integrity check: Expected file size was not set (Uri: \"{fileSourcePath}\").");
                }

                if (ExpectedChecksum != null)
                {
                    var expectedChecksum = Md5Checksum.ConvertHashBytesToString(ExpectedChecksum);
                    // FromStream seeks back to the start when it can, so earlier reads do not
                    // shorten the hash; the stream is left at its end.
                    var actualChecksum = Md5Checksum.FromStream(fileStream);

                    if (expectedChecksum != actualChecksum)
                    {
                        throw new FileChecksumIntegrityException(filePath, expectedChecksum, actualChecksum);
                    }
                }
                else
                {
                    Serilog.Log.Warning(
                        $"Integrity check: Missing Md5 on source file, cannot validate package. (Uri: \"{fileSourcePath}\").");
                }
            }
            catch (FileIntegrityException)
            {
                // Rethrows mismatches so the general catch below cannot reduce them to a warning.
                throw;
            }
            catch (Exception exception)
            {
                Serilog.Log.Warning(exception, $"Integrity check failed (Uri: \"{fileSourcePath}\").");
            }
        }
    }
}
