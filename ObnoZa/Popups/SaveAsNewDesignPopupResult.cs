using SkiaSharp;

namespace ObnoZa.Popups;

/// <summary>The LED colour and the name chosen in <see cref="SaveAsNewDesignPopup"/>.</summary>
public record SaveAsNewDesignPopupResult(SKColor Color, string Name);
