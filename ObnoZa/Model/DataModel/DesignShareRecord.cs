/*
 * Holds the share token, the revoke token and the expiry time for one design file name.
 */
namespace ObnoZa.Model.DataModel;

public class DesignShareRecord
{
    public string DesignFileName { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string RevokeToken { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
}
