// Stand-in for the DirectX SDK sample framework (D3DEnumeration): no rendering or audio output.
// Enumerates the stand-in's adapters, device types and format combinations for BaseGraphicWindow's mode search.
using System;
using System.Collections;
using Microsoft.DirectX.Direct3D;

/// <summary>How a device processes vertices (0 is software, as BaseGraphicWindow expects).</summary>
public enum VertexProcessingType
{
    Software,
    Mixed,
    Hardware,
    PureHardware
}

/// <summary>An adapter: its ordinal, display modes and device types.</summary>
public class GraphicsAdapterInfo
{
    public int AdapterOrdinal;
    public AdapterDetails AdapterDetails;
    public ArrayList DisplayModeList = new ArrayList();   // DisplayMode
    public ArrayList DeviceInfoList = new ArrayList();    // GraphicsDeviceInfo
}

/// <summary>A device type on an adapter, its caps and usable format combinations.</summary>
public class GraphicsDeviceInfo
{
    public int AdapterOrdinal;
    public DeviceType DevType;
    public Caps Caps;
    public ArrayList DeviceComboList = new ArrayList();   // DeviceCombo
}

/// <summary>A usable adapter format / back buffer format / windowed combination and what it supports.</summary>
public class DeviceCombo
{
    public int AdapterOrdinal;
    public DeviceType DevType;
    public Format AdapterFormat;
    public Format BackBufferFormat;
    public bool IsWindowed;
    public ArrayList DepthStencilFormatList = new ArrayList();   // DepthFormat
    public ArrayList MultiSampleTypeList = new ArrayList();      // MultiSampleType
    public ArrayList VertexProcessingTypeList = new ArrayList(); // VertexProcessingType
    public ArrayList PresentIntervalList = new ArrayList();      // PresentInterval
}

public class D3DEnumeration
{
    public delegate bool ConfirmDeviceCallbackType(Caps caps, VertexProcessingType vertexProcessingType, Format adapterFormat, Format backBufferFormat);

    public ConfirmDeviceCallbackType ConfirmDeviceCallback;
    public ArrayList AdapterInfoList = new ArrayList();   // GraphicsAdapterInfo
    public int AppMinDepthBits = 15;
    public int AppMinStencilBits = 0;
    public bool AppUsesDepthBuffer = false;

    static readonly Format[] backBufferFormats = { Format.A8R8G8B8, Format.X8R8G8B8, Format.R5G6B5 };
    static readonly DepthFormat[] depthFormats = { DepthFormat.D16, DepthFormat.D15S1, DepthFormat.D24X8, DepthFormat.D24S8, DepthFormat.D24X4S4, DepthFormat.D32 };
    static readonly int[] depthBits = { 16, 15, 24, 24, 24, 32 };
    static readonly int[] stencilBits = { 0, 1, 0, 8, 4, 0 };

    /// <summary>Fills AdapterInfoList: each adapter's desktop mode, Hardware and Reference devices, and the combos ConfirmDeviceCallback accepts.</summary>
    public void Enumerate()
    {
        AdapterInfoList.Clear();
        foreach (AdapterInformation adapter in Manager.Adapters)
        {
            GraphicsAdapterInfo adapterInfo = new GraphicsAdapterInfo { AdapterOrdinal = adapter.Adapter, AdapterDetails = adapter.Information };
            // Only the adapter's current desktop mode is listed here, while the real framework
            // lists every supported display mode of each adapter format.
            DisplayMode mode = adapter.CurrentDisplayMode;
            adapterInfo.DisplayModeList.Add(mode);
            foreach (DeviceType devType in new[] { DeviceType.Hardware, DeviceType.Reference })
            {
                GraphicsDeviceInfo deviceInfo = new GraphicsDeviceInfo { AdapterOrdinal = adapter.Adapter, DevType = devType, Caps = Manager.GetDeviceCaps(adapter.Adapter, devType) };
                foreach (bool windowed in new[] { false, true })
                    foreach (Format backBufferFormat in backBufferFormats)
                    {
                        DeviceCombo combo = new DeviceCombo
                        {
                            AdapterOrdinal = adapter.Adapter, DevType = devType, AdapterFormat = mode.Format,
                            BackBufferFormat = backBufferFormat, IsWindowed = windowed
                        };
                        // Every back buffer format is taken as usable with the desktop format
                        // here; the real framework first asks the device with CheckDeviceType.
                        if (!BuildCombo(combo, deviceInfo.Caps)) continue;
                        deviceInfo.DeviceComboList.Add(combo);
                    }
                if (deviceInfo.DeviceComboList.Count > 0) adapterInfo.DeviceInfoList.Add(deviceInfo);
            }
            if (adapterInfo.DeviceInfoList.Count > 0) AdapterInfoList.Add(adapterInfo);
        }
    }

    bool BuildCombo(DeviceCombo combo, Caps caps)
    {
        // Depth formats are chosen by bit counts alone, whereas the real framework also checks
        // each one against the device and adapter format.
        for (int i = 0; i < depthFormats.Length; i++)
            if (depthBits[i] >= AppMinDepthBits && stencilBits[i] >= AppMinStencilBits)
                combo.DepthStencilFormatList.Add(depthFormats[i]);
        if (AppUsesDepthBuffer && combo.DepthStencilFormatList.Count == 0) return false;

        // Both multisample types are listed without asking the device, unlike the real framework,
        // which checks each type.
        combo.MultiSampleTypeList.Add(MultiSampleType.None);
        combo.MultiSampleTypeList.Add(MultiSampleType.NonMaskable);

        bool hardwareTnL = caps.DeviceCaps.SupportsHardwareTransformAndLight;
        if (hardwareTnL && caps.DeviceCaps.SupportsPureDevice && Confirm(caps, VertexProcessingType.PureHardware, combo))
            combo.VertexProcessingTypeList.Add(VertexProcessingType.PureHardware);
        if (hardwareTnL && Confirm(caps, VertexProcessingType.Hardware, combo))
            combo.VertexProcessingTypeList.Add(VertexProcessingType.Hardware);
        if (Confirm(caps, VertexProcessingType.Software, combo))
            combo.VertexProcessingTypeList.Add(VertexProcessingType.Software);
        if (combo.VertexProcessingTypeList.Count == 0) return false;

        // All three intervals are listed whatever the caps report; the real framework offers only
        // those the device's caps allow.
        combo.PresentIntervalList.Add(PresentInterval.Immediate);
        combo.PresentIntervalList.Add(PresentInterval.Default);
        combo.PresentIntervalList.Add(PresentInterval.One);
        return true;
    }

    bool Confirm(Caps caps, VertexProcessingType type, DeviceCombo combo) =>
        ConfirmDeviceCallback == null || ConfirmDeviceCallback(caps, type, combo.AdapterFormat, combo.BackBufferFormat);
}
