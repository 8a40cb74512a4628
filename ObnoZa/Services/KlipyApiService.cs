using System.Net.Http.Json;
using System.Text.Json;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Utils;

namespace ObnoZa.Services;

/// <summary>
/// HTTP client for Klipy's search (<c>GET {gifs|stickers|clips}/search?q=&amp;page=&amp;per_page=</c>
/// under <see cref="ApiConfig.KlipyApiBaseUrl"/>), and the download of a result into the cache folder.
/// </summary>
public class KlipyApiService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public async Task<KlipySearchResult> SearchAsync(string query, KlipyContentType type, int page, int perPage, CancellationToken ct)
    {
        var url = $"{ApiConfig.KlipyApiBaseUrl}/{type.ToString().ToLowerInvariant()}/search?q={Uri.EscapeDataString(query)}&page={page}&per_page={perPage}";
        var data = (await Http.GetFromJsonAsync<KlipySearchResponse>(url, Json, ct))!.Data;
        return new KlipySearchResult
        {
            CurrentPage = data.CurrentPage,
            HasNext = data.HasNext,
            // A result with no GIF rendering is a still WebP.
            Items = data.Data.Select(item => new KlipyImage
            {
                Title = item.Title,
                Slug = item.Slug,
                ContentType = type,
                IsAnimated = item.GetGifUrl("hd") != null,
                OriginalUrl = item.GetGifUrl("hd") ?? item.GetWebpUrl("hd"),
                PreviewUrl = item.GetGifUrl() ?? item.GetWebpUrl(),
            }).ToList(),
        };
    }

    /// <summary>Returns the path of the downloaded file, named as in the URL.</summary>
    public async Task<string> DownloadContentAsync(string url, KlipyContentType type)
    {
        var folder = Path.Combine(FileSystem.CacheDirectory, "klipy", type.ToString().ToLowerInvariant());
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
        await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(url));
        return path;
    }
}
