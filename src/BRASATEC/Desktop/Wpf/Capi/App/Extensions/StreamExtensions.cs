/*
 * Reads fixed-size data from a stream: an eight-byte integer in a chosen byte order, and an exact
 * byte count copied into a new file. Both loop over ReadAsync because a single read may return
 * fewer bytes than asked. Both throw EndOfStreamException if the stream ends early. The copy
 * buffer size comes from the DownloadBufferSize app setting when it holds a positive integer, and
 * is otherwise 1 MB.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Extensions
{
    static class StreamExtensions
    {
        const int Int64ByteLength = 8;
        const int DefaultBufferSize = 1024 * 1024; // 1MB
        public static async Task<Int64> ReadInt64Async(this Stream stream, bool streamIsLittleEndian)
        {
            var buffer = new byte[Int64ByteLength];
            int bytesRead = 0;
            while (bytesRead < Int64ByteLength)
            {
                var read = await stream.ReadAsync(buffer, bytesRead, Int64ByteLength - bytesRead).ConfigureAwait(continueOnCapturedContext: false);
                if (read == 0)
                    throw new EndOfStreamException($"Reached the end of the {(nameof(stream))} before {Int64ByteLength} bytes were read.");
                bytesRead += read;
            }
            // Bytes are reversed only for a big-endian stream on a little-endian machine, so bytes
            // 00 00 00 00 00 00 00 01 read as 1.
            if (streamIsLittleEndian == false && BitConverter.IsLittleEndian)
            {
                buffer = buffer.Reverse().ToArray();
            }
            return BitConverter.ToInt64(buffer, 0);
        }

        public static async Task BufferedReadToFileAsync(this Stream stream, long length, string writeToPath)
        {
            int bufferSize = GetDownloadBufferSize();
            byte[] buffer = new byte[bufferSize];
            // File.Create replaces any existing file at writeToPath.
            using (FileStream fileStream = File.Create(writeToPath, DefaultBufferSize, FileOptions.Asynchronous))
            {
                long totalBytesRead = 0;
                while (totalBytesRead < length)
                {
                    // Each read is capped at the remaining count; for example, 2.5 MB with a 1 MB
                    // buffer reads 1, 1, then 0.5 MB, and the minimum never exceeds bufferSize, so
                    // it fits an int.
                    var bytesToRead = (int)Math.Min(length - totalBytesRead, bufferSize);
                    int bytesRead = await stream.ReadAsync(buffer, 0, bytesToRead).ConfigureAwait(continueOnCapturedContext: false);
                    if (bytesRead == 0)
                        throw new EndOfStreamException($"Reached the end of the {(nameof(stream))} before {length} bytes were read.");
                    await fileStream.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(continueOnCapturedContext: false);
                    totalBytesRead += bytesRead;
                }
            }
        }

        private static int GetDownloadBufferSize()
        {
            int bufferSize;
            // A missing, non-numeric, zero or negative setting falls back to 1 MB.
            if (int.TryParse(ConfigurationManager.AppSettings["DownloadBufferSize"], out bufferSize) && bufferSize > 0)
            {
                return bufferSize;
            }
            return DefaultBufferSize;
        }
    }
}
