namespace ObnoZa.Model.Enum;

/// <summary>
/// Represents the scaling modes for images.
/// </summary>
public enum ImageScaleMode
{
/// <summary>
/// Fill the entire container, cropping if necessary.
/// </summary>
Fill,

/// <summary>
/// Fit within the container, preserving aspect ratio without cropping.
/// </summary>
Fit,
CropToFill
}
