// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: the byte buffers every message is written to and read back from.
using System;
using System.IO;

namespace Mirror
{
    /// <summary>The codec slot for one type; GeneratedNetworkCode fills it at start.</summary>
    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    /// <summary>The decoder slot for one type; GeneratedNetworkCode fills it at start.</summary>
    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    /// <summary>A growing byte buffer that values are appended to.</summary>
    public class NetworkWriter
    {
        private byte[] _buffer = new byte[64];
        private int _position;

        /// <summary>The next <paramref name="count"/> bytes, for the caller to fill.</summary>
        internal Span<byte> Take(int count)
        {
            if (_position + count > _buffer.Length)
            {
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _position + count));
            }
            _position += count;
            return _buffer.AsSpan(_position - count, count);
        }

        /// <summary>Writes a value through its registered slot.</summary>
        internal void Write<T>(T value) =>
            (Writer<T>.write ?? throw new InvalidOperationException($"No writer registered for {typeof(T)}"))(this, value);

        internal byte[] ToArray() => _buffer[.._position];
    }

    /// <summary>Reads values back, in order, from a byte segment.</summary>
    public class NetworkReader
    {
        private readonly ArraySegment<byte> _data;
        private int _position;

        internal NetworkReader(ArraySegment<byte> data) => _data = data;

        private int Remaining => _data.Count - _position;

        /// <summary>The next <paramref name="count"/> bytes as a slice of the buffer.</summary>
        internal ArraySegment<byte> Take(int count)
        {
            if (count < 0 || count > Remaining)
            {
                throw new EndOfStreamException($"Read of {count} bytes with {Remaining} left");
            }
            _position += count;
            return _data.Slice(_position - count, count);
        }

        /// <summary>Reads a value through its registered slot.</summary>
        internal T Read<T>() =>
            (Reader<T>.read ?? throw new InvalidOperationException($"No reader registered for {typeof(T)}"))(this);
    }
}
