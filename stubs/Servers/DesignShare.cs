// Stands in for the design-share service (the app's {cloud}/api/v1/designs address, ObnoZaShareClient):
// a bundle is uploaded and kept in memory for a week under a random token; it is downloaded by that
// token and removed early with its revoke token. An unknown, expired or revoked token answers 404.
using System.Security.Cryptography;

namespace Servers;

public sealed class DesignShare
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    private sealed record Shared(byte[] Bundle, string RevokeToken, DateTimeOffset ExpiresAt);

    private readonly object _gate = new();
    private readonly Dictionary<string, Shared> _shared = new();

    public void Map(WebApplication app)
    {
        var designs = app.MapGroup("/api/v1/designs");
        designs.MapPost("/share", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            if (form.Files.GetFile("bundle") is not { Length: > 0 } file)
                return Results.BadRequest();
            using var bundle = new MemoryStream();
            await file.CopyToAsync(bundle);
            var (token, revokeToken) = (NewToken(), NewToken());
            var shared = new Shared(bundle.ToArray(), revokeToken, DateTimeOffset.UtcNow + Lifetime);
            lock (_gate)
                _shared[token] = shared;
            return Results.Json(new { token, revokeToken, expiresAt = shared.ExpiresAt });
        }).DisableAntiforgery();
        designs.MapGet("/shared/{token}", (string token) =>
            Find(token) is { } shared ? Results.Bytes(shared.Bundle, "application/vnd.obnoza.design") : Results.NotFound());
        designs.MapDelete("/shared/{token}", (string token, HttpRequest req) =>
        {
            if (Find(token) is not { } shared)
                return Results.NotFound();
            if (req.Headers["X-Revoke-Token"] != shared.RevokeToken)
                return Results.StatusCode(403);
            lock (_gate)
                _shared.Remove(token);
            return Results.NoContent();
        });
    }

    private Shared? Find(string token)
    {
        lock (_gate)
            return _shared.TryGetValue(token, out var shared) && shared.ExpiresAt > DateTimeOffset.UtcNow ? shared : null;
    }

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}
