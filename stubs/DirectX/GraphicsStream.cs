// Stand-in for Managed DirectX 9 (GraphicsStream, helpers): no rendering or audio output.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX
{
    /// <summary>A stream over bytes kept by a buffer (writes land in the buffer's own bytes).</summary>
    public class GraphicsStream : MemoryStream
    {
        internal readonly int Offset;   // where this stream starts in the bytes GetBuffer() returns
        internal GraphicsStream(byte[] data, int offset, int count) : base(data, offset, count, true, true) { Offset = offset; }
        internal GraphicsStream(byte[] data) : this(data, 0, data.Length) { }
        internal static GraphicsStream FromArray(Array a) => new GraphicsStream(Raw.ToBytes(a));

        /// <summary>Reads elements of the given type from the current position (ranks: element count, or one int per dimension).</summary>
        public Array Read(Type returnedDataType, params int[] ranks)
        {
            int count = 1;
            foreach (int r in ranks) count *= r;
            int size = Raw.SizeOf(returnedDataType);
            byte[] b = new byte[count * size];
            base.Read(b, 0, b.Length);
            Array a = ranks.Length > 1 ? Array.CreateInstance(returnedDataType, ranks) : Array.CreateInstance(returnedDataType, count);
            Raw.CopyToArray(b, 0, a);
            return a;
        }

        /// <summary>Writes a struct or an array of structs at the current position.</summary>
        public void Write(object value)
        {
            byte[] b = value is Array a ? Raw.ToBytes(a) : Raw.StructToBytes(value);
            base.Write(b, 0, b.Length);
        }
    }

    public static class DXHelp
    {
        public static int GetTypeSize(Type t) => Raw.SizeOf(t);
    }

    public class DirectXException : Exception
    {
        public DirectXException() { }
        public DirectXException(string message) : base(message) { }
        // The stand-in raises no DirectX error codes; these switches keep their calls.
        public static void IgnoreExceptions() { }
        public static void EnableExceptions() { }
    }

    /// <summary>Struct/array marshalling between typed arrays and raw bytes.</summary>
    internal static class Raw
    {
        public static int SizeOf(Type t) => t == typeof(bool) ? 4 : t == typeof(char) ? 2 : Marshal.SizeOf(t);

        public static byte[] ToBytes(Array a)
        {
            byte[] b = new byte[a.Length * SizeOf(a.GetType().GetElementType())];
            CopyFromArray(a, b, 0);
            return b;
        }

        public static byte[] StructToBytes(object v)
        {
            byte[] b = new byte[SizeOf(v.GetType())];
            GCHandle h = GCHandle.Alloc(b, GCHandleType.Pinned);
            try { Marshal.StructureToPtr(v, h.AddrOfPinnedObject(), false); } finally { h.Free(); }
            return b;
        }

        /// <summary>Copies the array's elements into dst at offset (as many as fit).</summary>
        public static void CopyFromArray(Array a, byte[] dst, int offset)
        {
            Type et = a.GetType().GetElementType();
            int n = Math.Min(a.Length * SizeOf(et), dst.Length - offset);
            if (n <= 0) return;
            if (et.IsPrimitive) { Buffer.BlockCopy(a, 0, dst, offset, n); return; }
            if (TryPin(a, out GCHandle h))
            {
                try { Marshal.Copy(h.AddrOfPinnedObject(), dst, offset, n); } finally { h.Free(); }
                return;
            }
            int size = SizeOf(et);
            GCHandle hd = GCHandle.Alloc(dst, GCHandleType.Pinned);
            try
            {
                IntPtr p = hd.AddrOfPinnedObject() + offset;
                int i = 0;
                foreach (object o in a)
                {
                    if ((i + 1) * size > n) break;
                    Marshal.StructureToPtr(o, p + i * size, false);
                    i++;
                }
            }
            finally { hd.Free(); }
        }

        /// <summary>Fills the array's elements from src at offset (as many as there are bytes).</summary>
        public static void CopyToArray(byte[] src, int offset, Array a)
        {
            Type et = a.GetType().GetElementType();
            int size = SizeOf(et);
            int n = Math.Min(a.Length * size, src.Length - offset);
            if (n <= 0) return;
            if (et.IsPrimitive) { Buffer.BlockCopy(src, offset, a, 0, n); return; }
            if (TryPin(a, out GCHandle h))
            {
                try { Marshal.Copy(src, offset, h.AddrOfPinnedObject(), n); } finally { h.Free(); }
                return;
            }
            GCHandle hs = GCHandle.Alloc(src, GCHandleType.Pinned);
            try
            {
                IntPtr p = hs.AddrOfPinnedObject() + offset;
                for (int i = 0; i < n / size; i++) a.SetValue(Marshal.PtrToStructure(p + i * size, et), i);
            }
            finally { hs.Free(); }
        }

        /// <summary>Pins arrays of blittable structs (their memory layout is the marshalled layout).</summary>
        static bool TryPin(Array a, out GCHandle h)
        {
            h = default(GCHandle);
            if (!Blittable(a.GetType().GetElementType())) return false;
            h = GCHandle.Alloc(a, GCHandleType.Pinned);
            return true;
        }

        static bool Blittable(Type t)
        {
            if (t.IsPrimitive) return t != typeof(bool) && t != typeof(char);
            if (!t.IsValueType || t.IsAutoLayout) return false;
            foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (!Blittable(f.FieldType)) return false;
            return true;
        }

        public static Array Slice(byte[] src, int offset, Type et, int count)
        {
            Array a = Array.CreateInstance(et, count);
            CopyToArray(src, offset, a);
            return a;
        }
    }
}
