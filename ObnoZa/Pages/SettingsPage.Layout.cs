/*
 * Builds the settings page's controls in code: a three-row grid whose header and separator appear
 * only on desktop, above a scrolling stack of bordered sections. Handlers are attached as controls
 * are created, and controls that other members update are kept in fields, so this must run before
 * those are used.
 */
namespace ObnoZa.Pages;

using System.Linq;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Core;
using ObnoZa.Resources.Strings;
using System;
using System.Timers;
using ObnoZa.Helpers;
using System.IO.Compression;
using ObnoZa.Services;
using System.Diagnostics;
using System.Net.Http;
using ByteSizeLib;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Text.Json;
using ObnoZa.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

[QueryProperty(nameof(AutoDownload), "autoDownload")]
public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Null until InitializeComponent assigns them.
    /// </summary>
    private CollectionView DeviceListView;
    private Label StartupBehaviorLabel;
    private Label StartOnLoginLabel;
    private Microsoft.Maui.Controls.Switch SwitchForStartOnLogin;
    private CustomPicker LanguagePicker;
    private Label AITranslationNoticeLabel;
    private Label VersionStringLabel;
    private Label NewVersionStringLabel;
    private ImageButton DownloadImageButton;
    private Label DownloadProgressLabel;
    private ProgressBar DownloadProgressBar;
    private Label DeveloperModeStatusLabel;
    private Label DeveloperSectionTitle;
    private Border DeveloperSectionBorder;
    private Button FloatingPreviewButton;
    private Label DeviceRecoveryLabel;
    private Border RecoveryProgressBorder;
    private Label RecoveryStatusLabel;
    private ProgressBar RecoveryProgressBar;
    private Border DeviceRecoveryBorder;
    private Label BootModeInstructionsLabel;
    private Label NoBootDevicesLabel;
    private CollectionView BootDeviceListView;
    private Button RecoverDeviceButton;

    /// <summary>
    /// Returns null if there is no current application or the key is absent, so a missing style key
    /// leaves that control unstyled.
    /// </summary>
    private static object Resource(string key) =>
        Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Off desktop the first two rows get height zero, so the header takes no space there.
    /// </summary>
    private void InitializeComponent()
    {
        var isDesktop = DeviceInfo.Idiom == DeviceIdiom.Desktop;
        var isPhoneOrTablet = DeviceInfo.Idiom == DeviceIdiom.Phone || DeviceInfo.Idiom == DeviceIdiom.Tablet;

        SetValue(BackgroundProperty, Resource("AppContentPageBackground"));
        Title = isPhoneOrTablet ? AppResources.Settings_Title : null;
        Shell.SetTitleColor(this, Colors.White);
        Shell.SetForegroundColor(this, Colors.White);
        Shell.SetNavBarIsVisible(this, !isDesktop);

        var rootGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(isDesktop ? 72 : 0),
                new RowDefinition(isDesktop ? 1 : 0),
                new RowDefinition()
            }
        };

        // Page header (desktop only)
        var titleLabel = new Label
        {
            Style = (Style)Resource("PageTitleText"),
            Margin = new Thickness(16, 0),
            Text = AppResources.Settings_Title,
            IsVisible = isDesktop
        };
        Grid.SetRow(titleLabel, 0);
        SemanticProperties.SetHeadingLevel(titleLabel, SemanticHeadingLevel.Level1);
        rootGrid.Children.Add(titleLabel);

        var separator = new BoxView
        {
            HeightRequest = 1,
            HorizontalOptions = LayoutOptions.Fill,
            IsVisible = isDesktop
        };
        separator.SetValue(BoxView.ColorProperty, Resource("White500"));
        Grid.SetRow(separator, 1);
        rootGrid.Children.Add(separator);

        var scrollView = new ScrollView
        {
            Padding = new Thickness(0, 16)
        };
        Grid.SetRow(scrollView, 2);

        var contentStack = new VerticalStackLayout
        {
            Padding = new Thickness(16),
            Spacing = 16
        };

        // Devices
        var deviceSettingsLabel = new Label
        {
            Text = AppResources.Settings_DeviceSettings,
            Style = (Style)Resource("SliceTitleText")
        };
        SemanticProperties.SetHeadingLevel(deviceSettingsLabel, SemanticHeadingLevel.Level2);
        contentStack.Children.Add(deviceSettingsLabel);

        var devicesBorder = new Border
        {
            Style = (Style)Resource("RoundedBorder")
        };
        devicesBorder.SetValue(VisualElement.BackgroundColorProperty, Resource("White100"));

        var devicesStack = new VerticalStackLayout
        {
            Spacing = 0
        };

        DeviceListView = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemTemplate = new DataTemplate(LoadDeviceItemTemplate)
        };
        DeviceListView.SelectionChanged += OnDeviceItemTapped;
        SemanticProperties.SetDescription(DeviceListView, AppResources.Acc_ConnectedDevices);
        devicesStack.Children.Add(DeviceListView);

        var addDeviceContainer = new Grid();
        var addDeviceTap = new TapGestureRecognizer();
        addDeviceTap.Tapped += OnAddDeviceTapped;
        addDeviceContainer.GestureRecognizers.Add(addDeviceTap);

        var addDeviceGrid = new Grid
        {
            ColumnSpacing = 16,
            Style = (Style)Resource("MenuItemStyle"),
            Padding = new Thickness(16),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };
        SemanticProperties.SetDescription(addDeviceGrid, AppResources.Acc_AddNewDevice);

        var addDeviceIconBorder = new Border
        {
            Style = (Style)Resource("RoundedIconBorderPurple"),
            Content = new Image
            {
                Source = ImageSource.FromFile("add_circle.png"),
                WidthRequest = 28,
                HeightRequest = 28,
                VerticalOptions = LayoutOptions.Center
            }
        };
        Grid.SetColumn(addDeviceIconBorder, 0);
        addDeviceGrid.Children.Add(addDeviceIconBorder);

        var addDeviceLabel = new Label
        {
            Text = AppResources.Settings_AddDevice,
            VerticalOptions = LayoutOptions.Center,
            FontFamily = "OpenSansSemiBold",
            FontSize = 14
        };
        addDeviceLabel.SetValue(Label.TextColorProperty, Resource("Gray900"));
        Grid.SetColumn(addDeviceLabel, 1);
        addDeviceGrid.Children.Add(addDeviceLabel);

        addDeviceContainer.Children.Add(addDeviceGrid);
        devicesStack.Children.Add(addDeviceContainer);
        devicesBorder.Content = devicesStack;
        contentStack.Children.Add(devicesBorder);

        // Startup behaviour (desktop only)
        StartupBehaviorLabel = new Label
        {
            Text = AppResources.Settings_StartupBehavior,
            Style = (Style)Resource("SliceTitleText"),
            IsVisible = isDesktop
        };
        SemanticProperties.SetHeadingLevel(StartupBehaviorLabel, SemanticHeadingLevel.Level2);
        contentStack.Children.Add(StartupBehaviorLabel);

        var startupBorder = new Border
        {
            Style = (Style)Resource("RoundedBorder"),
            Padding = new Thickness(16, 8),
            IsVisible = isDesktop
        };
        startupBorder.SetValue(VisualElement.BackgroundColorProperty, Resource("White100"));

        var startupGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        StartOnLoginLabel = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            Text = AppResources.Settings_StartOnLogin,
            FontFamily = "OpenSansSemiBold",
            VerticalOptions = LayoutOptions.Center
        };
        StartOnLoginLabel.SetValue(Label.TextColorProperty, Resource("Gray900"));
        Grid.SetColumn(StartOnLoginLabel, 0);
        startupGrid.Children.Add(StartOnLoginLabel);

        SwitchForStartOnLogin = new Microsoft.Maui.Controls.Switch
        {
            VerticalOptions = LayoutOptions.Center,
            Margin = DeviceInfo.Platform == DevicePlatform.MacCatalyst ? new Thickness(0, 0, 8, 0) : new Thickness(0)
        };
        SwitchForStartOnLogin.Toggled += OnStartupToggled;
        SemanticProperties.SetDescription(SwitchForStartOnLogin, AppResources.Acc_StartOnLogin);
        Grid.SetColumn(SwitchForStartOnLogin, 2);
        startupGrid.Children.Add(SwitchForStartOnLogin);

        startupBorder.Content = startupGrid;
        contentStack.Children.Add(startupBorder);

        // App language
        var appLanguageTitleLabel = new Label
        {
            Text = AppResources.Settings_AppLanguage,
            Style = (Style)Resource("SliceTitleText")
        };
        SemanticProperties.SetHeadingLevel(appLanguageTitleLabel, SemanticHeadingLevel.Level2);
        contentStack.Children.Add(appLanguageTitleLabel);

        var languageBorder = new Border
        {
            Style = (Style)Resource("RoundedBorder"),
            Padding = new Thickness(16, 8)
        };
        languageBorder.SetValue(VisualElement.BackgroundColorProperty, Resource("White100"));

        var languageGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var appLanguageLabel = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            Text = AppResources.Settings_AppLanguage,
            FontFamily = "OpenSansSemiBold",
            VerticalOptions = LayoutOptions.Center
        };
        appLanguageLabel.SetValue(Label.TextColorProperty, Resource("Gray900"));
        Grid.SetColumn(appLanguageLabel, 0);
        languageGrid.Children.Add(appLanguageLabel);

        LanguagePicker = new CustomPicker
        {
            VerticalOptions = LayoutOptions.Center,
            MinimumWidthRequest = 150
        };
        LanguagePicker.SelectedIndexChanged += OnLanguageChanged;
        SemanticProperties.SetDescription(LanguagePicker, AppResources.Acc_SelectAppLanguage);
        Grid.SetColumn(LanguagePicker, 2);
        languageGrid.Children.Add(LanguagePicker);

        languageBorder.Content = languageGrid;
        contentStack.Children.Add(languageBorder);

        AITranslationNoticeLabel = new Label
        {
            Text = AppResources.Settings_AITranslationNotice,
            FontSize = 12,
            FontFamily = "OpenSansRegular",
            IsVisible = false,
            Margin = new Thickness(4, 0, 0, 0)
        };
        AITranslationNoticeLabel.SetValue(Label.TextColorProperty, Resource("Gray100"));
        contentStack.Children.Add(AITranslationNoticeLabel);

        // App info
        var appInfoLabel = new Label
        {
            Text = AppResources.Settings_AppInfo,
            Style = (Style)Resource("SliceTitleText")
        };
        SemanticProperties.SetHeadingLevel(appInfoLabel, SemanticHeadingLevel.Level2);
        contentStack.Children.Add(appInfoLabel);

        var appInfoBorder = new Border
        {
            Style = (Style)Resource("RoundedBorder"),
            Padding = new Thickness(16)
        };
        appInfoBorder.SetValue(VisualElement.BackgroundProperty, Resource("White100"));

        var appInfoStack = new StackLayout
        {
            Spacing = 16,
            Orientation = StackOrientation.Horizontal
        };

        VersionStringLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center
        };
        SemanticProperties.SetDescription(VersionStringLabel, AppResources.Acc_CurrentAppVersion);
        var versionTap = new TapGestureRecognizer();
        versionTap.Tapped += OnVersionLabelTapped;
        VersionStringLabel.GestureRecognizers.Add(versionTap);
        appInfoStack.Children.Add(VersionStringLabel);

        NewVersionStringLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center
        };
        SemanticProperties.SetDescription(NewVersionStringLabel, AppResources.Acc_NewVersionAvailable);
        appInfoStack.Children.Add(NewVersionStringLabel);

        DownloadImageButton = new ImageButton
        {
            Source = ImageSource.FromFile("download.png"),
            IsVisible = false,
            Style = (Style)Resource("RoundBorderedImageButton"),
            VerticalOptions = LayoutOptions.Center
        };
        ToolTipProperties.SetText(DownloadImageButton, AppResources.Settings_DownloadNewVersion);
        DownloadImageButton.Clicked += OnDownloadButtonClicked;
        SemanticProperties.SetDescription(DownloadImageButton, AppResources.Acc_DownloadNewVersion);
        appInfoStack.Children.Add(DownloadImageButton);

        DownloadProgressLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        SemanticProperties.SetDescription(DownloadProgressLabel, AppResources.Acc_DownloadProgress);
        appInfoStack.Children.Add(DownloadProgressLabel);

        DownloadProgressBar = new ProgressBar
        {
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        SemanticProperties.SetDescription(DownloadProgressBar, AppResources.Acc_DownloadProgressIndicator);
        appInfoStack.Children.Add(DownloadProgressBar);

        appInfoBorder.Content = appInfoStack;
        contentStack.Children.Add(appInfoBorder);

        // Developer section (hidden until developer mode is active)
        DeveloperModeStatusLabel = new Label
        {
            Text = AppResources.Settings_DeveloperModeActive,
            FontSize = 12,
            FontFamily = "OpenSansSemiBold",
            IsVisible = false,
            Margin = new Thickness(4, -8, 0, 0)
        };
        DeveloperModeStatusLabel.SetValue(Label.TextColorProperty, Resource("PrimaryPurple500"));
        contentStack.Children.Add(DeveloperModeStatusLabel);

        DeveloperSectionTitle = new Label
        {
            Text = AppResources.Settings_Developer,
            Style = (Style)Resource("SliceTitleText"),
            IsVisible = false
        };
        SemanticProperties.SetHeadingLevel(DeveloperSectionTitle, SemanticHeadingLevel.Level2);
        contentStack.Children.Add(DeveloperSectionTitle);

        DeveloperSectionBorder = new Border
        {
            Style = (Style)Resource("RoundedBorder"),
            Padding = new Thickness(16),
            IsVisible = false
        };
        DeveloperSectionBorder.SetValue(VisualElement.BackgroundColorProperty, Resource("White100"));

        var developerStack = new VerticalStackLayout
        {
            Spacing = 8
        };

        var viewLogsButton = new Button
        {
            Text = AppResources.Settings_ViewLogs,
            Style = (Style)Resource("WhiteSmallRoundedButton"),
            HorizontalOptions = LayoutOptions.Start
        };
        viewLogsButton.Clicked += OnViewLogsClicked;
        developerStack.Children.Add(viewLogsButton);

        var clearAllSettingsButton = new Button
        {
            Text = AppResources.Settings_ClearAllSettings,
            Style = (Style)Resource("WhiteSmallRoundedButton"),
            HorizontalOptions = LayoutOptions.Start
        };
        clearAllSettingsButton.Clicked += OnClearAllSettingsClicked;
        developerStack.Children.Add(clearAllSettingsButton);

        FloatingPreviewButton = new Button
        {
            Text = AppResources.Settings_ShowFloatingPreview,
            Style = (Style)Resource("WhiteSmallRoundedButton"),
            HorizontalOptions = LayoutOptions.Start,
            IsVisible = DeviceInfo.Platform != DevicePlatform.Android
        };
        FloatingPreviewButton.Clicked += OnFloatingPreviewClicked;
        developerStack.Children.Add(FloatingPreviewButton);

        var testReviewPromptButton = new Button
        {
            Text = AppResources.Settings_TestReviewPrompt,
            Style = (Style)Resource("WhiteSmallRoundedButton"),
            HorizontalOptions = LayoutOptions.Start
        };
        ToolTipProperties.SetText(testReviewPromptButton, AppResources.Settings_TestReviewPrompt);
        testReviewPromptButton.Clicked += OnTestReviewPromptClicked;
        developerStack.Children.Add(testReviewPromptButton);

        DeveloperSectionBorder.Content = developerStack;
        contentStack.Children.Add(DeveloperSectionBorder);

        // Device recovery (desktop only)
        DeviceRecoveryLabel = new Label
        {
            Text = AppResources.Settings_DeviceRecovery,
            Style = (Style)Resource("SliceTitleText"),
            IsVisible = isDesktop
        };
        SemanticProperties.SetHeadingLevel(DeviceRecoveryLabel, SemanticHeadingLevel.Level2);
        contentStack.Children.Add(DeviceRecoveryLabel);

        RecoveryProgressBorder = new Border
        {
            Style = (Style)Resource("RoundedBorder"),
            Padding = new Thickness(16),
            IsVisible = false
        };
        RecoveryProgressBorder.SetValue(VisualElement.BackgroundProperty, Resource("White100"));

        var recoveryProgressStack = new VerticalStackLayout
        {
            Spacing = 8
        };

        RecoveryStatusLabel = new Label
        {
            Text = ""
        };
        recoveryProgressStack.Children.Add(RecoveryStatusLabel);

        RecoveryProgressBar = new ProgressBar
        {
            Progress = 0
        };
        recoveryProgressStack.Children.Add(RecoveryProgressBar);

        RecoveryProgressBorder.Content = recoveryProgressStack;
        contentStack.Children.Add(RecoveryProgressBorder);

        DeviceRecoveryBorder = new Border
        {
            Style = (Style)Resource("RoundedBorder"),
            Padding = new Thickness(16),
            IsVisible = isDesktop
        };
        DeviceRecoveryBorder.SetValue(VisualElement.BackgroundColorProperty, Resource("White100"));

        var deviceRecoveryStack = new VerticalStackLayout
        {
            Spacing = 8
        };

        var recoveryDescriptionLabel = new Label
        {
            Text = AppResources.Settings_DeviceRecoveryDescription,
            FontSize = 12
        };
        recoveryDescriptionLabel.SetValue(Label.TextColorProperty, Resource("Gray900"));
        deviceRecoveryStack.Children.Add(recoveryDescriptionLabel);

        BootModeInstructionsLabel = new Label
        {
            Text = AppResources.Settings_RecoverBootModeInstructions,
            FontSize = 12
        };
        BootModeInstructionsLabel.SetValue(Label.TextColorProperty, Resource("Gray900"));
        deviceRecoveryStack.Children.Add(BootModeInstructionsLabel);

        NoBootDevicesLabel = new Label
        {
            Text = AppResources.Settings_RecoverNoDevicesFound,
            FontSize = 12,
            FontAttributes = FontAttributes.Italic
        };
        NoBootDevicesLabel.SetValue(Label.TextColorProperty, Resource("Gray100"));
        deviceRecoveryStack.Children.Add(NoBootDevicesLabel);

        BootDeviceListView = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            IsVisible = false,
            ItemTemplate = new DataTemplate(LoadBootDeviceItemTemplate)
        };
        deviceRecoveryStack.Children.Add(BootDeviceListView);

        RecoverDeviceButton = new Button
        {
            Text = AppResources.DeviceSettings_RecoverDevice,
            Style = (Style)Resource("WhiteSmallRoundedButton"),
            HorizontalOptions = LayoutOptions.Start,
            IsEnabled = false
        };
        SemanticProperties.SetDescription(RecoverDeviceButton, AppResources.Acc_RecoverDevice);
        RecoverDeviceButton.Clicked += OnRecoverDeviceButtonClicked;
        deviceRecoveryStack.Children.Add(RecoverDeviceButton);

        DeviceRecoveryBorder.Content = deviceRecoveryStack;
        contentStack.Children.Add(DeviceRecoveryBorder);

        scrollView.Content = contentStack;
        rootGrid.Children.Add(scrollView);

        Content = rootGrid;
    }
}
