/*
 * Defines two named roles, Device and Controller, for the bridge.
 */
namespace ObnoZa.Cloud.Bridge;

public enum BridgeRole
{
    Device,
    Controller,
}
