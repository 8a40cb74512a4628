/*
 * Keeps one numeric value in sync between a slider handler and a text entry, within the Min to Max
 * range. Slider moves arrive in OnValueChanged, which stores Value and writes its whole-number
 * part into the entry. OnTextChanged accepts only digit-only text inside the range, restores the
 * previous text otherwise, and copies accepted numbers into Value.
 */
using System.Linq;

namespace ObnoZa.Controls;

public partial class EditableSlider : ContentView
{
    public event EventHandler<double> ValueChanged;

    public EditableSlider()
	{
		InitializeComponent();
		// Value starts at its default of 0, so the entry first shows "0".
		Entry.Text = $"{(int)Value}";
	}

    public static readonly BindableProperty LabelProperty =
        BindableProperty.Create(nameof(Label), typeof(string), typeof(EditableSlider), null, BindingMode.TwoWay);
    public static readonly BindableProperty MinProperty =
        BindableProperty.Create(nameof(Min), typeof(double), typeof(EditableSlider), 0d, BindingMode.TwoWay, propertyChanged: OnMinMaxChanged);
    public static readonly BindableProperty MaxProperty =
        BindableProperty.Create(nameof(Max), typeof(double), typeof(EditableSlider), 0d, BindingMode.TwoWay, propertyChanged: OnMinMaxChanged);
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(double), typeof(EditableSlider), 0d, BindingMode.TwoWay);

    public static readonly BindableProperty UnitTextProperty =
        BindableProperty.Create(nameof(UnitText), typeof(string), typeof(EditableSlider), null, BindingMode.TwoWay);

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
    public double Min
    {
        get => (double)GetValue(MinProperty);
        set => SetValue(MinProperty, value);
    }
    public double Max
    {
        get => (double)GetValue(MaxProperty);
        set => SetValue(MaxProperty, value);
    }
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        // Only assignments through this setter raise ValueChanged, even when the value is
        // unchanged; writes made directly through ValueProperty skip it.
        set
        {
            SetValue(ValueProperty, value);
            ValueChanged?.Invoke(this, value);
        }
    }
    public string UnitText
    {
        get => (string)GetValue(UnitTextProperty);
        set => SetValue(UnitTextProperty, value);
    }
    public string PlaceholderText => $"{Min}-{Max}";

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not Entry entry)
            return;

        // Blank text is left alone, so the field can be cleared while typing.
        if (string.IsNullOrWhiteSpace(entry.Text))
            return;

        // Only digits pass, so minus signs and decimal points are rejected and the old text is
        // restored.
        if (!entry.Text.All(char.IsDigit))
        {
            entry.Text = e.OldTextValue;
            return;
        }

        if (double.TryParse(entry.Text, out double newValue))
        {
            // With Min 0 and Max 100, typing "150" reverts to "15".
            if (newValue < Min || newValue > Max)
            {
                entry.Text = e.OldTextValue;
                return;
            }

            Value = newValue;
        }
        else
            entry.Text = e.OldTextValue;
    }

    private void OnValueChanged(object sender, ValueChangedEventArgs e)
    {
        Value = e.NewValue;

        // The cast truncates, so 42.7 shows as "42".
        Entry.Text = $"{(int)Value}";
    }

    /// <summary>
    /// PlaceholderText is computed from Min and Max, so its change is announced here; Min 1 and Max
    /// 10 give "1-10".
    /// </summary>
    private static void OnMinMaxChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((EditableSlider)bindable).OnPropertyChanged(nameof(PlaceholderText));
    }
}
