// Stand-in for the lz4net package (not served): the part of its LZ4 namespace
// that Storage.Mongo's Lz4 class uses, handing the work on to K4os.Compression.LZ4.Streams.
// Flush ends the LZ4 frame: Lz4.Compress reads the output after Flush and before Dispose.
using System;
using System.IO;
using K4os.Compression.LZ4.Streams;

namespace LZ4
{
    public enum LZ4StreamMode
    {
        Compress,
        Decompress
    }

    public class LZ4Stream : Stream
    {
        private readonly Stream _innerStream;
        private readonly Stream _inner;

        public LZ4Stream(Stream innerStream, LZ4StreamMode mode)
        {
            _innerStream = innerStream;
            _inner = mode == LZ4StreamMode.Compress
                ? K4os.Compression.LZ4.Streams.LZ4Stream.Encode(innerStream, leaveOpen: true)
                : K4os.Compression.LZ4.Streams.LZ4Stream.Decode(innerStream, leaveOpen: true);
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike lz4net, whose Flush only writes out the buffered block and keeps the stream open
        /// for more writes, this Flush disposes the encoder and so closes the frame for good.
        /// </summary>
        public override void Flush()
        {
            if (_inner.CanWrite)
                _inner.Dispose();
        }

        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
                _innerStream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
