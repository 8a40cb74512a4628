namespace ObnoZa.Lib;

/// <summary>What the port scan found on a port.</summary>
public enum ObnoZaDeviceMode
{
    /// <summary>The device's firmware answers AT commands.</summary>
    Normal,
    /// <summary>The chip's ROM bootloader answers (download mode): only recovery can flash it.</summary>
    Bootloader,
}

/// <summary>A device found by the port scan.</summary>
public sealed record ObnoZaDeviceInfo(string PortName, ObnoZaDeviceMode Mode);
