// Stand-in for Managed DirectX 9 (effects, lines, sprites, fonts, render-to-surface, declarations):
// no rendering or audio output. Values and states set are kept; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Microsoft.DirectX.Direct3D
{
    public class EffectHandle
    {
        readonly string name;
        EffectHandle(string name) { this.name = name; }
        public static implicit operator EffectHandle(string name) => new EffectHandle(name);
        public override string ToString() => name;
        public override bool Equals(object o) => o is EffectHandle h && h.name == name;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    public class Include { }
    public class EffectPool { }

    /// <summary>An effect file: its text is read (so a missing file fails as in D3DX); parameter values are kept.</summary>
    public class Effect : Resource
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly string Source;
        Effect(Device device, string source) : base(device) { Source = source; }

        /// <summary>
        /// The file is only read, not compiled: HLSL errors that D3DX would report pass here, and
        /// the include, flags and pool are ignored.
        /// </summary>
        public static Effect FromFile(Device device, string sourceDataFile, Include includeFile, ShaderFlags flags, EffectPool pool) =>
            new Effect(device, File.ReadAllText(sourceDataFile.Replace('\\', '/')));

        public EffectHandle Technique { get; set; }
        /// <summary>
        /// Any name gives a handle, even one the effect does not define; D3DX returns no handle for
        /// an unknown technique.
        /// </summary>
        public EffectHandle GetTechnique(string name) => name;

        public void SetValue(EffectHandle parameter, object value) { values[parameter.ToString()] = value; }
        /// <summary>A value set on the effect, else the initial value the effect file declares for it.</summary>
        public int GetValueInteger(EffectHandle parameter)
        {
            if (values.TryGetValue(parameter.ToString(), out object v))
                return Convert.ToInt32(v);
            // Only an int declaration with a decimal literal initialiser is found; any other
            // initialiser gives 0 here, where D3DX returns the compiled initial value.
            var declared = System.Text.RegularExpressions.Regex.Match(Source, @"\bint\s+" + parameter + @"\s*=\s*(-?\d+)");
            return declared.Success ? int.Parse(declared.Groups[1].Value) : 0;
        }

        /// <summary>Starts the technique: one pass.</summary>
        public int Begin(FX flags) => 1;
        public void Pass(int pass) { }
        public void End() { }
    }

    public struct VertexElement
    {
        public short Stream, Offset;
        public DeclarationType DeclarationType;
        public DeclarationMethod DeclarationMethod;
        public DeclarationUsage DeclarationUsage;
        public byte UsageIndex;
        public VertexElement(short stream, short offset, DeclarationType declType, DeclarationMethod declMethod, DeclarationUsage declUsage, byte usageIndex)
        {
            Stream = stream; Offset = offset; DeclarationType = declType; DeclarationMethod = declMethod; DeclarationUsage = declUsage; UsageIndex = usageIndex;
        }
        public static readonly VertexElement VertexDeclarationEnd = new VertexElement(255, 0, DeclarationType.Unused, DeclarationMethod.Default, 0, 0);
    }

    public class VertexDeclaration : Resource
    {
        public VertexDeclaration(Device device, VertexElement[] elements) : base(device) { Elements = (VertexElement[])elements.Clone(); }
        internal VertexElement[] Elements { get; }
    }

    public class StateBlock : Resource
    {
        internal StateBlock(Device device) : base(device) { }
    }

    public class Line : IDisposable
    {
        public Line(Device device) { Device = device; }
        public Device Device { get; }
        public float Width { get; set; } = 1;
        public int Pattern { get; set; } = -1;
        public float PatternScale { get; set; } = 1;
        public void Begin() { }
        public void End() { }
        public void Draw(Vector2[] vertexList, int color) { }
        public void DrawTransform(Vector3[] vertexList, Matrix transform, int color) { }
        public void Dispose() { }
    }

    public class Sprite : IDisposable
    {
        public Sprite(Device device) { Device = device; }
        public Device Device { get; }
        public void Begin(SpriteFlags flags) { }
        public void Draw(Texture srcTexture, Rectangle srcRectangle, Vector3 center, Vector3 position, Color color) { }
        public void End() { }
        public void Dispose() { }
    }

    public class Font : IDisposable
    {
        public Font(Device device, System.Drawing.Font font) { Device = device; Description = font; }
        public Device Device { get; }
        internal System.Drawing.Font Description { get; }
        /// <summary>Draws nothing; returns the text height in pixels as D3DX does.</summary>
        public int DrawText(Sprite sprite, string text, Rectangle rect, DrawTextFormat format, Color color) => TextHeight(text);
        public int DrawText(Sprite sprite, string text, Rectangle rect, DrawTextFormat format, int color) => TextHeight(text);
        public int DrawText(Sprite sprite, string text, Point pos, Color color) => TextHeight(text);
        /// <summary>
        /// Line height times the count of '\n'-separated lines (a height of 16 and "a\nb" give 32);
        /// unlike D3DX, wrapping to the rectangle and the format flags are ignored.
        /// </summary>
        int TextHeight(string text) => Description.Height * Math.Max(1, (text ?? "").Split('\n').Length);
        public void Dispose() { }
    }

    /// <summary>Render target for thumbnails: scenes begin and end; the surface keeps its (blank) pixels.</summary>
    public class RenderToSurface : IDisposable
    {
        public RenderToSurface(Device device, int width, int height, Format format, bool depthStencil, DepthFormat depthStencilFormat)
        {
            Device = device; Width = width; Height = height;
        }
        public Device Device { get; }
        internal int Width { get; }
        internal int Height { get; }
        public void BeginScene(Surface surface) { }
        public void BeginScene(Surface surface, Viewport viewport) { }
        public void EndScene(Filter mipFilter) { }
        public void Dispose() { }
    }
}
