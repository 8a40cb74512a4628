// Stands in for the gallery's two search services: the app's own image library under the cloud's
// /api/v1/gallery (categories, their images, search by title, download counts) and Klipy's search
// (/api/v1/{app key}/{gifs|stickers|clips}/search, paged, any key). Its pictures are a few samples it
// draws itself with SkiaSharp when they are fetched: PNGs for the library, small animated GIFs for Klipy.
// POST /api/v1/gallery/rate-limit?requests=N makes the next N category image lists answer 429.
using ObnoZa.Utils;
using SkiaSharp;

namespace Servers;

public sealed class Gallery
{
    private sealed record Sample(int Id, int CategoryId, string Title, SKColor Color, string Shape)
    {
        public string FileName => Title.ToLowerInvariant().Replace(' ', '-') + (CategoryId == 0 ? ".gif" : ".png");
    }

    private static readonly (int Id, string Name)[] Categories = [(1, "Shapes"), (2, "Sky"), (3, "Sea")];

    private static readonly Sample[] Images =
    [
        new(1, 1, "Red ball", SKColors.Red, "ball"), new(2, 1, "Green box", SKColors.Green, "box"),
        new(3, 1, "Blue star", SKColors.Blue, "star"), new(4, 2, "Yellow sun", SKColors.Gold, "ball"),
        new(5, 2, "Night star", SKColors.MidnightBlue, "star"), new(6, 3, "Sea ball", SKColors.Teal, "ball"),
        new(7, 3, "Orange buoy", SKColors.Orange, "box"),
    ];

    // 36 hues of each, so that a search for one of them has a second page.
    private static readonly Sample[] Gifs =
    [
        .. new[] { "Bouncing ball", "Sliding box", "Spinning star" }.SelectMany((name, s) => Enumerable.Range(1, 36).Select(i =>
            new Sample(s * 36 + i, 0, $"{name} {i}", SKColor.FromHsv(i * 10, 80, 90), name.Split(' ')[1]))),
    ];

    private readonly object _gate = new();
    private readonly Dictionary<int, int> _downloads = new();
    private int _rateLimitedRequestsLeft;

    public void Map(WebApplication app)
    {
        var library = app.MapGroup("/api/v1/gallery");
        library.MapGet("/categories", () => Results.Json(new { data = Categories.Select(c => new { id = c.Id, name = c.Name }) }));
        library.MapGet("/categories/{id:int}/images", (int id, int? per_page, HttpRequest req) =>
        {
            lock (_gate)
            {
                if (_rateLimitedRequestsLeft > 0)
                {
                    _rateLimitedRequestsLeft--;
                    return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                }
            }
            return Results.Json(new { data = Images.Where(i => i.CategoryId == id).Take(per_page ?? 100).Select(i => LibraryItem(i, req)) });
        });
        library.MapGet("/search", (string q, HttpRequest req) =>
            Results.Json(new { data = Images.Where(i => Matches(i, q)).Select(i => LibraryItem(i, req)) }));
        library.MapPost("/images/{id:int}/downloads", (int id) =>
        {
            lock (_gate)
                _downloads[id] = _downloads.GetValueOrDefault(id) + 1;
            return Results.Ok();
        });
        library.MapGet("/images/{id:int}/downloads", (int id) =>
        {
            lock (_gate)
                return Results.Json(new { downloads = _downloads.GetValueOrDefault(id) });
        });
        library.MapPost("/rate-limit", (int requests) =>
        {
            lock (_gate)
                _rateLimitedRequestsLeft = requests;
            return Results.Ok();
        });
        library.MapGet("/files/{name}", (string name) => Images.FirstOrDefault(i => i.FileName == name) is { } image
            ? Results.File(Draw(image, 240, 280, 0).Encode(SKEncodedImageFormat.Png, 100).ToArray(), "image/png")
            : Results.NotFound());

        app.MapGet("/api/v1/{key}/{type}/search", (string type, string q, int? page, int? per_page, HttpRequest req) =>
        {
            var (number, size) = (Math.Max(1, page ?? 1), Math.Max(1, per_page ?? 24));
            var found = type == "gifs" ? Gifs.Where(g => Matches(g, q)).ToList() : [];
            var items = found.Skip((number - 1) * size).Take(size).Select(g =>
            {
                var url = new { url = $"{req.Scheme}://{req.Host}/klipy/{g.FileName}" };
                return new { id = g.Id, slug = g.FileName[..^4], title = g.Title, type = "gif", file = new { hd = new { gif = url }, sm = new { gif = url } } };
            });
            return Results.Json(new { result = true, data = new { data = items, current_page = number, per_page = size, has_next = found.Count > number * size } });
        });
        app.MapGet("/klipy/{name}", (string name) => Gifs.FirstOrDefault(g => g.FileName == name) is { } gif
            ? Results.File(EncodeGif(Enumerable.Range(0, 4).Select(f => Draw(gif, 60, 70, f)).ToList(), 200), "image/gif")
            : Results.NotFound());
    }

    /// <summary>Every word of the query is in the title, in any case.</summary>
    private static bool Matches(Sample sample, string query) =>
        query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => sample.Title.Contains(w, StringComparison.OrdinalIgnoreCase));

    private static object LibraryItem(Sample image, HttpRequest req)
    {
        var url = $"{req.Scheme}://{req.Host}/api/v1/gallery/files/{image.FileName}";
        var color = $"#{image.Color.Red:x2}{image.Color.Green:x2}{image.Color.Blue:x2}";
        return new
        {
            id = image.Id, title = image.Title, url, previewUrl = url, downloadUrl = $"{url}?color={Uri.EscapeDataString(color)}",
            filename = image.FileName, originalExtension = ".png", ambientColor = color,
        };
    }

    /// <summary>The sample's shape in white on its colour; frame moves the shape, so the frames of a GIF differ.</summary>
    private static SKImage Draw(Sample sample, int width, int height, int frame)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        canvas.Clear(sample.Color);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        float cx = width / 2f, cy = height / 2f + (sample.Shape == "ball" ? (frame % 2 * 2 - 1) * height / 8f : 0), r = width / 4f;
        canvas.Translate(sample.Shape == "box" ? (frame - 1.5f) * width / 10f : 0, 0);
        canvas.RotateDegrees(sample.Shape == "star" ? frame * 18 : 0, cx, cy);
        switch (sample.Shape)
        {
            case "ball":
                canvas.DrawCircle(cx, cy, r, paint);
                break;
            case "box":
                canvas.DrawRect(cx - r, cy - r, 2 * r, 2 * r, paint);
                break;
            default:
                using (var star = new SKPath())
                {
                    for (var i = 0; i < 10; i++)
                    {
                        var (a, d) = (Math.PI * i / 5 - Math.PI / 2, i % 2 == 0 ? r : r / 2.5);
                        var point = new SKPoint(cx + (float)(d * Math.Cos(a)), cy + (float)(d * Math.Sin(a)));
                        if (i == 0) star.MoveTo(point); else star.LineTo(point);
                    }
                    star.Close();
                    canvas.DrawPath(star, paint);
                }
                break;
        }
        return surface.Snapshot();
    }

    /// <summary>A looping GIF of the frames, through the app's own encoder.</summary>
    private static byte[] EncodeGif(List<SKImage> frames, int delayMs)
    {
        using var stream = new MemoryStream();
        SimpleGifEncoder.EncodeAnimated(frames.Select(f => new SimpleGifEncoder.GifFrame { Bitmap = SKBitmap.FromImage(f), DelayMs = delayMs }).ToList(), stream);
        return stream.ToArray();
    }
}
