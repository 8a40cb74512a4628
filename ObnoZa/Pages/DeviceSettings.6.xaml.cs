/*
 * Declares the DeviceSettings page, which takes "port" and "autoEnableCloudSync" navigation query
 * parameters, and a nested sealed helper type.
 */
using ObnoZa.Lib;
using ObnoZa.Lib.Messages;
using ObnoZa.Lib.Models;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Storage;
using Microsoft.Extensions.Logging;
using ObnoZa.Cloud.Lib.Services;
using ObnoZa.Cloud.Lib.Models;

namespace ObnoZa.Pages;

[QueryProperty("Port", "port")]
[QueryProperty(nameof(AutoEnableCloudSync), "autoEnableCloudSync")]
public partial class DeviceSettings : ContentPage
{
    private sealed partial class ClosureScope
    {
        /// <summary>
        /// Takes no arguments and sets no state, so creating an instance does nothing.
        /// </summary>
        public ClosureScope()
        {
        }
    }
}
