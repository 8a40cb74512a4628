/*
 * Immutable record of a device's online flag, with the device ID passed to its base record.
 */
namespace ObnoZa.Cloud.Bridge;

public sealed record DeviceStatusEvent(
    string DeviceId,
    bool Online) : BridgeEvent(DeviceId);
