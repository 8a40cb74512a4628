/*
 * Immutable record of storage mount state, integer total and free storage, and a float temperature
 * for one device.
 */
namespace ObnoZa.Cloud.Bridge;

public sealed record DeviceUpdatedEvent(
    string DeviceId,
    bool StorageMounted,
    int StorageTotal,
    int StorageFree,
    float Temperature) : BridgeEvent(DeviceId);
