/*
 * Checks IntegrityData against a temporary file that holds five known bytes. A declared size or
 * MD5 that differs must throw the matching integrity exception, while a matching pair, or a pair
 * of nulls, must pass.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Sylalix.Desktop.Host;
using Xunit;

namespace Sylalix.Desktop.Host.Tests
{
    public class IntegrityDataTests
    {
        private static readonly byte[] Content = { 1, 2, 3, 4, 5 };
        private static readonly Uri Source = new Uri("http://127.0.0.1/download/Client.zip");

        [Fact]
        public void RejectsAWrongSizeOrChecksum()
        {
            var md5 = MD5.Create().ComputeHash(Content);
            var otherMd5 = MD5.Create().ComputeHash(new byte[] { 9 });

            // The declared length of 4 is checked against the five bytes written, while the MD5
            // matches, so only the size error is expected.
            WithFile(stream => Assert.Throws<FileSizeIntegrityException>(() => new IntegrityData(Source, 4, md5).EnsureIntegrity(stream)));
            // The length is right here, but the checksum is that of a single other byte, so only
            // the checksum error is expected.
            WithFile(stream => Assert.Throws<FileChecksumIntegrityException>(() => new IntegrityData(Source, Content.Length, otherMd5).EnsureIntegrity(stream)));
        }

        [Fact]
        public void PassesMatchingDataAndDataTheServerDidNotSend()
        {
            WithFile(stream => new IntegrityData(Source, Content.Length, MD5.Create().ComputeHash(Content)).EnsureIntegrity(stream));
            // Null size and null checksum are expected to pass without any exception.
            WithFile(stream => new IntegrityData(Source, null, null).EnsureIntegrity(stream));
        }

        private static void WithFile(Action<FileStream> check)
        {
            var path = Path.GetTempFileName();
            try
            {
                using (var stream = new FileStream(path, FileMode.Create))
                {
                    stream.Write(Content, 0, Content.Length);
                    // The stream is still open and sits after the written bytes when the check
                    // gets it.
                    check(stream);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
