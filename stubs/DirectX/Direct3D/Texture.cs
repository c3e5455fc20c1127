// Stand-in for Managed DirectX 9 (textures and surfaces as pixel arrays in memory): no rendering or audio output.
// Images load by content through System.Drawing (PNG, BMP, JPEG, GIF, TIFF) or the small DDS reader below.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    public abstract class BaseTexture : Resource
    {
        internal BaseTexture(Device device) : base(device) { }
        public abstract int LevelCount { get; }
    }

    public struct SurfaceDescription
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public Format Format { get; set; }
    }

    public class Surface : Resource
    {
        internal readonly Texture Owner; internal readonly int Level;
        internal Surface(Texture owner, int level) : base(owner.Device) { Owner = owner; Level = level; }
        public SurfaceDescription Description => Owner.GetLevelDescription(Level);
    }

    /// <summary>Levels of 32-bit ARGB pixels (row by row); other formats are kept as ARGB too.</summary>
    public class Texture : BaseTexture
    {
        readonly uint[][] levels;
        readonly int width, height;
        readonly Format format;

        public Texture(Device device, int width, int height, int numLevels, Usage usage, Format format, Pool pool) : base(device)
        {
            // A zero or negative width or height is raised to 1 here, whereas Direct3D fails to
            // create a texture with a zero dimension.
            this.width = Math.Max(1, width); this.height = Math.Max(1, height);
            this.format = format;
            int full = 1;
            for (int w = this.width, h = this.height; w > 1 || h > 1; w = Math.Max(1, w / 2), h = Math.Max(1, h / 2)) full++;
            // With AutoGenerateMipMap the whole chain is allocated and counted, so LevelCount
            // reports every level. Direct3D reports a level count of 1 for textures with that
            // usage.
            int n = numLevels <= 0 || (usage & Usage.AutoGenerateMipMap) != 0 ? full : Math.Min(numLevels, full);
            levels = new uint[n][];
            for (int i = 0; i < n; i++) levels[i] = new uint[LevelWidth(i) * LevelHeight(i)];
        }

        public Texture(Device device, Bitmap image, Usage usage, Pool pool)
            : this(device, image.Width, image.Height, 1, usage, Format.A8R8G8B8, pool) { TextureLoader.CopyPixels(image, levels[0]); }

        public static Texture FromBitmap(Device device, Bitmap image, Usage usage, Pool pool) => new Texture(device, image, usage, pool);

        int LevelWidth(int l) => Math.Max(1, width >> l);
        int LevelHeight(int l) => Math.Max(1, height >> l);
        public override int LevelCount => levels.Length;

        public SurfaceDescription GetLevelDescription(int level) =>
            new SurfaceDescription { Width = LevelWidth(level), Height = LevelHeight(level), Format = format };
        public Surface GetSurfaceLevel(int level) => new Surface(this, level);

        /// <summary>The level's pixels as an array of the given type shaped by ranks, filled byte for byte.</summary>
        public Array LockRectangle(Type typeLock, int level, LockFlags flags, params int[] ranks)
        {
            Array a = Array.CreateInstance(typeLock, ranks);
            // The array holds the stored ARGB words, packed at width times four bytes per row with
            // no pitch padding, whatever the texture's format. A Direct3D lock exposes the
            // format's own pixel layout and row pitch.
            Buffer.BlockCopy(levels[level], 0, a, 0, Math.Min(Buffer.ByteLength(a), levels[level].Length * 4));
            if ((flags & LockFlags.ReadOnly) == 0) { lockedArray = a; lockedLevel = level; }
            return a;
        }
        Array lockedArray; int lockedLevel;

        public void UnlockRectangle(int level)
        {
            if (lockedArray != null && lockedLevel == level)
            {
                Buffer.BlockCopy(lockedArray, 0, levels[level], 0, Math.Min(Buffer.ByteLength(lockedArray), levels[level].Length * 4));
                lockedArray = null;
                // Unlocking a level rebuilds every smaller level from it by 2×2 averaging,
                // whatever the usage. In Direct3D, the other levels of a texture without
                // AutoGenerateMipMap keep their own contents.
                for (int l = level + 1; l < levels.Length; l++) Downsample(l);
            }
        }

        internal uint[] Level0 => levels[0];
        internal void BuildMips() { for (int l = 1; l < levels.Length; l++) Downsample(l); }

        void Downsample(int l)
        {
            uint[] src = levels[l - 1], dst = levels[l];
            int sw = LevelWidth(l - 1), sh = LevelHeight(l - 1), dw = LevelWidth(l), dh = LevelHeight(l);
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                {
                    uint a = 0, r = 0, g = 0, b = 0, n = 0;
                    for (int yy = y * 2; yy < Math.Min(sh, y * 2 + 2); yy++)
                        for (int xx = x * 2; xx < Math.Min(sw, x * 2 + 2); xx++)
                        {
                            uint p = src[yy * sw + xx];
                            a += p >> 24; r += (p >> 16) & 255; g += (p >> 8) & 255; b += p & 255; n++;
                        }
                    dst[y * dw + x] = (a / n) << 24 | (r / n) << 16 | (g / n) << 8 | (b / n);
                }
        }
    }

    public static class TextureLoader
    {
        public static Texture FromFile(Device device, string srcFile) => FromStream(device, Open(srcFile));
        public static Texture FromFile(Device device, string srcFile, int width, int height, int mipLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey) =>
            FromStream(device, Open(srcFile), width, height, mipLevels, usage, format, pool, filter, mipFilter, colorKey);
        public static Texture FromStream(Device device, Stream stream) => FromStream(device, stream, -1, -1, 0, Usage.None, Format.Unknown, Pool.Managed, Filter.Triangle, Filter.Box, 0);

        /// <summary>Reads the image by content; width/height -1 or 0 keep the image's size, colorKey pixels become transparent black.</summary>
        public static Texture FromStream(Device device, Stream stream, int width, int height, int mipLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
        {
            Bitmap bmp = Decode(stream);
            try
            {
                // When no size is given, the image keeps its exact dimensions, while D3DX rounds
                // default dimensions up to powers of two.
                if (width > 0 && height > 0 && (width != bmp.Width || height != bmp.Height))
                {
                    Bitmap scaled = new Bitmap(bmp, width, height);
                    bmp.Dispose();
                    bmp = scaled;
                }
                Texture t = new Texture(device, bmp.Width, bmp.Height, mipLevels, usage, format == Format.Unknown ? Format.A8R8G8B8 : format, pool);
                CopyPixels(bmp, t.Level0);
                uint[] px = t.Level0;
                if (colorKey != 0)
                    for (int i = 0; i < px.Length; i++) if (px[i] == (uint)colorKey) px[i] = 0;
                if (format == Format.A8B8G8R8 || format == Format.X8B8G8R8)   // red and blue change places in these formats
                    for (int i = 0; i < px.Length; i++) px[i] = (px[i] & 0xFF00FF00) | (px[i] >> 16 & 0xFF) | (px[i] & 0xFF) << 16;
                // filter and mipFilter are never read. Resizing goes through the GDI+ Bitmap
                // constructor, and the smaller levels always come from 2×2 box averaging.
                t.BuildMips();
                return t;
            }
            finally { bmp.Dispose(); }
        }

        static Stream Open(string file)
        {
            using (FileStream fs = new FileStream(file.Replace('\\', '/'), FileMode.Open, FileAccess.Read))
            {
                MemoryStream ms = new MemoryStream();
                fs.CopyTo(ms);
                ms.Position = 0;
                return ms;
            }
        }

        static Bitmap Decode(Stream stream)
        {
            MemoryStream ms = new MemoryStream();
            if (stream.CanSeek && stream.Position == stream.Length) stream.Position = 0;   // a stream just written is read from its start
            stream.CopyTo(ms);
            byte[] b = ms.ToArray();
            if (b.Length >= 128 && b[0] == 'D' && b[1] == 'D' && b[2] == 'S' && b[3] == ' ') return Dds.Read(b);
            using (Image img = Image.FromStream(new MemoryStream(b))) return new Bitmap(img);
        }

        internal static void CopyPixels(Bitmap bmp, uint[] dst)
        {
            Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData bd = bmp.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] row = new int[bmp.Width];
                for (int y = 0; y < bmp.Height; y++)
                {
                    Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, bmp.Width);
                    Buffer.BlockCopy(row, 0, dst, y * bmp.Width * 4, bmp.Width * 4);
                }
            }
            finally { bmp.UnlockBits(bd); }
        }
    }

    /// <summary>DDS top level: 32/24-bit RGB(A) and DXT1/3/5.</summary>
    internal static class Dds
    {
        public static Bitmap Read(byte[] b)
        {
            int h = BitConverter.ToInt32(b, 12), w = BitConverter.ToInt32(b, 16);
            int pfFlags = BitConverter.ToInt32(b, 80), fourCC = BitConverter.ToInt32(b, 84), bits = BitConverter.ToInt32(b, 88);
            uint rMask = BitConverter.ToUInt32(b, 92), gMask = BitConverter.ToUInt32(b, 96), bMask = BitConverter.ToUInt32(b, 100), aMask = BitConverter.ToUInt32(b, 104);
            int[] px = new int[w * h];
            int o = 128;
            if ((pfFlags & 4) != 0)
            {
                int kind = fourCC == 0x31545844 ? 1 : fourCC == 0x33545844 ? 3 : fourCC == 0x35545844 ? 5 : 0;
                if (kind == 0) throw new InvalidDataException("DDS format not read by the stand-in");
                for (int by = 0; by < (h + 3) / 4; by++)
                    for (int bx = 0; bx < (w + 3) / 4; bx++)
                    {
                        ulong alpha = 0; byte[] a8 = null;
                        if (kind == 3) { alpha = BitConverter.ToUInt64(b, o); o += 8; }
                        if (kind == 5) { a8 = Alpha5(b, o); o += 8; }
                        int c0 = BitConverter.ToUInt16(b, o), c1 = BitConverter.ToUInt16(b, o + 2);
                        uint codes = BitConverter.ToUInt32(b, o + 4); o += 8;
                        int[] pal = Palette(c0, c1, kind == 1);
                        for (int i = 0; i < 16; i++)
                        {
                            int x = bx * 4 + i % 4, y = by * 4 + i / 4;
                            if (x >= w || y >= h) continue;
                            int c = pal[(codes >> (2 * i)) & 3];
                            if (kind == 3) c = (c & 0xFFFFFF) | (int)(((alpha >> (4 * i)) & 15) * 17) << 24;
                            if (kind == 5) c = (c & 0xFFFFFF) | a8[i] << 24;
                            px[y * w + x] = c;
                        }
                    }
            }
            else
            {
                int bpp = bits / 8;
                for (int i = 0; i < w * h; i++, o += bpp)
                {
                    uint v = bpp == 4 ? BitConverter.ToUInt32(b, o) : (uint)(b[o] | b[o + 1] << 8 | b[o + 2] << 16);
                    int a = aMask != 0 && (pfFlags & 1) != 0 ? Chan(v, aMask) : 255;
                    px[i] = a << 24 | Chan(v, rMask) << 16 | Chan(v, gMask) << 8 | Chan(v, bMask);
                }
            }
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++) Marshal.Copy(px, y * w, bd.Scan0 + y * bd.Stride, w);
            bmp.UnlockBits(bd);
            return bmp;
        }

        static int Chan(uint v, uint mask)
        {
            if (mask == 0) return 0;
            int shift = 0; while (((mask >> shift) & 1) == 0) shift++;
            uint max = mask >> shift;
            return (int)(((v & mask) >> shift) * 255 / max);
        }

        static int[] Palette(int c0, int c1, bool dxt1)
        {
            int[] p = new int[4];
            int R(int c) => (c >> 11 & 31) * 255 / 31;
            int G(int c) => (c >> 5 & 63) * 255 / 63;
            int B(int c) => (c & 31) * 255 / 31;
            int Mk(int r, int g, int bl, int a = 255) => a << 24 | r << 16 | g << 8 | bl;
            p[0] = Mk(R(c0), G(c0), B(c0)); p[1] = Mk(R(c1), G(c1), B(c1));
            if (c0 > c1 || !dxt1)
            {
                p[2] = Mk((2 * R(c0) + R(c1)) / 3, (2 * G(c0) + G(c1)) / 3, (2 * B(c0) + B(c1)) / 3);
                p[3] = Mk((R(c0) + 2 * R(c1)) / 3, (G(c0) + 2 * G(c1)) / 3, (B(c0) + 2 * B(c1)) / 3);
            }
            else { p[2] = Mk((R(c0) + R(c1)) / 2, (G(c0) + G(c1)) / 2, (B(c0) + B(c1)) / 2); p[3] = 0; }
            return p;
        }

        static byte[] Alpha5(byte[] b, int o)
        {
            int a0 = b[o], a1 = b[o + 1];
            ulong bitsA = 0; for (int i = 0; i < 6; i++) bitsA |= (ulong)b[o + 2 + i] << (8 * i);
            byte[] r = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                int k = (int)((bitsA >> (3 * i)) & 7);
                int v = k == 0 ? a0 : k == 1 ? a1 : a0 > a1 ? ((8 - k) * a0 + (k - 1) * a1) / 7 : k == 6 ? 0 : k == 7 ? 255 : ((6 - k) * a0 + (k - 1) * a1) / 5;
                r[i] = (byte)v;
            }
            return r;
        }
    }
}
