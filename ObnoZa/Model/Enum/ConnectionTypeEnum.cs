namespace ObnoZa.Model.Enum;

/// <summary>
/// Specifies the device's active connection source for data transmission.
/// This determines whether the app communicates with the device locally via USB or through the cloud.
/// </summary>
public enum ConnectionTypeEnum
{
    /// <summary>
    /// No connection type specified or unknown.
    /// </summary>
    None = 0,

    /// <summary>
    /// Device is connected via USB cable.
    /// </summary>
    USB = 1,

    /// <summary>
    /// Device is accessed through the cloud.
    /// </summary>
    Cloud = 2
}
