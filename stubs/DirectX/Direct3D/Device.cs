// Stand-in for Managed DirectX 9 (Direct3D device and its state): no rendering or audio output.
// Draw calls, Clear and Present keep no pixels; every state the program sets is kept and read back.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public class Device : IDisposable
    {
        PresentParameters presentParams;
        readonly Caps caps = new Caps();
        readonly Control window;

        /// <summary>
        /// The adapter, device type and behaviour flags are ignored and nothing is checked against
        /// the hardware, whereas MDX throws when Direct3D cannot create the requested device; only
        /// the first PresentParameters is used.
        /// </summary>
        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
            window = renderWindow;
            presentParams = Sized(presentationParameters.Length > 0 ? presentationParameters[0] : new PresentParameters());
            DisplayMode = Manager.Adapters[0].CurrentDisplayMode;
            if (window != null) window.Resize += WindowResized;
        }

        /// <summary>A copy of the parameters; a zero back buffer size takes the window's client size, as D3D does.</summary>
        PresentParameters Sized(PresentParameters p)
        {
            p = p.Clone();
            if (p.BackBufferWidth == 0 && window != null) p.BackBufferWidth = Math.Max(1, window.ClientSize.Width);
            if (p.BackBufferHeight == 0 && window != null) p.BackBufferHeight = Math.Max(1, window.ClientSize.Height);
            return p;
        }

        /// <summary>As MDX: a resized window raises DeviceResizing and, unless cancelled, resets the device to the new size.</summary>
        void WindowResized(object sender, EventArgs e)
        {
            if (Disposed || !presentParams.Windowed || window.ClientSize.Width == 0 || window.ClientSize.Height == 0) return;
            CancelEventArgs args = new CancelEventArgs();
            DeviceResizing?.Invoke(this, args);
            if (args.Cancel) return;
            PresentParameters p = presentParams.Clone();
            p.BackBufferWidth = window.ClientSize.Width;
            p.BackBufferHeight = window.ClientSize.Height;
            Reset(p);
        }

        public RenderStates RenderState { get; } = new RenderStates();
        public Transforms Transform { get; } = new Transforms();
        public LightsCollection Lights { get; } = new LightsCollection();
        public SamplerStates SamplerState { get; } = new SamplerStates();
        public TextureStates TextureState { get; } = new TextureStates();
        public Material Material { get; set; }
        public VertexFormats VertexFormat { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public IndexBuffer Indices { get; set; }
        public Caps DeviceCaps => caps;
        public DisplayMode DisplayMode { get; }
        public PresentParameters PresentationParameters => presentParams;
        public bool Disposed { get; private set; }

        public event EventHandler Disposing;
        public event EventHandler DeviceReset;
        public event EventHandler DeviceLost;
        public event CancelEventHandler DeviceResizing;

        /// <summary>
        /// Texture and stream bindings are dropped here rather than kept, unlike the state set
        /// through the other members of this device.
        /// </summary>
        public void SetTexture(int stage, BaseTexture texture) { }
        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes) { }
        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes, int stride) { }

        // Drawing: nothing is rasterised.
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) { }
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primCount) { }
        public void DrawUserPrimitives(PrimitiveType primitiveType, int primitiveCount, object vertexStreamZeroData) { }
        public void DrawIndexedUserPrimitives(PrimitiveType primitiveType, int minVertexIndex, int numVertexIndices, int primitiveCount, object indexData, bool sixteenBitIndices, object vertexStreamZeroData) { }
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil) { }
        public void BeginScene() { }
        public void EndScene() { }
        public void Present() { }
        /// <summary>
        /// This device is never lost: the result stays true until Dispose and nothing is thrown,
        /// whereas on MDX a lost device is reported here.
        /// </summary>
        public bool TestCooperativeLevel() => !Disposed;
        public void SetCursor(Cursor cursor, bool addWatermark) { }
        public void ShowCursor(bool show) { }

        public void Reset(params PresentParameters[] presentationParameters)
        {
            DeviceLost?.Invoke(this, EventArgs.Empty);
            if (presentationParameters.Length > 0) presentParams = Sized(presentationParameters[0]);
            DeviceReset?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposing?.Invoke(this, EventArgs.Empty);
            if (window != null) window.Resize -= WindowResized;
            Disposed = true;
        }
    }

    public class BehaviorFlags
    {
        readonly CreateFlags flags;
        public BehaviorFlags(CreateFlags flags) { this.flags = flags; }
        public bool HardwareVertexProcessing => (flags & CreateFlags.HardwareVertexProcessing) != 0;
        public bool SoftwareVertexProcessing => (flags & CreateFlags.SoftwareVertexProcessing) != 0;
        public bool MixedVertexProcessing => (flags & CreateFlags.MixedVertexProcessing) != 0;
        public bool PureDevice => (flags & CreateFlags.PureDevice) != 0;
    }

    public class PresentParameters
    {
        public int BackBufferWidth, BackBufferHeight, BackBufferCount, MultiSampleQuality, FullScreenRefreshRateInHz;
        public Format BackBufferFormat;
        public MultiSampleType MultiSample;
        public SwapEffect SwapEffect = SwapEffect.Discard;
        public bool Windowed, EnableAutoDepthStencil, ForceNoMultiThreadedFlag;
        public DepthFormat AutoDepthStencilFormat;
        public PresentFlag PresentFlag;
        public PresentInterval PresentationInterval;
        public Control DeviceWindow;
        internal PresentParameters Clone() => (PresentParameters)MemberwiseClone();
    }

    public struct DisplayMode
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int RefreshRate { get; set; }
        public Format Format { get; set; }
    }

    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinZ { get; set; }
        public float MaxZ { get; set; }
    }

    /// <summary>The adapters: one, showing the screen's size in 32-bit colour.</summary>
    public static class Manager
    {
        public static AdapterListCollection Adapters { get; } = new AdapterListCollection();
        /// <summary>
        /// Gives the same fixed capabilities for any adapter and device type; MDX reads them from
        /// the installed hardware.
        /// </summary>
        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType) => new Caps();
    }

    public class AdapterListCollection : System.Collections.IEnumerable
    {
        /// <summary>
        /// Exactly one adapter, whatever the machine has; MDX lists every adapter Direct3D finds.
        /// </summary>
        readonly AdapterInformation[] list = { new AdapterInformation(0) };
        public AdapterInformation this[int index] => list[index];
        public int Count => list.Length;
        public System.Collections.IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class AdapterInformation
    {
        internal AdapterInformation(int adapter) { Adapter = adapter; }
        public int Adapter { get; }
        public AdapterDetails Information => new AdapterDetails { Description = "Direct3D stand-in (no rendering)" };
        public DisplayMode CurrentDisplayMode
        {
            get
            {
                Rectangle b = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.Bounds : new Rectangle(0, 0, 1024, 768);
                // The refresh rate is always 60 and the format always X8R8G8B8, while MDX reports
                // the display's actual mode; with no primary screen the size falls back to 1024 by
                // 768.
                return new DisplayMode { Width = b.Width, Height = b.Height, RefreshRate = 60, Format = Format.X8R8G8B8 };
            }
        }
    }

    public struct AdapterDetails
    {
        public string Description { get; set; }
    }

    /// <summary>Device capabilities: generous, so the programs take their full (indexed skinning, 32-bit index) paths.</summary>
    public class Caps
    {
        public int MaxVertexIndex => 0xFFFFFF;
        public int MaxPrimitiveCount => 0xFFFFF;
        public int MaxVertexBlendMatrices => 4;
        public int MaxVertexBlendMatrixIndex => 255;
        public int MaxActiveLights => 8;
        public Version VertexShaderVersion => new Version(3, 0);
        public ComparisonCaps AlphaCompareCaps => new ComparisonCaps();
        public TextureCaps TextureCaps => new TextureCaps();
        public BlendCaps SourceBlendCaps => new BlendCaps();
        public BlendCaps DestinationBlendCaps => new BlendCaps();
        public StencilCaps StencilCaps => new StencilCaps();
        public VertexProcessingCaps VertexProcessingCaps => new VertexProcessingCaps();
        public PrimitiveMiscCaps PrimitiveMiscCaps => new PrimitiveMiscCaps();
        public DeviceCaps DeviceCaps => new DeviceCaps();
    }
    public struct ComparisonCaps { public bool SupportsGreaterEqual => true; }
    public struct TextureCaps { public bool SupportsAlpha => true; public bool SupportsAlphaPalette => true; }
    public struct BlendCaps { public bool SupportsOne => true; }
    public struct StencilCaps { public bool SupportsTwoSided => true; }
    public struct VertexProcessingCaps { public bool SupportsDirectionalLights => true; }
    public struct PrimitiveMiscCaps { public bool IsNullReference => false; }
    public struct DeviceCaps { public bool SupportsHardwareTransformAndLight => true; public bool SupportsPureDevice => true; }

    public class DeviceLostException : DirectXException { }
    public class DeviceNotResetException : DirectXException { }

    public class RenderStates
    {
        /// <summary>
        /// ColorVertex starts false here, while Direct3D 9 defaults that state to true.
        /// </summary>
        public bool AlphaBlendEnable, SpecularEnable, AlphaTestEnable, IndexedVertexBlendEnable, ColorVertex, StencilEnable,
            TwoSidedStencilMode, NormalizeNormals, DitherEnable;
        public bool Lighting = true, ZBufferWriteEnable = true, FogEnable;
        /// <summary>
        /// Starts true whatever the present parameters say; Direct3D 9 enables the depth test by
        /// default only when the device was created with an automatic depth stencil.
        /// </summary>
        public bool ZBufferEnable = true;
        public Blend SourceBlend = Blend.One, DestinationBlend = Blend.Zero;
        public VertexBlend VertexBlend;
        public int ReferenceAlpha, ReferenceStencil, StencilMask = -1, StencilWriteMask = -1, TextureFactor = -1;
        public Compare AlphaFunction = Compare.Always, StencilFunction = Compare.Always, CounterClockwiseStencilFunction = Compare.Always;
        public ColorSource DiffuseMaterialSource = ColorSource.Color1, AmbientMaterialSource = ColorSource.Material,
            SpecularMaterialSource = ColorSource.Color2, EmissiveMaterialSource = ColorSource.Material;
        public StencilOperation StencilPass = StencilOperation.Keep, StencilFail = StencilOperation.Keep, StencilZBufferFail = StencilOperation.Keep,
            CounterClockwiseStencilPass = StencilOperation.Keep, CounterClockwiseStencilFail = StencilOperation.Keep, CounterClockwiseStencilZBufferFail = StencilOperation.Keep;
        public ShadeMode ShadeMode = ShadeMode.Gouraud;
        public Cull CullMode = Cull.CounterClockwise;
        public FillMode FillMode = FillMode.Solid;
        public Color Ambient = Color.FromArgb(0);
        public float TweenFactor;
    }

    public class Transforms
    {
        readonly Matrix[] world = new Matrix[256];
        public Transforms() { for (int i = 0; i < world.Length; i++) world[i] = Matrix.Identity; }
        public Matrix World { get => world[0]; set => world[0] = value; }
        public Matrix View { get; set; } = Matrix.Identity;
        public Matrix Projection { get; set; } = Matrix.Identity;
        public void SetWorldMatrixByIndex(int index, Matrix m) { world[index] = m; }
    }

    public class LightsCollection
    {
        /// <summary>
        /// Only light indices 0 to 7 exist here, so a larger index throws IndexOutOfRangeException,
        /// while Direct3D 9 accepts any light index.
        /// </summary>
        readonly Light[] lights = new Light[8];
        public Light this[int index] => lights[index] ?? (lights[index] = new Light());
        public int Count => lights.Length;
    }

    public class Light
    {
        public LightType Type { get; set; } = LightType.Directional;
        public ColorValue DiffuseColor { get; set; } = new ColorValue(1, 1, 1);
        public ColorValue SpecularColor { get; set; }
        public ColorValue AmbientColor { get; set; }
        public Color Diffuse { get => DiffuseColor.ToColor(); set => DiffuseColor = ColorValue.FromColor(value); }
        public Color Specular { get => SpecularColor.ToColor(); set => SpecularColor = ColorValue.FromColor(value); }
        public Color Ambient { get => AmbientColor.ToColor(); set => AmbientColor = ColorValue.FromColor(value); }
        public Vector3 Position { get; set; }
        public Vector3 Direction { get; set; } = new Vector3(0, 0, 1);
        public float Range { get; set; }
        public float Falloff { get; set; }
        public float Attenuation0 { get; set; }
        public float Attenuation1 { get; set; }
        public float Attenuation2 { get; set; }
        public float InnerConeAngle { get; set; }
        public float OuterConeAngle { get; set; }
        public bool Enabled { get; set; }
        public bool Deferred { get; set; }
        public void Commit() { }
        public void Update() { }
    }

    public class SamplerStates
    {
        readonly Sampler[] s = new Sampler[16];
        public Sampler this[int index] => s[index] ?? (s[index] = new Sampler());
    }
    public class Sampler
    {
        public TextureFilter MinFilter { get; set; } = TextureFilter.Point;
        public TextureFilter MagFilter { get; set; } = TextureFilter.Point;
        public TextureFilter MipFilter { get; set; }
        public TextureAddress AddressU { get; set; } = TextureAddress.Wrap;
        public TextureAddress AddressV { get; set; } = TextureAddress.Wrap;
    }

    public class TextureStates
    {
        readonly TextureState[] s = new TextureState[8];
        public TextureState this[int index] => s[index] ?? (s[index] = new TextureState(index));
    }
    public class TextureState
    {
        internal TextureState(int stage)
        {
            ColorOperation = stage == 0 ? TextureOperation.Modulate : TextureOperation.Disable;
            AlphaOperation = stage == 0 ? TextureOperation.SelectArg1 : TextureOperation.Disable;
        }
        public TextureOperation ColorOperation { get; set; }
        public TextureOperation AlphaOperation { get; set; }
        public TextureArgument ColorArgument1 { get; set; } = TextureArgument.TextureColor;
        public TextureArgument ColorArgument2 { get; set; } = TextureArgument.Current;
        public TextureArgument AlphaArgument1 { get; set; } = TextureArgument.TextureColor;
        public TextureArgument AlphaArgument2 { get; set; } = TextureArgument.Current;
    }
}
