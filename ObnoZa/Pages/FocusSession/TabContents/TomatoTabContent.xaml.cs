/*
 * Wraps a time editor named EditableTime in a reusable view. Three two-way bindable properties
 * (minutes, seconds and whether editing is allowed) are copied down into that editor. Its minute
 * and second change notifications are re-raised as this view's own events, so a page can bind
 * values in and listen for edits out.
 */
namespace ObnoZa.Pages.FocusSession.TabContents;

public partial class TomatoTabContent : ContentView
{
    /// <summary>
    /// Defaults are 25 minutes, 0 seconds and editing allowed. MAUI does not run propertyChanged
    /// for a default value, so EditableTime keeps its own values until a different value is set.
    /// </summary>
    public static readonly BindableProperty MinutesProperty =
        BindableProperty.Create(nameof(Minutes), typeof(int), typeof(TomatoTabContent), 25, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((TomatoTabContent)b).EditableTime.Minutes = (int)n);

    public static readonly BindableProperty SecondsProperty =
        BindableProperty.Create(nameof(Seconds), typeof(int), typeof(TomatoTabContent), 0, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((TomatoTabContent)b).EditableTime.Seconds = (int)n);

    public static readonly BindableProperty IsEditAllowedProperty =
        BindableProperty.Create(nameof(IsEditAllowed), typeof(bool), typeof(TomatoTabContent), true, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((TomatoTabContent)b).EditableTime.IsEditAllowed = (bool)n);

    public event EventHandler<int> MinutesChanged;
    public event EventHandler<int> SecondsChanged;

    public TomatoTabContent()
    {
        InitializeComponent();
    }

    public int Minutes
    {
        get => (int)GetValue(MinutesProperty);
        // The editor is also pushed from the property-changed callback, so a binding or SetValue
        // call on MinutesProperty updates EditableTime too. The same holds
        // for Seconds and IsEditAllowed.
        set
        {
            // Assigning the editor directly as well means it is written even when the value is
            // unchanged and the callback does not fire.
            SetValue(MinutesProperty, value);
            EditableTime.Minutes = value;
        }
    }

    public int Seconds
    {
        get => (int)GetValue(SecondsProperty);
        set
        {
            SetValue(SecondsProperty, value);
            EditableTime.Seconds = value;
        }
    }

    public bool IsEditAllowed
    {
        get => (bool)GetValue(IsEditAllowedProperty);
        set
        {
            SetValue(IsEditAllowedProperty, value);
            EditableTime.IsEditAllowed = value;
        }
    }

    /// <summary>
    /// Passes on the sender given to this handler rather than this view.
    /// </summary>
    private void OnEditableTimeMinutesChanged(object sender, int e)
    {
        MinutesChanged?.Invoke(sender, e);
    }

    private void OnEditableTimeSecondsChanged(object sender, int e)
    {
        SecondsChanged?.Invoke(sender, e);
    }
}
