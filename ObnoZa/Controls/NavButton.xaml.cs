/*
 * A navigation button that shows text, an image and a background color taken from app resources,
 * and raises ButtonClicked when the user activates it. Activation comes from a tap, or on WinUI
 * and Mac platforms from a pointer press, and always sets IsSelected first. The IsSelected setter
 * swaps ImageSource between the selected and inactive images and picks the matching resource
 * color, while the hover handlers use darker shades. Each instance that gets a parent is added to
 * a static list of weak references, and ActiveButtons reads that list and prunes it under a lock.
 */
using ObnoZa.Resources.Strings;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;

namespace ObnoZa.Controls
{
    public partial class NavButton : ContentView, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised right after IsSelected is set to true, by OnPointerPressed on desktop platforms
        /// and by OnTapped elsewhere; the sender is the button itself.
        /// </summary>
        public event EventHandler ButtonClicked;
        /// <summary>
        /// Stays false unless the pointer recognizer is added; OnTapped reads it to decide whether
        /// to ignore a tap.
        /// </summary>
        private bool _pointerPressWired;
        /// <summary>
        /// Shared by all instances and locked on itself; weak references let removed buttons be
        /// collected instead of being kept alive by this list.
        /// </summary>
        private static readonly List<WeakReference<NavButton>> Registry = new List<WeakReference<NavButton>>();

        /// <summary>Lebende NavButtons, unabhaengig vom VisualTreeHelper.</summary>
        public static IReadOnlyList<NavButton> ActiveButtons
        {
            get
            {
                lock (Registry)
                {
                    var alive = new List<NavButton>(Registry.Count);
                    // Does one pass that drops entries whose button was collected and copies live
                    // ones into alive, so the list shrinks only when it is read here.
                    Registry.RemoveAll(wr =>
                    {
                        if (!wr.TryGetTarget(out var btn))
                            return true;
                        alive.Add(btn);
                        return false;
                    });
                    // Returns a new list, so callers can enumerate it outside the lock while other
                    // threads register buttons.
                    return alive;
                }
            }
        }

        private static readonly BindableProperty IsSelectedProperty =
            BindableProperty.Create(
                nameof(IsSelected),
                typeof(bool),
                typeof(NavButton),
                false,
                BindingMode.TwoWay);

        public static readonly BindableProperty ButtonTextProperty =
            BindableProperty.Create(
                nameof(ButtonText),
                typeof(string),
                typeof(NavButton),
                defaultValue: string.Empty);
                
        public static readonly BindableProperty RouteProperty =
            BindableProperty.Create(
                nameof(Route),
                typeof(string),
                typeof(NavButton),
                defaultValue: string.Empty,
                defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(
                nameof(ImageSource),
                typeof(ImageSource),
                typeof(NavButton),
                null,
                BindingMode.TwoWay);

        private static readonly BindableProperty ImageSourceSelectedProperty =
            BindableProperty.Create(
                nameof(ImageSourceSelected),
                typeof(ImageSource),
                typeof(NavButton),
                null,
                BindingMode.TwoWay);

        private static readonly BindableProperty ImageSourceInactiveProperty =
            BindableProperty.Create(
                nameof(ImageSourceInactive),
                typeof(ImageSource),
                typeof(NavButton),
                null,
                BindingMode.TwoWay);

        private static readonly BindableProperty ButtonColorProperty =
            BindableProperty.Create(
                nameof(ButtonColor),
                typeof(Color),
                typeof(NavButton),
                null,
                BindingMode.TwoWay);

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set
            {
                SetValue(IsSelectedProperty, value);
                // Image and color are refreshed in this setter, so they follow IsSelected when it
                // is assigned through this property; a null selected or inactive image leaves
                // ImageSource null.
                ImageSource = IsSelected ? ImageSourceSelected : ImageSourceInactive;
                if (Application.Current != null)
                {
                    // If the key is missing, ButtonColor keeps its old value; a resource of
                    // another type makes the Color cast throw.
                    if (Application.Current.Resources.TryGetValue(IsSelected ? "PrimaryPurple500" : "Gray900", out var color))
                        ButtonColor = (Color)color;
                }
            }
        }

