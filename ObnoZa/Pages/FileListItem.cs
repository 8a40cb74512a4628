/*
 * A device file row whose only changing state, IsDeleting, raises PropertyChanged so a bound view
 * can show a deletion in progress.
 */
using System.ComponentModel;

namespace ObnoZa.Pages;

/// <summary>A row of the device's file list on DeviceSettings.</summary>
public class FileListItem(string name, string path, string size, bool showThumbnail) : INotifyPropertyChanged
{
    private bool _isDeleting;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; } = name;

    public string Path { get; } = path;

    public string Size { get; } = size;

    public bool ShowThumbnail { get; } = showThumbnail;

    public bool IsDeleting
    {
        get => _isDeleting;
        // The event fires on every set, even when the value stays the same.
        set
        {
            _isDeleting = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDeleting)));
        }
    }
}
