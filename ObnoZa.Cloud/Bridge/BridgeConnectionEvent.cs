/*
 * Immutable record of a readiness flag plus an optional, nullable reason.
 */
namespace ObnoZa.Cloud.Bridge;

public sealed record BridgeConnectionEvent(
    bool Ready,
    string? Reason);
