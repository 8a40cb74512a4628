using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ObnoZa.Services;

/// <summary>
/// Abstraction over the download of shared design bundles.
/// </summary>
public interface IDesignShareTransport
{
    /// <summary>
    /// Downloads the shared design bundle for the given token.
    /// </summary>
    /// <returns>The raw bundle stream.</returns>
    Task<Stream> DownloadBundleAsync(string token, CancellationToken ct = default);
}
