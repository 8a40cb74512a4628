using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Controls
{
    public partial class FirmwareDropArea : ContentView
    {
        // Bindable properties to control the mode
        public static readonly BindableProperty IsUploadModeProperty =
            BindableProperty.Create(nameof(IsUploadMode), typeof(bool), typeof(FirmwareDropArea), true);

        public static readonly BindableProperty IsInvalidModeProperty =
            BindableProperty.Create(nameof(IsInvalidMode), typeof(bool), typeof(FirmwareDropArea), false);

        public static readonly BindableProperty IsUploadingModeProperty =
            BindableProperty.Create(nameof(IsUploadingMode), typeof(bool), typeof(FirmwareDropArea), false);

        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(FirmwareDropArea), null);

        public static readonly BindableProperty UploadProgressProperty =
            BindableProperty.Create(nameof(UploadProgress), typeof(double), typeof(FirmwareDropArea), 0.0);

        private static readonly FilePickerFileType BinFileTypes = new(
            new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.iOS, new[] { "public.data" } },
                { DevicePlatform.Android, new[] { "application/octet-stream" } },
                { DevicePlatform.WinUI, new[] { ".bin" } },
                { DevicePlatform.macOS, new[] { "bin" } },
                { DevicePlatform.MacCatalyst, new[] { "public.data" } }
            });

        public FirmwareDropArea()
        {
            InitializeComponent();
            UpdateLabelsForPlatform();
        }

        public event EventHandler<string>? FirmwareFileSelected;

        /// <summary>
        /// Gets or sets whether the control is in upload mode (initial state)
        /// </summary>
        public bool IsUploadMode
        {
            get => (bool)GetValue(IsUploadModeProperty);
            set => SetValue(IsUploadModeProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the control is in invalid file type mode
        /// </summary>
        public bool IsInvalidMode
        {
            get => (bool)GetValue(IsInvalidModeProperty);
            set => SetValue(IsInvalidModeProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the control is in uploading mode
        /// </summary>
        public bool IsUploadingMode
        {
            get => (bool)GetValue(IsUploadingModeProperty);
            set => SetValue(IsUploadingModeProperty, value);
        }

        /// <summary>
        /// Gets or sets the border color
        /// </summary>
        public Color BorderColor
        {
            get => (Color)GetValue(BorderColorProperty);
            set => SetValue(BorderColorProperty, value);
        }

        /// <summary>
        /// Gets or sets the upload progress (0.0 to 1.0)
        /// </summary>
        public double UploadProgress
        {
            get => (double)GetValue(UploadProgressProperty);
            set => SetValue(UploadProgressProperty, value);
        }

        private void UpdateLabelsForPlatform()
        {
            // Show mobile labels on phone/tablet
            if (DeviceInfo.Idiom == DeviceIdiom.Phone || DeviceInfo.Idiom == DeviceIdiom.Tablet)
            {
                UploadLabel.Text = AppResources.Firmware_TapToSelect;
                BrowseLabel.IsVisible = false;
            }
        }

        /// <summary>
        /// Sets the control to uploading mode with progress
        /// </summary>
        public void SetUploadingState(bool uploading, double progress = 0)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IsUploadingMode = uploading;
                IsUploadMode = !uploading;
                IsInvalidMode = false;
                UploadProgress = progress;
            });
        }

        /// <summary>
        /// Updates the upload progress percentage
        /// </summary>
        public void SetUploadProgress(double progress)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                UploadProgress = progress;
            });
        }

        /// <summary>
        /// Resets the control to upload mode
        /// </summary>
        public void ResetState()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IsUploadMode = true;
                IsInvalidMode = false;
                IsUploadingMode = false;
                UploadProgress = 0;
            });
        }

        private void OnTapped(object sender, TappedEventArgs e)
        {
            // Use file picker on mobile platforms where drag-drop is not available
            if (DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS)
            {
                OpenFilePicker();
            }
        }

        private void OnPointerPressed(object sender, PointerEventArgs e)
        {
            // Use real properties instead of VSM states
            // Do not change state if we're uploading
            if (IsUploadingMode)
                return;
            IsUploadMode = true;
            IsInvalidMode = false;
            
            if (Application.Current != null)
                BorderColor = (Color)Application.Current.Resources["Gray500"];
        }

        private void OnPointerReleased(object sender, PointerEventArgs e)
        {
            if (IsUploadingMode)
                return;
            if (Application.Current != null)
                BorderColor = (Color)Application.Current.Resources["White500"];
            OpenFilePicker();
        }

        private void OnPointerEntered(object sender, PointerEventArgs e)
        {
            if (IsUploadingMode)
                return;
            if (Application.Current != null)
                BorderColor = (Color)Application.Current.Resources["Gray300"];
        }

        private void OnPointerExited(object sender, PointerEventArgs e)
        {
            // Do not change state if we're uploading
            if (IsUploadingMode)
                return;
            if (Application.Current != null)
                BorderColor = (Color)Application.Current.Resources["White500"];
        }

        private async void OnDrop(object? sender, DropEventArgs e)
        {
            // Do not change state if we're uploading
            if (IsUploadingMode)
                return;
            if (Application.Current != null)
                BorderColor = (Color)Application.Current.Resources["White500"];

#if WINDOWS
            // Check if dropped files are valid .bin files
            var items = await e.PlatformArgs?.DragEventArgs.DataView.GetStorageItemsAsync();
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item is Windows.Storage.StorageFile file)
                    {
                        var path = file.Path;
                        if (path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                        {
                            FirmwareFileSelected?.Invoke(this, path);
                        }
                        else
                        {
                            IsUploadMode = false;
                            IsInvalidMode = true;
                        }
                    }
                }
            }
