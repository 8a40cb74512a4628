using System.Net.Http.Json;
using System.Text.Json;
using ObnoZa.Model.DataModel;
using ObnoZa.Utils;

namespace ObnoZa.Services;

/// <summary>
/// HTTP client for the gallery's image library (<see cref="ApiConfig.GalleryApiBaseUrl"/>):
/// <c>GET categories</c>, <c>GET categories/{id}/images</c>, <c>GET search?q=</c> and
/// <c>POST images/{id}/downloads</c>. The categories and each category's images are kept as JSON in
/// the cache folder, so the gallery shows them first and while the service can't be reached.
/// </summary>
public class IgApiService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static string CacheFolder => Path.Combine(FileSystem.CacheDirectory, "gallery");

    public Task<List<IgCategory>?> GetCachedCategoriesAsync() => ReadCacheAsync<IgCategory>("categories.json");

    public async Task<List<IgCategory>> GetCategoriesAsync(CancellationToken ct)
    {
        var categories = (await GetAsync<IgCategoryResponse>("categories", ct)).Data;
        await WriteCacheAsync("categories.json", categories);
        return categories;
    }

    public async Task<List<IgImage>> ListByCategoryAsync(int categoryId, int perPage, CancellationToken ct)
    {
        var images = (await GetAsync<IgSearchResponse>($"categories/{categoryId}/images?per_page={perPage}", ct)).Data;
        await WriteCacheAsync($"category_{categoryId}.json", images);
        return images;
    }

    public Task<List<IgImage>?> GetCachedCategoryImagesAsync(int categoryId) => ReadCacheAsync<IgImage>($"category_{categoryId}.json");

    public async Task<List<IgImage>> SearchAsync(string query, CancellationToken ct) =>
        (await GetAsync<IgSearchResponse>($"search?q={Uri.EscapeDataString(query)}", ct)).Data;

    /// <summary>Counts a download of the image. Callers don't wait for it, so a failure is dropped here.</summary>
    public async Task RecordDownloadAsync(int id)
    {
        try
        {
            using var _ = await Http.PostAsync($"{ApiConfig.GalleryApiBaseUrl}/images/{id}/downloads", null);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>An error status throws an HttpRequestException that carries it, so a 429 can be told apart.</summary>
    private static async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var response = await Http.GetAsync($"{ApiConfig.GalleryApiBaseUrl}/{path}", ct);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(ct))!;
    }

    /// <summary>Null when nothing is cached yet, or the file can't be read (for example while it is written).</summary>
    private static async Task<List<T>?> ReadCacheAsync<T>(string name)
    {
        try
        {
            await using var stream = File.OpenRead(Path.Combine(CacheFolder, name));
            return await JsonSerializer.DeserializeAsync<List<T>>(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task WriteCacheAsync<T>(string name, List<T> items)
    {
        Directory.CreateDirectory(CacheFolder);
        await File.WriteAllTextAsync(Path.Combine(CacheFolder, name), JsonSerializer.Serialize(items));
    }
}
