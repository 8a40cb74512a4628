/*
 * A bindable design model whose setters all go through SetField, which stores a value and raises
 * PropertyChanged only when the value differs under the type's default equality. Both constructors
 * stamp CreatedTimestamp with the local time in dd/MM/yyyy HH:mm:ss form. Assign copies content
 * from another model through the same setters.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObnoZa.Model.DataModel;

public class ObnoZaImageModel : INotifyPropertyChanged
{
    private string _name;
    private string _imagePath;
    /// <summary>
    /// Initialised here because neither constructor sets it.
    /// </summary>
    private TextImageSettings _textImageParameters = new();
    private string _ledColor;
    private int _ledBits;
    private string _createdTimestamp;
    private bool _isFirstItem;

    public ObnoZaImageModel()
    {
        _name = string.Empty;
        _imagePath = string.Empty;
        _ledColor = "FF0000";
        _ledBits = 127;
        _isFirstItem = false;
        _createdTimestamp = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
    }

    public ObnoZaImageModel(string name, string imagePath, string ledColor, int ledBits = 127, bool isFirstItem = false)
    {
        _name = name;
        _imagePath = imagePath;
        _ledColor = ledColor;
        _ledBits = ledBits;
        _isFirstItem = isFirstItem;
        _createdTimestamp = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public string ImagePath
    {
        get => _imagePath;
        set => SetField(ref _imagePath, value);
    }

    public TextImageSettings TextImageParameters
    {
        get => _textImageParameters;
        set => SetField(ref _textImageParameters, value);
    }

    [DefaultValue("FF0000")]
    public string LedColor
    {
        get => _ledColor;
        set => SetField(ref _ledColor, value);
    }

    [DefaultValue(127)]
    public int LedBits
    {
        get => _ledBits;
        set => SetField(ref _ledBits, value);
    }

    public string CreatedTimestamp
    {
        get => _createdTimestamp;
        set => SetField(ref _createdTimestamp, value);
    }

    public bool IsFirstItem
    {
        get => _isFirstItem;
        set => SetField(ref _isFirstItem, value);
    }

    /// <summary>
    /// Does nothing for a null source. CreatedTimestamp and IsFirstItem keep their current values,
    /// and each copied property that differs raises its own notification.
    /// </summary>
    public void Assign(ObnoZaImageModel source)
    {
        if (source == null)
            return;

        this.Name = source.Name;
        this.ImagePath = source.ImagePath;
        // Assigns the result of Clone() rather than the source's own settings object.
        this.TextImageParameters = source.TextImageParameters.Clone();
        this.LedColor = source.LedColor;
        this.LedBits = source.LedBits;
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// When called from a setter, CallerMemberName supplies the property's name, so each
    /// notification carries it.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // For example, setting LedBits to 127 when it is already 127 returns false and raises
        // nothing. Setting it to 64 stores 64 and notifies "LedBits". Strings compare by value.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName);

        return true;
    }
}
