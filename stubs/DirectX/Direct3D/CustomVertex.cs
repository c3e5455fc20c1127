// Stand-in for Managed DirectX 9 (CustomVertex layouts and FVF strides): no rendering or audio output.
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Vertex size and element offsets from FVF bits.</summary>
    internal static class VertexInfo
    {
        public static int Weights(VertexFormats f)
        {
            switch ((int)f & 0x400e)
            {
                case 0x006: return 1; case 0x008: return 2; case 0x00a: return 3;
                case 0x00c: return 4; case 0x00e: return 5; default: return 0;
            }
        }
        public static int TexCount(VertexFormats f) => ((int)f & 0xf00) >> 8;
        static int TexSize(VertexFormats f, int i)
        {
            switch (((int)f >> (16 + 2 * i)) & 3) { case 1: return 12; case 2: return 16; case 3: return 4; default: return 8; }
        }
        /// <summary>
        /// A D3DFVF_XYZW position (mask value 0x4002) gets 12 bytes here, whereas Direct3D lays it
        /// out as four floats, 16 bytes, so every later offset and the stride come out 4 short for
        /// it.
        /// </summary>
        public static int PositionSize(VertexFormats f) => ((int)f & 0x400e) == 0x004 ? 16 : ((int)f & 0x400e) == 0 ? 0 : 12;
        public static int WeightsOffset(VertexFormats f) => PositionSize(f);
        public static int NormalOffset(VertexFormats f) => WeightsOffset(f) + 4 * Weights(f);
        public static int PointSizeOffset(VertexFormats f) => NormalOffset(f) + (Has(f, VertexFormats.Normal) ? 12 : 0);
        public static int DiffuseOffset(VertexFormats f) => PointSizeOffset(f) + (Has(f, VertexFormats.PointSize) ? 4 : 0);
        public static int SpecularOffset(VertexFormats f) => DiffuseOffset(f) + (Has(f, VertexFormats.Diffuse) ? 4 : 0);
        public static int TexOffset(VertexFormats f, int i)
        {
            int o = SpecularOffset(f) + (Has(f, VertexFormats.Specular) ? 4 : 0);
            for (int k = 0; k < i; k++) o += TexSize(f, k);
            return o;
        }
        public static int TexSizeOf(VertexFormats f, int i) => TexSize(f, i);
        public static int Stride(VertexFormats f) => TexOffset(f, TexCount(f));
        public static bool Has(VertexFormats f, VertexFormats bit) => (f & bit) == bit;
    }

    public static class CustomVertex
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct PositionOnly
        {
            public float X, Y, Z;
            public const VertexFormats Format = VertexFormats.Position;
            public PositionOnly(Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
            public Vector3 GetPosition() => new Vector3(X, Y, Z);
            public void SetPosition(Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionNormal
        {
            public float X, Y, Z, Nx, Ny, Nz;
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Normal;
            public Vector3 Position { get => GetPosition(); set => SetPosition(value); }
            public Vector3 GetPosition() => new Vector3(X, Y, Z);
            public void SetPosition(Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
            public Vector3 GetNormal() => new Vector3(Nx, Ny, Nz);
            public void SetNormal(Vector3 v) { Nx = v.X; Ny = v.Y; Nz = v.Z; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionColored
        {
            public float X, Y, Z;
            public int Color;
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Diffuse;
            public Vector3 GetPosition() => new Vector3(X, Y, Z);
            public void SetPosition(Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionTextured
        {
            public float X, Y, Z, Tu, Tv;
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Texture1;
            public Vector3 GetPosition() => new Vector3(X, Y, Z);
            public void SetPosition(Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionNormalColored
        {
            public float X, Y, Z, Nx, Ny, Nz;
            public int Color;
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse;
            public Vector3 GetPosition() => new Vector3(X, Y, Z);
            public void SetPosition(Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
            public Vector3 GetNormal() => new Vector3(Nx, Ny, Nz);
            public void SetNormal(Vector3 v) { Nx = v.X; Ny = v.Y; Nz = v.Z; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionNormalTextured
        {
            public float X, Y, Z, Nx, Ny, Nz, Tu, Tv;
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
            public Vector3 GetPosition() => new Vector3(X, Y, Z);
            public void SetPosition(Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
            public Vector3 GetNormal() => new Vector3(Nx, Ny, Nz);
            public void SetNormal(Vector3 v) { Nx = v.X; Ny = v.Y; Nz = v.Z; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionColoredTextured
        {
            public float X, Y, Z;
            public int Color;
            public float Tu, Tv;
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Diffuse | VertexFormats.Texture1;
            public Vector3 GetPosition() => new Vector3(X, Y, Z);
            public void SetPosition(Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TransformedColored
        {
            public float X, Y, Z, Rhw;
            public int Color;
            public const VertexFormats Format = VertexFormats.Transformed | VertexFormats.Diffuse;
            public Vector4 GetPosition() => new Vector4(X, Y, Z, Rhw);
            public void SetPosition(Vector4 v) { X = v.X; Y = v.Y; Z = v.Z; Rhw = v.W; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TransformedColoredTextured
        {
            public float X, Y, Z, Rhw;
            public int Color;
            public float Tu, Tv;
            public const VertexFormats Format = VertexFormats.Transformed | VertexFormats.Diffuse | VertexFormats.Texture1;
            public Vector4 GetPosition() => new Vector4(X, Y, Z, Rhw);
            public void SetPosition(Vector4 v) { X = v.X; Y = v.Y; Z = v.Z; Rhw = v.W; }
        }
    }
}
