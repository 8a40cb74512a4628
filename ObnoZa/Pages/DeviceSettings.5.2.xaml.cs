/*
 * Windows handlers for the device settings page. A context-action item opens the flyout of the
 * native button that owns its menu. A picked label image selects the file with the same path in
 * the file list.
 */
using ObnoZa.Cloud.Lib.Models;
using ObnoZa.Cloud.Serializables;
using ObnoZa.Controls;
using ObnoZa.Lib;
using ObnoZa.Lib.Api;
using ObnoZa.Lib.Helpers;
using ObnoZa.Lib.Helpers.Windows;
using ObnoZa.Model.DataModel;
using ObnoZa.Services;
using ObnoZa.Services.LabelImages;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Sentry;
using Windows.Storage.Streams;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Platform = Microsoft.Maui.ApplicationModel.Platform;
using PageOrientation = Microsoft.Maui.Controls.PageOrientation;
using AppLauncher = ObnoZa.Lib.Helpers.AppLauncher;

namespace ObnoZa.Pages;

public partial class DeviceSettings
{
    private partial void RecentlySeenBleDevicesContainerContextActionsItem(object sender, EventArgs e)
    {
        // This assumes the item sits in a MenuFlyoutSubItem inside a MenuFlyout, and the casts
        // throw if the nesting differs.
        var flyout = (Microsoft.Maui.Controls.MenuFlyout)((Microsoft.Maui.Controls.MenuFlyoutSubItem)((Element)sender).Parent!).Parent!;
        // The flyout opens only when the menu's owner is realized as a WinUI Button with a flyout
        // attached. Otherwise nothing happens.
        if (flyout.Parent?.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button button)
            button.Flyout?.ShowAt(button);
    }

    private void ContentPage_Initialized(object sender, EventArgs e)
    {
        LabelImageSelector.ImagePicked += (path, _) =>
        {
            // A null path, or a page not bound to a DeviceSettingsViewModel, leaves the list
            // selection unchanged.
            if (path is null || BindingContext is not DeviceSettingsViewModel vm)
                return;

            SelectedAllFile_ListBox.SelectedItem = vm.AllFiles.FirstOrDefault(file => file.Path == path);
        };
    }
}