        public string Route
        {
            get => (string)GetValue(RouteProperty);
            set => SetValue(RouteProperty, value);
        }

        public string ButtonText
        {
            get => (string)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public ImageSource ImageSourceSelected
        {
            get => (ImageSource)GetValue(ImageSourceSelectedProperty);
            set => SetValue(ImageSourceSelectedProperty, value);
        }

        public ImageSource ImageSourceInactive
        {
            get => (ImageSource)GetValue(ImageSourceInactiveProperty);
            set => SetValue(ImageSourceInactiveProperty, value);
        }

        public Color ButtonColor
        {
            get => (Color)GetValue(ButtonColorProperty);
            set => SetValue(ButtonColorProperty, value);
        }


        public NavButton()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because MainBorder only exists once the XAML is
            // loaded; without it FindByName returns null and no gestures are wired.
            SetupPlatformSpecificGestures();
        }

        private void SetupPlatformSpecificGestures()
        {
            var mainBorder = this.FindByName<Border>("MainBorder");
            // With no MainBorder the button gets no recognizers and never raises ButtonClicked.
            if (mainBorder == null) return;

            // Clear existing gesture recognizers
            mainBorder.GestureRecognizers.Clear();

            // Add TapGestureRecognizer for all platforms
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += OnTapped;
            mainBorder.GestureRecognizers.Add(tapGesture);

            // Add PointerGestureRecognizer for Windows and Mac platforms only
            if (DeviceInfo.Platform == DevicePlatform.WinUI || 
                DeviceInfo.Platform == DevicePlatform.macOS || 
                DeviceInfo.Platform == DevicePlatform.MacCatalyst)
            {
                // Pointer hover and press are wired only on desktop platforms; there PointerPressed
                // raises ButtonClicked and Tapped is ignored, so one click raises it once.
                _pointerPressWired = true;
                var pointerGesture = new PointerGestureRecognizer();
                pointerGesture.PointerEntered += OnPointerEntered;
                pointerGesture.PointerExited += OnPointerExited;
                pointerGesture.PointerPressed += OnPointerPressed;
                mainBorder.GestureRecognizers.Add(pointerGesture);
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null)
            {
                lock (Registry)
                {
                    // OnParentSet runs on every parent change, so this check keeps one entry per
                    // button; an entry is not removed when Parent becomes null, only once the
                    // button is collected.
                    if (!Registry.Exists(wr => wr.TryGetTarget(out var e) && e == this))
                        Registry.Add(new WeakReference<NavButton>(this));
                }
            }
            // Applies Gray900 on each parent change whatever IsSelected is, while the image on the
            // next line follows the selection.
            if (Application.Current != null && Application.Current.Resources.TryGetValue("Gray900", out var color))
            {
                ButtonColor = (Color)color;
            }
            ImageSource = IsSelected ? ImageSourceSelected : ImageSourceInactive;
        }

        private void OnPointerEntered(object sender, PointerEventArgs e)
        {
            if (Application.Current != null)
            {
                // Hover uses the darker 700 shade of the current state's color: PrimaryPurple700
                // when selected, Gray700 otherwise.
                if (Application.Current.Resources.TryGetValue(IsSelected ? "PrimaryPurple700" : "Gray700", out var color))
                    ButtonColor = (Color)color;
            }
        }

        private void OnPointerExited(object sender, PointerEventArgs e)
        {
            if (Application.Current != null)
            {
                // Restores the same resting colors the IsSelected setter applies, so leaving the
                // button undoes the hover shade.
                if (Application.Current.Resources.TryGetValue(IsSelected ? "PrimaryPurple500" : "Gray900", out var color))
                    ButtonColor = (Color)color;
            }
        }

        private void OnPointerPressed(object sender, PointerEventArgs e)
        {
            // Selecting before invoking lets subscribers see the button already selected with its
            // image and color updated.
            IsSelected = true;
            ButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        private void OnTapped(object sender, TappedEventArgs e)
        {
            // Handle tap on platforms where pointer press is not wired
            if (_pointerPressWired) return;
            // Same order as the pointer path: select first, then notify.
            IsSelected = true;
            ButtonClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
