/*
 * Fills a log upload request from a log file: the file is gzip-compressed into memory, a SHA-256
 * hash of the compressed bytes becomes Checksum, and the compressed bytes become Data, both passed
 * through the given text encoder.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using BRASATEC.Web.CapiServices.Abstractions;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.IO.Compression;
    using System.Security.Cryptography;

    [ExcludeFromCodeCoverage]
    internal static class LogUploadRequestModelExtensions
    {
        public static void PackageDataAndChecksum(
            this LogUploadApiRequest model,
            ITextEncoder textEncoder,
            string logFilePath)
        {
            using (var sha256Hash = SHA256.Create())
            {
                // ReadWrite sharing lets the file open even while another writer still holds it.
                using (var inputLogStream = File.Open(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // The gzip stream is disposed before hashing so its final block is flushed
                        // into the memory stream; leaveOpen true keeps that stream usable
                        // afterwards.
                        using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
                        {
                            inputLogStream.CopyTo(gzipStream);
                        }

                        memoryStream.Position = 0;
                        var hashBytes = sha256Hash.ComputeHash(memoryStream);

                        model.Checksum = textEncoder.Encode(hashBytes);

                        memoryStream.Position = 0;
                        model.Data = textEncoder.Encode(memoryStream.ToArray());
                    }
                }
            }
        }
    }
}
