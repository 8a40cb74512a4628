/*
 * Wraps one Klipy media item and keeps its raw "file" JSON, so a URL is looked up by format and
 * size only when asked for. The three public getters differ only in the format they pass: gif,
 * webp or mp4, with "sm" as the default size.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObnoZa.Model.DataModel;

public class KlipyItem
{
    public string Slug { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("file")]
    public JsonElement FileElement { get; set; }

    public string GetGifUrl(string size = "sm")
    {
        return GetMediaUrl("gif", size);
    }

    public string GetWebpUrl(string size = "sm")
    {
        return GetMediaUrl("webp", size);
    }

    public string GetMp4Url(string size = "sm")
    {
        return GetMediaUrl("mp4", size);
    }

    /// <summary>
    /// Tries file.{size}.{format}.url first, then a plain string at file.{format}; for example size
    /// "sm" and format "gif" read file.sm.gif.url. Returns null on an unset element, a missing path
    /// or any JSON error, so the public wrappers can also return null.
    /// </summary>
    private string? GetMediaUrl(string format, string size)
    {
        try
        {
            // Undefined means the "file" property was absent; it is checked first because
            // TryGetProperty throws on values that are not objects.
            if (FileElement.ValueKind == JsonValueKind.Undefined)
                return null;

            // Try dimensional format: file.sm.gif.url
            if (FileElement.TryGetProperty(size, out var dimensional))
            {
                if (dimensional.TryGetProperty(format, out var format2) && 
                    format2.ValueKind == JsonValueKind.Object &&
                    format2.TryGetProperty("url", out var urlProp))
                {
                    return urlProp.GetString();
                }
            }

            // Try direct format: file.gif or file.mp4
            if (FileElement.TryGetProperty(format, out var direct))
            {
                // A direct entry is used only when it is a plain string, and the size argument
                // plays no part on this path.
                if (direct.ValueKind == JsonValueKind.String)
                    return direct.GetString();
            }
        }
        catch { }

        return null;
    }
}
