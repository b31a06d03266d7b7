// Stand-in for Netcode for GameObjects' buffers and Unity.Collections' fixed strings (not their code):
// values written in order into a byte buffer, read back in the same order, throwing past the buffer's
// maximum size or its end.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }

    public struct FixedString128Bytes
    {
        private readonly string _s;

        /// <summary>Holds at most 125 bytes of UTF-8; a longer text is cut at a character's edge.</summary>
        public FixedString128Bytes(string s)
        {
            while (Encoding.UTF8.GetByteCount(s) > 125) s = s.Substring(0, s.Length - 1);
            _s = s;
        }

        public override string ToString() => _s ?? "";
    }
}

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        public struct ForPrimitives { }

        private readonly MemoryStream _ms;
        private readonly int _max;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _ms = new MemoryStream(size);
            _max = Math.Max(size, maxSize);
        }

        public byte[] ToArray() => _ms.ToArray();
        /// <summary>
        /// Dispose frees nothing in this stub; the real writer releases the native memory it
        /// allocated.
        /// </summary>
        public void Dispose() { }

        private void Put(ReadOnlySpan<byte> b)
        {
            if (_ms.Length + b.Length > _max) throw new OverflowException($"Writing past the end of the buffer ({_max} bytes).");
            _ms.Write(b);
        }

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            Span<byte> b = stackalloc byte[Unsafe.SizeOf<T>()];
            MemoryMarshal.Write(b, in value);
            Put(b);
        }

        public void WriteValueSafe(in Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        public void WriteValueSafe(in FixedString128Bytes value)
        {
            byte[] s = Encoding.UTF8.GetBytes(value.ToString());
            WriteValueSafe((byte)s.Length);
            Put(s);
        }
    }

    public struct FastBufferReader
    {
        private sealed class Cursor { public int Pos; }

        private readonly byte[] _data;
        private readonly Cursor _at;

        public FastBufferReader(byte[] data)
        {
            _data = data;
            _at = new Cursor();
        }

        private ReadOnlySpan<byte> Take(int n)
        {
            if (_at.Pos + n > _data.Length) throw new OverflowException("Reading past the end of the buffer.");
            _at.Pos += n;
            return new ReadOnlySpan<byte>(_data, _at.Pos - n, n);
        }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> =>
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }

        public void ReadValueSafe(out FixedString128Bytes value)
        {
            ReadValueSafe(out byte n);
            value = new FixedString128Bytes(Encoding.UTF8.GetString(Take(n)));
        }
    }
}
