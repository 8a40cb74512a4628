/*
 * Enrolls a device with the cloud relay by loading or creating a controller signing key and a
 * per-device signing key, then registering the device's public key with this controller attached.
 * If registration reports failure, it tries a rebind with the same keys. Any exception becomes a
 * false result, so callers only ever get a success flag.
 */
using ObnoZa.Cloud.Bridge;
using Microsoft.Maui.Devices;

namespace ObnoZa.Services;

/// <summary>
/// Registers a cloud-relay key pair for a device with this controller.
/// Returns false if registration fails — callers fall back to local-only operation.
/// </summary>
public static class ControllerEnrollment
{
    public static async Task<bool> TryEnrollAsync(string deviceId, string? deviceName, string? firmwareVersion)
    {
        // An empty id or the literal "unknown" is rejected before any key is loaded or any network
        // call is made.
        if (string.IsNullOrEmpty(deviceId) || deviceId == "unknown") return false;
        try
        {
            var keyStore = new SecureBridgeKeyStore();
            var (controllerIdHex, controllerSigner) = await keyStore.GetOrCreateControllerKeyAsync();
            var deviceSigner = await keyStore.GetOrCreateDeviceKeyAsync(deviceId);

            var controllerPair = new BridgeRegistrationClient.ControllerPair(
                controllerIdHex,
                controllerSigner.PublicKey,
                DeviceInfo.Current.Name);

            // The registration client is disposed when the method returns, so the rebind attempt
            // uses the same client.
            using var reg = new BridgeRegistrationClient(ObnoZa.Utils.ApiConfig.CloudApiBaseUrl, null);
            var ok = await reg.RegisterDeviceKeyAsync(
                deviceId, deviceSigner.PublicKey,
                connectionKind: "wifi",
                deviceName: string.IsNullOrEmpty(deviceName) ? null : deviceName,
                firmwareVersion: string.IsNullOrEmpty(firmwareVersion) ? null : firmwareVersion,
                autoAddController: controllerPair,
                deviceKey: deviceId);

            // Unlike registration, the rebind call also receives the device signer itself. Its
            // result replaces the first one.
            if (!ok)
            {
                // Registration failed; try rebinding the device key to this controller.
                ok = await reg.RebindDeviceKeyAsync(
                    deviceId, deviceSigner.PublicKey, deviceSigner,
                    connectionKind: "wifi",
                    autoAddController: controllerPair,
                    deviceKey: deviceId);
            }

            return ok;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
