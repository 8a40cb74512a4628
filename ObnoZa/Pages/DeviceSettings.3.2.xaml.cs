/*
 * Empty handler body, so the context-action item does nothing here.
 */
namespace ObnoZa.Pages;

public partial class DeviceSettings
{
    private partial void RecentlySeenBleDevicesContainerContextActionsItem(object sender, EventArgs e)
    {
    }
}
