/*
 * Event data carrying a color change's previous and new values.
 */
using Microsoft.Maui.Graphics;

namespace ObnoZa.Controls;

/// <summary>
/// Constructor arguments take the old color first, then the new one.
/// </summary>
public class PickedColorChangedEventArgs(Color oldColorValue, Color newColorValue) : EventArgs
{
    public Color NewPickedColorValue { get; init; } = newColorValue;

    public Color OldPickedColorValue { get; init; } = oldColorValue;
}
