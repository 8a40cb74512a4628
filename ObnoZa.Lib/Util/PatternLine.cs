namespace ObnoZa.Lib.Util;

/// <summary>
/// One step of an LED pattern: the LEDs lit (a bit per LED, 127 = all seven), their colour as hex
/// "rrggbb", the fade speed and the time the step is held.
/// </summary>
public sealed class PatternLine(int ledBits, string color, int speed, int delay)
{
    public int LedBits { get; } = ledBits;
    public string Color { get; } = color;
    public int Speed { get; } = speed;
    public int Delay { get; } = delay;
}
