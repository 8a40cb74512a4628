/*
 * Defines events keyed by a device id; a created command carries an id with optional text and
 * intent.
 */
using ObnoZa.Cloud.Proto;

namespace ObnoZa.Cloud.Bridge;

public abstract record BridgeEvent(string DeviceId);

public sealed record CommandCreatedEvent(
    string DeviceId,
    string CommandId,
    string? LegacyText,
    DeviceCommand? Intent
) : BridgeEvent(DeviceId);
