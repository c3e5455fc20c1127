// Stand-in for the DirectX SDK sample framework (exceptions and messages): no rendering or audio output.
using System;

/// <summary>What the application does after an error.</summary>
public enum ApplicationMessage
{
    None,
    ApplicationMustExit,
    WarnSwitchToRef
}

/// <summary>Base of the sample framework's errors.</summary>
public class SampleException : ApplicationException
{
    public override string Message => "Generic application error. Enable debug output for detailed information.";
}

/// <summary>No adapter and device type combination was usable.</summary>
public class NoCompatibleDevicesException : SampleException
{
    public override string Message => "This sample cannot run in a desktop window with the current display settings.";
}

/// <summary>The device is a null reference device, which draws nothing.</summary>
public class NullReferenceDeviceException : SampleException
{
    public override string Message => "Warning: Nothing will be rendered.\nThe reference rendering device was selected, but your computer only has a reduced-functionality reference device installed.";
}

/// <summary>A media file the program needs was not found.</summary>
public class MediaNotFoundException : SampleException
{
    readonly string file;
    public MediaNotFoundException() { }
    public MediaNotFoundException(string filename) { file = filename; }
    public override string Message => file == null ? "Could not load required media." : "Could not load required media: " + file;
}
