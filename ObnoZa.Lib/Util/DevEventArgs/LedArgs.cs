namespace ObnoZa.Lib.Util.DevEventArgs;

/// <summary>The LEDs' solid colour as "#rrggbb" and the LEDs lit (a bit per LED).</summary>
public sealed class LedArgs(string color, int ledBits) : EventArgs
{
    public string Color { get; } = color;
    public int LedBits { get; } = ledBits;
}
