/*
 * Compresses a whole byte array into LZ4 stream format and back, with each call working entirely
 * through in-memory streams and returning a new array.
 */
using System.IO;
using LZ4;

namespace Storage.Mongo
{
    public class Lz4
    {
        public byte[] Compress(byte[] data)
        {
            using (var stream = new MemoryStream())
            {
                using (var compressor = new LZ4Stream(stream, LZ4StreamMode.Compress))
                {
                    compressor.Write(data, 0, data.Length);
                    compressor.Flush();
                    // The array is copied after Flush has written the buffered block into the
                    // memory stream, while the compressor is still open.
                    return stream.ToArray();
                }
            }
        }

        public byte[] Decompress(byte[] data)
        {
            using (var stream = new MemoryStream())
            {
                using (var memoryStream = new MemoryStream(data))
                {
                    using (var decompressor = new LZ4Stream(memoryStream, LZ4StreamMode.Decompress))
                    {
                        // CopyTo keeps reading decompressed bytes until the compressed input is
                        // used up.
                        decompressor.CopyTo(stream);
                        return stream.ToArray();
                    }
                }
            }
        }
    }
}
