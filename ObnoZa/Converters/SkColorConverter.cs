using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace ObnoZa.Converters;

/// <summary>
/// Stores an SKColor in JSON as its hex text, "#AARRGGBB".
/// </summary>
public class SkColorConverter : JsonConverter<SKColor>
{
    public override SKColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SKColor.Parse(reader.GetString());

    public override void Write(Utf8JsonWriter writer, SKColor value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
