namespace ObnoZa.Model.Enum;

/// <summary>
/// Represents the type of display device being used.
/// </summary>
public enum DeviceEnum
{
    /// <summary>
    /// No specific device selected.
    /// </summary>
    Default,

    /// <summary>
    /// ObnoZa display device.
    /// </summary>
    ObnoZaDevice
}
