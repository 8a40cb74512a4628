/*
 * Holds two token strings and an expiry time, each set only at initialization.
 */
namespace ObnoZa.Services;

public class ShareUploadResult
{
    public string Token { get; init; } = string.Empty;
    public string RevokeToken { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; init; }
}
