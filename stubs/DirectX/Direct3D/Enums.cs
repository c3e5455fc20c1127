// Stand-in for Managed DirectX 9 (Direct3D enumerations, real d3d9/d3dx9 values): no rendering or audio output.
using System;

namespace Microsoft.DirectX.Direct3D
{
    [Flags]
    public enum VertexFormats
    {
        None = 0, Position = 0x002, Transformed = 0x004, PositionBlend1 = 0x006, PositionBlend2 = 0x008,
        PositionBlend3 = 0x00a, PositionBlend4 = 0x00c, PositionMask = 0x400e,
        Normal = 0x010, PointSize = 0x020, Diffuse = 0x040, Specular = 0x080,
        Texture0 = 0x000, Texture1 = 0x100, TextureCountMask = 0xf00,
        LastBetaUByte4 = 0x1000,
    }

    public enum Blend { Zero = 1, One = 2, SourceAlpha = 5, InvSourceAlpha = 6 }
    public enum Pool { Default = 0, Managed = 1, SystemMemory = 2 }
    /// <summary>
    /// TriangleFan is not declared, although Direct3D has it, so code that draws triangle fans
    /// cannot be built against this stub.
    /// </summary>
    public enum PrimitiveType { PointList = 1, LineList = 2, LineStrip = 3, TriangleList = 4, TriangleStrip = 5 }
    [Flags] public enum LockFlags { None = 0, ReadOnly = 0x10, NoSystemLock = 0x800, Discard = 0x2000 }
    [Flags] public enum Filter { None = 1, Point = 2, Triangle = 4, Box = 5, Mirror = 0x70000 }

    [Flags]
    public enum MeshFlags
    {
        Use32Bit = 0x001, SimplifyVertex = 0x001, VbShare = 0x1000,
        SystemMemory = 0x110, Managed = 0x220, Dynamic = 0x880,
        OptimizeCompact = 0x01000000, OptimizeAttributeSort = 0x02000000, OptimizeVertexCache = 0x04000000,
        OptimizeStripReorder = 0x08000000, OptimizeIgnoreVerts = 0x10000000, OptimizeDoNotSplit = 0x20000000,
    }

    [Flags] public enum Usage { None = 0, RenderTarget = 1, WriteOnly = 8, Points = 0x40, Dynamic = 0x200, AutoGenerateMipMap = 0x400 }
    public enum Cull { None = 1, Clockwise = 2, CounterClockwise = 3 }
    public enum DeclarationType { Float1 = 0, Float2 = 1, Float3 = 2, Unused = 17 }
    public enum DeclarationMethod { Default = 0 }
    public enum DeclarationUsage { Position = 0, BlendWeight = 1, Normal = 3, TextureCoordinate = 5 }

    public enum Format { Unknown = 0, A8R8G8B8 = 21, X8R8G8B8 = 22, R5G6B5 = 23, A8B8G8R8 = 32, X8B8G8R8 = 33 }
    public enum DepthFormat { D32 = 71, D15S1 = 73, D24S8 = 75, D24X8 = 77, D24X4S4 = 79, D16 = 80 }
    public enum VertexBlend { Disable = 0, Tweening = 255, ZeroWeights = 256 }
    public enum DeviceType { Hardware = 1, Reference = 2, Software = 3 }
    public enum FillMode { WireFrame = 2, Solid = 3 }
    [Flags] public enum ClearFlags { Target = 1, ZBuffer = 2, Stencil = 4 }
    /// <summary>
    /// The library also has point lights. Only spot and directional lights can be named here.
    /// </summary>
    public enum LightType { Spot = 2, Directional = 3 }
    public enum ColorSource { Material = 0, Color1 = 1, Color2 = 2 }
    public enum MultiSampleType
    {
        None = 0, NonMaskable = 1, TwoSamples = 2, ThreeSamples = 3, FourSamples = 4, FiveSamples = 5, SixSamples = 6,
        SevenSamples = 7, EightSamples = 8, NineSamples = 9, TenSamples = 10, ElevenSamples = 11, TwelveSamples = 12,
        ThirteenSamples = 13, FourteenSamples = 14, FifteenSamples = 15, SixteenSamples = 16,
    }
    /// <summary>
    /// The library's FX enum has further options, but this stub declares only None. ShaderFlags,
    /// DrawTextFormat, WeldEpsilonsFlags and PresentFlag below are cut down to None in the same
    /// way, so code that passes any other member will not compile.
    /// </summary>
    [Flags] public enum FX { None = 0 }
    [Flags] public enum SpriteFlags { AlphaBlend = 16 }
    public enum Compare { LessEqual = 4, GreaterEqual = 7, Always = 8 }
    public enum XFileFormat { Binary = 0, Text = 1, Compressed = 2 }
    public enum StencilOperation { Keep = 1, Zero = 2, Increment = 7, Decrement = 8 }
    [Flags] public enum CreateFlags { PureDevice = 0x10, SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40, MixedVertexProcessing = 0x80 }
    public enum TextureFilter { Point = 1, Linear = 2 }
    public enum TextureArgument { Current = 1, TextureColor = 2 }
    [Flags] public enum ShaderFlags { None = 0 }
    public enum TextureOperation { Disable = 1, SelectArg1 = 2, Modulate = 4 }
    [Flags] public enum PresentInterval { Default = 0, One = 1, Immediate = unchecked((int)0x80000000) }
    public enum ShadeMode { Flat = 1, Gouraud = 2 }
    public enum TextureAddress { Wrap = 1 }
    [Flags] public enum DrawTextFormat { None = 0 }
    [Flags] public enum WeldEpsilonsFlags { None = 0 }
    public enum SwapEffect { Discard = 1 }
    public enum PlaybackType { Loop = 0, Once = 1, PingPong = 2 }
    [Flags] public enum PresentFlag { None = 0 }
}
