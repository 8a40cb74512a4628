/*
 * Android handlers for the device settings page. A context-action item whose native view is a
 * Material card gets a click listener that toggles the context actions frame. A picked label image
 * selects the file with the same path in the file list.
 */
using Android.Bluetooth;
using Google.Android.Material.Card;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Platform = Microsoft.Maui.ApplicationModel.Platform;

namespace ObnoZa.Pages;

public partial class DeviceSettings
{
    private partial void RecentlySeenBleDevicesContainerContextActionsItem(object sender, EventArgs e)
    {
        if (((Element)sender).Handler is not MenuFlyoutItemHandler handler || handler.PlatformView is not MaterialCardView platformView) return;

        // Each call replaces the card's click listener, so one click flips the frame's current
        // visibility once instead of firing stacked toggles.
        platformView.SetOnClickListener(new ActionsItemContextOnClickListener(() =>
            this!.SetContextActionsVisible(!ContextActions_FlyoutFrame.IsVisible))
        );

    }
    
    private class ActionsItemContextOnClickListener(Action action) : Java.Lang.Object, global::Android.Views.View.IOnClickListener
    {
        public void OnClick(global::Android.Views.View? v) => action?.Invoke();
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
