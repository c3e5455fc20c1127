// Stand-in for Managed DirectX 9 (colour values, materials, geometry helpers): no rendering or audio output.
using System;
using System.Drawing;

namespace Microsoft.DirectX.Direct3D
{
    [Serializable]
    public struct ColorValue
    {
        public float Red { get; set; }
        public float Green { get; set; }
        public float Blue { get; set; }
        public float Alpha { get; set; }
        public ColorValue(float red, float green, float blue) : this(red, green, blue, 1f) { }
        public ColorValue(float red, float green, float blue, float alpha) { Red = red; Green = green; Blue = blue; Alpha = alpha; }
        public static ColorValue FromColor(Color c) => new ColorValue(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
        public Color ToColor() => Color.FromArgb(B(Alpha), B(Red), B(Green), B(Blue));
        public int ToArgb() => ToColor().ToArgb();
        static int B(float f) => (int)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 255f);
    }

    [Serializable]
    public struct Material
    {
        public ColorValue DiffuseColor, AmbientColor, SpecularColor, EmissiveColor;
        public float SpecularSharpness;
        public Color Diffuse { get => DiffuseColor.ToColor(); set => DiffuseColor = ColorValue.FromColor(value); }
        public Color Ambient { get => AmbientColor.ToColor(); set => AmbientColor = ColorValue.FromColor(value); }
        public Color Specular { get => SpecularColor.ToColor(); set => SpecularColor = ColorValue.FromColor(value); }
        public Color Emissive { get => EmissiveColor.ToColor(); set => EmissiveColor = ColorValue.FromColor(value); }
    }

    public static class ColorOperator
    {
        public static Color Lerp(Color a, Color b, float s) =>
            Color.FromArgb(L(a.A, b.A, s), L(a.R, b.R, s), L(a.G, b.G, s), L(a.B, b.B, s));
        static int L(int a, int b, float s) => Math.Max(0, Math.Min(255, (int)(a + (b - a) * s)));
    }

    public static class Geometry
    {
        public static float DegreeToRadian(float degree) => degree * (float)(Math.PI / 180.0);
        public static float RadianToDegree(float radian) => radian * (float)(180.0 / Math.PI);

        /// <summary>Bounding sphere of the positions in a vertex stream: centre = mean position, radius = farthest vertex.</summary>
        public static float ComputeBoundingSphere(GraphicsStream pointsFvf, int numVertices, VertexFormats vertexFormat, out Vector3 center)
        {
            int stride = VertexInfo.Stride(vertexFormat);
            byte[] data = pointsFvf.GetBuffer();
            int start = pointsFvf.Offset + (int)pointsFvf.Position;
            Vector3[] p = new Vector3[numVertices];
            Vector3 sum = Vector3.Empty;
            for (int i = 0; i < numVertices; i++)
            {
                int o = start + i * stride;
                p[i] = new Vector3(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8));
                sum += p[i];
            }
            center = numVertices > 0 ? sum * (1f / numVertices) : Vector3.Empty;
            float r = 0;
            foreach (Vector3 v in p) r = Math.Max(r, (v - center).Length());
            return r;
        }
    }
}
