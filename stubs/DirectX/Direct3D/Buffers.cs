// Stand-in for Managed DirectX 9 (vertex and index buffers kept in memory): no rendering or audio output.
// Locks hand out copies (typed arrays or a GraphicsStream over the bytes); typed copies are written back on Unlock.
using System;
using System.Collections.Generic;

namespace Microsoft.DirectX.Direct3D
{
    public abstract class Resource : IDisposable
    {
        internal Resource(Device device) { Device = device; }
        public Device Device { get; }
        public bool Disposed { get; private set; }
        public virtual void Dispose()
        {
            Disposed = true;
            if (Device != null && onReset != null) Device.DeviceReset -= onReset;
        }

        EventHandler onReset;
        /// <summary>Default-pool resources are recreated when their device resets; MDX then raises their Created event.</summary>
        internal void RecreatedOnReset(Action created)
        {
            if (Device == null) return;
            onReset = (s, e) => created();
            Device.DeviceReset += onReset;
        }
    }

    /// <summary>Bytes of a buffer and the typed arrays handed out by Lock, written back on Unlock.</summary>
    internal class BufferBytes
    {
        public byte[] Data;
        public readonly Type ElementType;   // type given at creation (null: raw bytes or FVF vertices)
        readonly List<KeyValuePair<int, Array>> locked = new List<KeyValuePair<int, Array>>();

        public BufferBytes(byte[] data, Type elementType) { Data = data; ElementType = elementType; }

        public GraphicsStream LockStream(int offset, int size)
        {
            if (size <= 0 || offset + size > Data.Length) size = Data.Length - offset;
            return new GraphicsStream(Data, offset, size);
        }

        public Array LockArray(int offset, Type type, LockFlags flags, int[] ranks)
        {
            int count = 1;
            if (ranks == null || ranks.Length == 0) count = (Data.Length - offset) / Raw.SizeOf(type);
            else foreach (int r in ranks) count *= r;
            Array a = Raw.Slice(Data, offset, type, count);
            if ((flags & LockFlags.ReadOnly) == 0) locked.Add(new KeyValuePair<int, Array>(offset, a));
            return a;
        }

        public void SetData(object data, int offset)
        {
            if (data is Array a) Raw.CopyFromArray(a, Data, offset);
            else
            {
                byte[] b = Raw.StructToBytes(data);
                Buffer.BlockCopy(b, 0, Data, offset, Math.Min(b.Length, Data.Length - offset));
            }
        }

        public void Unlock()
        {
            foreach (var l in locked) Raw.CopyFromArray(l.Value, Data, l.Key);
            locked.Clear();
        }
    }

    public class VertexBuffer : Resource
    {
        internal readonly BufferBytes Bytes;

        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool) : base(device)
        {
            // Usage, the vertex format and any pool other than Default are ignored in this stub,
            // which only allocates a managed byte array sized from the vertex type; Managed
            // DirectX creates a real Direct3D buffer on the device.
            Bytes = new BufferBytes(new byte[numVerts * Raw.SizeOf(typeVertexType)], typeVertexType);
            if (pool == Pool.Default) RecreatedOnReset(() => Created?.Invoke(this, EventArgs.Empty));
        }

        public VertexBuffer(Device device, int sizeOfBufferInBytes, Usage usage, VertexFormats vertexFormat, Pool pool) : base(device)
        {
            Bytes = new BufferBytes(new byte[sizeOfBufferInBytes], null);
            if (pool == Pool.Default) RecreatedOnReset(() => Created?.Invoke(this, EventArgs.Empty));
        }

        internal VertexBuffer(Device device, byte[] data, VertexFormats vertexFormat) : base(device)
        {
            Bytes = new BufferBytes(data, null);
        }

        public event EventHandler Created;

        /// <summary>
        /// The lock flags are ignored in this stub and the stream covers the managed byte array; in
        /// Managed DirectX they are passed to Direct3D, where Discard or NoOverwrite change what
        /// memory the lock returns.
        /// </summary>
        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags) => Bytes.LockStream(offsetToLock, sizeToLock);
        public Array Lock(int offsetToLock, Type typeVertex, LockFlags flags, params int[] ranks) => Bytes.LockArray(offsetToLock, typeVertex, flags, ranks);
        public Array Lock(int offsetToLock, LockFlags flags) => Bytes.LockArray(offsetToLock, Bytes.ElementType, flags, null);
        public void SetData(object data, int lockAtOffset, LockFlags flags) { Bytes.SetData(data, lockAtOffset); }
        public void Unlock() { Bytes.Unlock(); }
    }

    public class IndexBuffer : Resource
    {
        internal readonly BufferBytes Bytes;

        public IndexBuffer(Type typeIndexType, int numberIndices, Device device, Usage usage, Pool pool) : base(device)
        {
            Bytes = new BufferBytes(new byte[numberIndices * Raw.SizeOf(typeIndexType)], typeIndexType);
            Is16Bit = Raw.SizeOf(typeIndexType) == 2;
            if (pool == Pool.Default) RecreatedOnReset(() => Created?.Invoke(this, EventArgs.Empty));
        }

        internal IndexBuffer(Device device, byte[] data, bool sixteenBit) : base(device)
        {
            Bytes = new BufferBytes(data, sixteenBit ? typeof(short) : typeof(int));
            Is16Bit = sixteenBit;
        }

        internal bool Is16Bit { get; }
        public event EventHandler Created;

        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags) => Bytes.LockStream(offsetToLock, sizeToLock);
        public Array Lock(int offsetToLock, Type typeIndex, LockFlags flags, params int[] ranks) => Bytes.LockArray(offsetToLock, typeIndex, flags, ranks);
        public Array Lock(int offsetToLock, LockFlags flags) => Bytes.LockArray(offsetToLock, Bytes.ElementType, flags, null);
        public void SetData(object data, int lockAtOffset, LockFlags flags) { Bytes.SetData(data, lockAtOffset); }
        public void Unlock() { Bytes.Unlock(); }

        internal int[] ReadIndices()
        {
            byte[] d = Bytes.Data;
            int n = d.Length / (Is16Bit ? 2 : 4);
            int[] r = new int[n];
            for (int i = 0; i < n; i++) r[i] = Is16Bit ? BitConverter.ToUInt16(d, i * 2) : BitConverter.ToInt32(d, i * 4);
            return r;
        }
        internal static byte[] IndexBytes(int[] indices, bool sixteenBit)
        {
            byte[] d = new byte[indices.Length * (sixteenBit ? 2 : 4)];
            for (int i = 0; i < indices.Length; i++)
                if (sixteenBit) { d[i * 2] = (byte)indices[i]; d[i * 2 + 1] = (byte)(indices[i] >> 8); }
                else Buffer.BlockCopy(BitConverter.GetBytes(indices[i]), 0, d, i * 4, 4);
            return d;
        }
    }
}
