// Stand-in for the DirectX SDK sample framework (D3DSettings): no rendering or audio output.
// The chosen windowed and fullscreen settings; the unprefixed properties follow IsWindowed.
using Microsoft.DirectX.Direct3D;

public class D3DSettings
{
    public bool IsWindowed;

    public GraphicsAdapterInfo WindowedAdapterInfo;
    public GraphicsDeviceInfo WindowedDeviceInfo;
    public DeviceCombo WindowedDeviceCombo;
    public DisplayMode WindowedDisplayMode;
    public DepthFormat WindowedDepthStencilBufferFormat;
    public MultiSampleType WindowedMultisampleType;
    public int WindowedMultisampleQuality;
    public VertexProcessingType WindowedVertexProcessingType;
    public PresentInterval WindowedPresentInterval;
    public int WindowedWidth;
    public int WindowedHeight;

    public GraphicsAdapterInfo FullscreenAdapterInfo;
    public GraphicsDeviceInfo FullscreenDeviceInfo;
    public DeviceCombo FullscreenDeviceCombo;
    public DisplayMode FullscreenDisplayMode;
    public DepthFormat FullscreenDepthStencilBufferFormat;
    public MultiSampleType FullscreenMultisampleType;
    public int FullscreenMultisampleQuality;
    public VertexProcessingType FullscreenVertexProcessingType;
    public PresentInterval FullscreenPresentInterval;

    public GraphicsAdapterInfo AdapterInfo
    {
        get { return IsWindowed ? WindowedAdapterInfo : FullscreenAdapterInfo; }
        set { if (IsWindowed) WindowedAdapterInfo = value; else FullscreenAdapterInfo = value; }
    }
    public GraphicsDeviceInfo DeviceInfo
    {
        get { return IsWindowed ? WindowedDeviceInfo : FullscreenDeviceInfo; }
        set { if (IsWindowed) WindowedDeviceInfo = value; else FullscreenDeviceInfo = value; }
    }
    public DeviceCombo DeviceCombo
    {
        get { return IsWindowed ? WindowedDeviceCombo : FullscreenDeviceCombo; }
        set { if (IsWindowed) WindowedDeviceCombo = value; else FullscreenDeviceCombo = value; }
    }
    public int AdapterOrdinal => DeviceCombo.AdapterOrdinal;
    public DeviceType DevType => DeviceCombo.DevType;
    public Format BackBufferFormat => DeviceCombo.BackBufferFormat;
    public DisplayMode DisplayMode
    {
        get { return IsWindowed ? WindowedDisplayMode : FullscreenDisplayMode; }
        set { if (IsWindowed) WindowedDisplayMode = value; else FullscreenDisplayMode = value; }
    }
    public DepthFormat DepthStencilBufferFormat
    {
        get { return IsWindowed ? WindowedDepthStencilBufferFormat : FullscreenDepthStencilBufferFormat; }
        set { if (IsWindowed) WindowedDepthStencilBufferFormat = value; else FullscreenDepthStencilBufferFormat = value; }
    }
    public MultiSampleType MultisampleType
    {
        get { return IsWindowed ? WindowedMultisampleType : FullscreenMultisampleType; }
        set { if (IsWindowed) WindowedMultisampleType = value; else FullscreenMultisampleType = value; }
    }
    public int MultisampleQuality
    {
        get { return IsWindowed ? WindowedMultisampleQuality : FullscreenMultisampleQuality; }
        set { if (IsWindowed) WindowedMultisampleQuality = value; else FullscreenMultisampleQuality = value; }
    }
    public VertexProcessingType VertexProcessingType
    {
        get { return IsWindowed ? WindowedVertexProcessingType : FullscreenVertexProcessingType; }
        set { if (IsWindowed) WindowedVertexProcessingType = value; else FullscreenVertexProcessingType = value; }
    }
    public PresentInterval PresentInterval
    {
        get { return IsWindowed ? WindowedPresentInterval : FullscreenPresentInterval; }
        set { if (IsWindowed) WindowedPresentInterval = value; else FullscreenPresentInterval = value; }
    }
}
