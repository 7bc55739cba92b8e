/*
 * Computes MD5 hashes of streams and formats hash bytes as uppercase hex without separators.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Sylalix.Desktop.Host
{
    public static class Md5Checksum
    {
        public static string FromStream(Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(stream);
                return ConvertHashBytesToString(hash);
            }
        }

        public static string ConvertHashBytesToString(byte[] hashBytes)
        {
            // BitConverter gives "1F-A0" for the bytes 0x1F and 0xA0; removing the hyphens leaves
            // "1FA0".
            return BitConverter.ToString(hashBytes).Replace("-", string.Empty);
        }
    }
}
