using ObnoZa.Resources.Strings;

namespace ObnoZa.Controls;

/// <summary>The app's drop-down picker: a Picker that tells screen readers how to use it.</summary>
public class CustomPicker : Picker
{
    public CustomPicker()
    {
        SemanticProperties.SetHint(this, AppResources.Acc_HintOpenDropdown);
    }
}