#endif
        }

#pragma warning disable CA1416 // Platform-specific API: Microsoft.UI.Xaml.DragUIOverride is WinUI-only
        private void OnDragOver(object? sender, DragEventArgs e)
        {
            // Suppress the drag visual effect and highlight entire area
            if (IsUploadingMode)
                return;
#if WINDOWS
            // Hide the drag caption and glyph
            var args = e.PlatformArgs?.DragEventArgs;
            if (args?.DragUIOverride is Microsoft.UI.Xaml.DragUIOverride dragUIOverride && dragUIOverride.IsContentVisible)
            {
                dragUIOverride.IsCaptionVisible = false;
                dragUIOverride.IsGlyphVisible = false;
            }
#endif
            e.AcceptedOperation = DataPackageOperation.Copy;
            IsUploadMode = true;
            IsInvalidMode = false;
            if (Application.Current != null)
                BorderColor = (Color)Application.Current.Resources["Gray500"];
        }

        private void OnDragLeave(object? sender, DragEventArgs e)
        {
            // Do not change state if we're uploading
            if (IsUploadingMode)
                return;
#if WINDOWS
            // Hide the drag caption and glyph
            var args = e.PlatformArgs?.DragEventArgs;
            if (args?.DragUIOverride is Microsoft.UI.Xaml.DragUIOverride dragUIOverride && dragUIOverride.IsContentVisible)
            {
                dragUIOverride.IsCaptionVisible = false;
                dragUIOverride.IsGlyphVisible = false;
            }
#endif
            e.AcceptedOperation = DataPackageOperation.None;
            if (Application.Current != null)
                BorderColor = (Color)Application.Current.Resources["White500"];
        }
#pragma warning restore CA1416

        private void OpenFilePicker()
        {
            // Do not change state if we're uploading
            if (IsUploadingMode)
                return;
            
            PickOptions options = new()
            {
                PickerTitle = AppResources.Firmware_SelectFile,
                FileTypes = BinFileTypes
            };
            PickAndShow(options);
        }

        private async Task<FileResult?> PickAndShow(PickOptions options)
        {
            try
            {
                var result = await FilePicker.Default.PickAsync(options);
                if (result != null)
                {
                    var path = result.FullPath;
                    
                    // Validate .bin extension
                    if (path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                    {
                        FirmwareFileSelected?.Invoke(this, path);
                    }
                    else
                    {
                        // Invalid file type
                        IsUploadMode = false;
                        IsInvalidMode = true;
                    }
                }
                return result;
            }
            catch (Exception)
            {
                // File picker was cancelled or failed
            }
            return null;
        }
    }
}
