/*
 * Immutable record of a command's ID, status and response, with the device ID passed to its base
 * record.
 */
namespace ObnoZa.Cloud.Bridge;

public sealed record CommandUpdatedEvent(
    string DeviceId,
    string CommandId,
    string Status,
    string Response) : BridgeEvent(DeviceId);
