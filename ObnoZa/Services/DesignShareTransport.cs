namespace ObnoZa.Services;

/// <summary>
/// Holds the transport used to download and share design bundles; App assigns it at start.
/// </summary>
public static class DesignShareTransport
{
    public static IDesignShareTransport Current { get; set; }
}
