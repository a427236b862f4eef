using System;
using System.Buffers.Binary;
using System.IO;

namespace OpenSubtitles
{
    public static class Hasher
    {
        private const int ChunkSize = 64 * 1024;

        /// <summary>
        /// The subtitle service's movie hash: the file's length plus the sums of its first and last
        /// 64 KiB read as little-endian 64-bit words, as 8 bytes, most significant first.
        /// </summary>
        public static byte[] ComputeMovieHash(Stream input)
        {
            var hash = (ulong)input.Length;
            var buffer = new byte[ChunkSize];

            input.Position = 0;
            hash += Sum(buffer, input.ReadAtLeast(buffer, ChunkSize, false));
            input.Position = Math.Max(0, input.Length - ChunkSize);
            hash += Sum(buffer, input.ReadAtLeast(buffer, ChunkSize, false));

            var result = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(result, hash);
            return result;
        }

        private static ulong Sum(byte[] buffer, int count)
        {
            ulong sum = 0;
            for (var i = 0; i + 8 <= count; i += 8)
            {
                sum += BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(i));
            }
            return sum;
        }
    }
}
