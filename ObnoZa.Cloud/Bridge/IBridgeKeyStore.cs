/*
 * Declares asynchronous operations that get or create, check and remove Ed25519 signers stored per
 * device id.
 */
namespace ObnoZa.Cloud.Bridge;

public interface IBridgeKeyStore
{
    Task<Ed25519Signer> GetOrCreateDeviceKeyAsync(string deviceId, CancellationToken ct = default);

    /// <summary>
    /// Takes no id; the returned tuple supplies the controller's device id together with its
    /// signer.
    /// </summary>
    Task<(string deviceId, Ed25519Signer signer)> GetOrCreateControllerKeyAsync(CancellationToken ct = default);

    Task<bool> HasDeviceKeyAsync(string deviceId, CancellationToken ct = default);

    Task RemoveDeviceKeyAsync(string deviceId, CancellationToken ct = default);
}
