using System.Security.Cryptography;
using ObnoZa.Cloud.Bridge;

namespace ObnoZa.Services;

/// <summary>
/// Keeps the Ed25519 seeds of this controller and of the devices it registered in SecureStorage.
/// The controller's id is derived from its public key, so it stays the same while the key does.
/// </summary>
public class SecureBridgeKeyStore : IBridgeKeyStore
{
    private const string ControllerKey = "bridge_controller_seed";
    private const string DeviceKeyPrefix = "bridge_device_seed_";

    public async Task<(string deviceId, Ed25519Signer signer)> GetOrCreateControllerKeyAsync(CancellationToken ct = default)
    {
        var signer = await GetOrCreateAsync(ControllerKey);
        return (Convert.ToHexString(SHA256.HashData(signer.PublicKey), 0, 8).ToLowerInvariant(), signer);
    }

    public Task<Ed25519Signer> GetOrCreateDeviceKeyAsync(string deviceId, CancellationToken ct = default) =>
        GetOrCreateAsync(DeviceKeyPrefix + deviceId);

    public async Task<bool> HasDeviceKeyAsync(string deviceId, CancellationToken ct = default) =>
        await SecureStorage.Default.GetAsync(DeviceKeyPrefix + deviceId) != null;

    public Task RemoveDeviceKeyAsync(string deviceId, CancellationToken ct = default)
    {
        SecureStorage.Default.Remove(DeviceKeyPrefix + deviceId);
        return Task.CompletedTask;
    }

    private static async Task<Ed25519Signer> GetOrCreateAsync(string key)
    {
        if (await SecureStorage.Default.GetAsync(key) is { } seed)
            return Ed25519Signer.FromSeed(Convert.FromBase64String(seed));
        var signer = Ed25519Signer.Generate();
        await SecureStorage.Default.SetAsync(key, Convert.ToBase64String(signer.ExportSeed()));
        return signer;
    }
}
