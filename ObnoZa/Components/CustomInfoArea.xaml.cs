/*
 * Shows a title and a description, each with a default text, and can optionally act as a tappable
 * area. SetupGestures runs once after InitializeComponent and again each time IsTappable changes.
 * It rebuilds the recognizers on MainStackLayout. When the area is tappable, a tap recognizer
 * forwards taps to the public Tapped event. On desktop platforms a pointer recognizer is also
 * added, which dims ControlSelf while the pointer is over it.
 */
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Devices;
using System;

namespace ObnoZa.Components;

public partial class CustomInfoArea : ContentView
{
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(
            nameof(Title),
            typeof(string),
            typeof(CustomInfoArea),
            "No designs yet");

    public static readonly BindableProperty DescriptionProperty =
        BindableProperty.Create(
            nameof(Description),
            typeof(string),
            typeof(CustomInfoArea),
            "Start creating your first ObnoZa designs today!");


    public static readonly BindableProperty IsTappableProperty =
        BindableProperty.Create(
            nameof(IsTappable),
            typeof(bool),
            typeof(CustomInfoArea),
            false,
            propertyChanged: OnIsTappableChanged);

    public event EventHandler<TappedEventArgs>? Tapped;

    public CustomInfoArea()
    {
        InitializeComponent();
        // This must come after InitializeComponent, because SetupGestures looks up MainStackLayout
        // by name and returns without changing anything if it isn't found yet.
        SetupGestures();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public bool IsTappable
    {
        get => (bool)GetValue(IsTappableProperty);
        set => SetValue(IsTappableProperty, value);
    }

    private static void OnIsTappableChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is CustomInfoArea customInfoArea)
        {
            customInfoArea.SetupGestures();
        }
    }

    private void SetupGestures()
    {
        var mainStackLayout = this.FindByName<VerticalStackLayout>("MainStackLayout");
        if (mainStackLayout == null)
            return;

        // Clearing first keeps repeated calls from stacking duplicate recognizers, but it also
        // drops any other recognizers attached to this layout.
        mainStackLayout.GestureRecognizers.Clear();

        if (IsTappable)
        {
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += OnTapped;
            mainStackLayout.GestureRecognizers.Add(tapGesture);

            // The hover recognizer is added only on WinUI, macOS and MacCatalyst, so on other
            // platforms the area reacts to taps alone.
            if (DeviceInfo.Platform == DevicePlatform.WinUI ||
                DeviceInfo.Platform == DevicePlatform.macOS ||
                DeviceInfo.Platform == DevicePlatform.MacCatalyst)
            {
                var pointerGesture = new PointerGestureRecognizer();
                pointerGesture.PointerEntered += OnPointerEntered;
                pointerGesture.PointerExited += OnPointerExited;
                mainStackLayout.GestureRecognizers.Add(pointerGesture);
            }
        }
    }


    private void OnTapped(object? sender, TappedEventArgs e)
    {
        // The tap is re-raised with this control as the sender, not the recognizer, so subscribers
        // receive the CustomInfoArea itself.
        Tapped?.Invoke(this, e);
    }

    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        if (IsTappable)
        {
            // The area is dimmed to 0.8 while hovered, and OnPointerExited restores full opacity
            // at 1.0.
            ControlSelf.Opacity = 0.8;
        }
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (IsTappable)
        {
            ControlSelf.Opacity = 1.0;
        }
    }
}
