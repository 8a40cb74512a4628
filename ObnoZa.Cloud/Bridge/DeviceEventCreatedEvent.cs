/*
 * Immutable record of an event type and its data, passing the device ID to its base record.
 */
namespace ObnoZa.Cloud.Bridge;

public sealed record DeviceEventCreatedEvent(
    string DeviceId,
    string EventType,
    string EventData) : BridgeEvent(DeviceId);
