/*
 * Lets the user choose minutes and seconds with two pickers that share one item list built by
 * NumberHelper.NumberList(0, 59). When a picker's selection changes, its handler copies the
 * selected item into the two-way bindable Minutes or Seconds property. It then raises
 * MinutesChanged or SecondsChanged with that value.
 */
using CommunityToolkit.Maui.Core.Extensions;
using ObnoZa.Helpers;

namespace ObnoZa.Controls;

public partial class EditableTime : ContentView
{
    public event EventHandler<int>? MinutesChanged;
    public event EventHandler<int>? SecondsChanged;

    /// <summary>
    /// The default of 25 matches the minutes picker's starting selection set in the constructor.
    /// </summary>
    public static readonly BindableProperty MinutesProperty =
        BindableProperty.Create(nameof(Minutes), typeof(int), typeof(EditableTime), 25, BindingMode.TwoWay);

    public static readonly BindableProperty SecondsProperty =
        BindableProperty.Create(nameof(Seconds), typeof(int), typeof(EditableTime), 0, BindingMode.TwoWay);

    public static readonly BindableProperty IsEditAllowedProperty =
       BindableProperty.Create(nameof(IsEditAllowed), typeof(bool), typeof(EditableTime), true, BindingMode.TwoWay);

    public int Minutes
    {
        get => (int)GetValue(MinutesProperty);
        set => SetValue(MinutesProperty, value);
    }

    public int Seconds
    {
        get => (int)GetValue(SecondsProperty);
        set => SetValue(SecondsProperty, value);
    }

    public bool IsEditAllowed
    {
        get => (bool)GetValue(IsEditAllowedProperty);
        set => SetValue(IsEditAllowedProperty, value);
    }

    public EditableTime()
    {
        InitializeComponent();

        var numbers = NumberHelper.NumberList(0, 59);

        MinPicker.ItemsSource = numbers;
        // These starting selections mirror the bindable defaults, 25 and 0, so pickers and
        // properties agree before anything else sets them.
        MinPicker.SelectedItem = 25;

        SecPicker.ItemsSource = numbers;
        SecPicker.SelectedItem = 0;
    }

    private void OnMinPickerChanged(object sender, EventArgs e)
    {
        // The property is set before the event is raised, so listeners that read Minutes get the
        // new value.
        Minutes = (int)MinPicker.SelectedItem;
        MinutesChanged?.Invoke(this, Minutes);
    }

    private void OnSecPickerChanged(object sender, EventArgs e)
    {
        Seconds = (int)SecPicker.SelectedItem;
        SecondsChanged?.Invoke(this, Seconds);
    }
}
