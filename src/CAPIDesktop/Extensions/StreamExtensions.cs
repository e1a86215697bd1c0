using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CAPIDesktop.Extensions
{
    public static class StreamExtensions
    {
        private const int int64ByteLength = sizeof(long);
        private const int defaultBufferLength = 4096;

        /// <summary>
        /// Reads a 64-bit (8 byte) integer from a stream, while respecting the stream's byte-ordering,
        /// and making the resulting integer native to the local system byte-ordering (Big vs. Little Endian).
        /// </summary>
        /// <param name="stream">stream to read</param>
        /// <param name="streamIsLittleEndian">true if the stream is known or natively little-ended</param>
        /// <returns>the 64-bit integer read from the stream</returns>
        /// <exception cref="EndOfStreamException">reached the end of the stream before reading the desired amount of bytes</exception>
        public static async Task<long> ReadInt64Async(this Stream stream, bool streamIsLittleEndian)
        {
            var buffer = new byte[int64ByteLength];

            var bytesRead = 0;
            // ReadAsync may return fewer bytes than requested, so reading repeats until all 8
            // bytes arrive. A return of 0 means the stream ended.
            while (bytesRead < int64ByteLength)
            {
                var justRead = await stream.ReadAsync(buffer, bytesRead, int64ByteLength - bytesRead).ConfigureAwait(false);
                if (justRead == 0)
                    throw new EndOfStreamException($"Reached the end of the {nameof(stream)} before {int64ByteLength} bytes were read.");
                bytesRead += justRead;
            }

            // Convert from un-native to native byte-ordering if needed
            if ((!streamIsLittleEndian) && BitConverter.IsLittleEndian)
                buffer = Enumerable.Reverse(buffer).ToArray();

            return BitConverter.ToInt64(buffer, 0);
        }

        /// <summary>
        /// Writes exactly length bytes in chunks of at most 4096, creating or overwriting the file.
        /// A length of 10000 reads 4096, 4096, then 1808; a length of 0 leaves an empty file. It
        /// throws if the stream ends early.
        /// </summary>
        public static async Task BufferedReadToFileAsync(this Stream stream, long length, string writeToPath)
        {
            using (var fileStream = File.Create(writeToPath, defaultBufferLength, FileOptions.Asynchronous))
            {
                var totalBytesRead = 0L;
                while (totalBytesRead < length)
                {
                    // The cast cannot overflow because the value is never above 4096.
                    var bufferLength = (int)Math.Min(length - totalBytesRead, defaultBufferLength);

                    // Read bufferLength amount of bytes from a stream into a byte buffer
                    int bytesRead = 0;
                    var buffer = new byte[bufferLength];
                    // Each chunk is filled completely before it is written, because a single read
                    // may return only part of it.
                    while (bytesRead < bufferLength)
                    {
                        var justRead = await stream.ReadAsync(buffer, bytesRead, bufferLength - bytesRead).ConfigureAwait(false);
                        if (justRead == 0)
                            throw new EndOfStreamException($"Reached the end of the {nameof(stream)} before {int64ByteLength} bytes were read.");
                        bytesRead += justRead;
                    }

                    // Write bufferLength amount of bytes from a stream into a output stream
                    await fileStream.WriteAsync(buffer, 0, bufferLength).ConfigureAwait(false);

                    totalBytesRead += bytesRead;
                }
            }
        }
    }
}
