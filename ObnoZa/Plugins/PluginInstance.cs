/*
 * Holds one configured plugin entry for the UI and for JSON persistence. IconBackgroundColor,
 * IsEnabled, IsActive and DurationIndex raise PropertyChanged only when their value changes; the
 * other properties are plain. DurationIndex maps between a five-step picker index and
 * DisplayDurationSeconds, which is the value that gets serialized.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ObnoZa.Plugins;

public class PluginInstance : INotifyPropertyChanged
{
    private bool _isActive;
    private int _durationIndex;
    private string _iconBackgroundColor;
    
    public string IconBackgroundColor
    {
        get => _iconBackgroundColor;
        set
        {
            if (_iconBackgroundColor != value)
            {
                _iconBackgroundColor = value;
                OnPropertyChanged(nameof(IconBackgroundColor));
            }
        }
    }
    
    private bool _isEnabled = true;
    
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled != value)
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }
    }
    public int Order { get; set; }

    /// <summary>
    /// Each new instance gets a fresh GUID string; deserialization overwrites it when the JSON
    /// contains an id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string TemplateId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int DisplayDurationSeconds { get; set; } = 30;
    /// <summary>
    /// Defaults to an empty JSON object rather than an empty string.
    /// </summary>
    public string ConfigurationJson { get; set; } = "{}";
    
    /// <summary>
    /// Runtime object only; it is neither written to nor read from JSON.
    /// </summary>
    [JsonIgnore]
    public IPlugin Plugin { get; set; }
    
    [JsonIgnore]
    public int DurationIndex 
    { 
        get
        {
            // Index 0 also means not yet computed, so while it is 0 it is re-derived from
            // DisplayDurationSeconds on each read; e.g. 60 seconds gives 2, and an unlisted value
            // like 45 gives 1.
            if (_durationIndex == 0)
            {
                _durationIndex = DisplayDurationSeconds switch
                {
                    15 => 0,
                    30 => 1,
                    60 => 2,
                    120 => 3,
                    300 => 4,
                    _ => 1
                };
            }
            return _durationIndex;
        }
        set
        {
            if (_durationIndex != value)
            {
                _durationIndex = value;
                // Index 3 sets 120 seconds; an out-of-range index falls back to 30 seconds while
                // _durationIndex keeps the raw value.
                DisplayDurationSeconds = value switch
                {
                    0 => 15,
                    1 => 30,
                    2 => 60,
                    3 => 120,
                    4 => 300,
                    _ => 30
                };
                OnPropertyChanged(nameof(DurationIndex));
                // DisplayDurationSeconds is an auto-property, so its change is announced here.
                OnPropertyChanged(nameof(DisplayDurationSeconds));
            }
        }
    }
    
    [JsonIgnore]
    public string IconSource { get; set; } = "";
    
    [JsonIgnore]
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive != value)
            {
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
    }
    
    public event PropertyChangedEventHandler PropertyChanged;
    
    protected virtual void OnPropertyChanged(string propertyName)
    {
        // The null-conditional invoke does nothing when no handler is attached.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
