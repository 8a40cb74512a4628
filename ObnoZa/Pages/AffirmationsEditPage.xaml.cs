/*
 * Edits one affirmation image. The display tab renders text and image settings into an image file.
 * The preview button uploads that file to a connected device, and the save button copies it into
 * app data and records it in the user's affirmation list. Query parameters supply the image being
 * edited and the port. The port is resolved to a device model whose connection and upload events
 * are hooked while the page is visible and unhooked when it disappears. An upload reports through
 * device callbacks in order: progress, upload finished, storage writing started and then finished,
 * and a request to show the picture, with a timer that clears the progress display if no showing
 * confirmation comes.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ObnoZa.Components;
using ObnoZa.Model.DataModel;
using ObnoZa.Lib;
using ObnoZa.ViewModel;
using ObnoZa.Popups;
using ObnoZa.Utils;
using ObnoZa.Pages.Affirmations.TabContents;
using CommunityToolkit.Maui.Views;
using UraniumUI.Material.Controls;
using ByteSizeLib;

namespace ObnoZa.Pages;

[QueryProperty("SelectedImage", "selectedImage")]
[QueryProperty("Port", "port")]
public partial class AffirmationsEditPage : ContentPage
{
    /// <summary>
    /// Upload limit of 1,048,576 bytes (1024 × 1024, one MiB). Preview and save both stop with a
    /// warning when the rendered file is larger, so a 1,200,000-byte file is never sent or saved.
    /// </summary>
    private const int MaxSize = 1048576;
    private ObnoZaImageModel? _selectedImage;
    public ObnoZaImageModel? SelectedImage
    {
        get => _selectedImage;
        set
        {
            // A selected image pushes its text settings into the display tab and its stored hex
            // LED color into _ledColor. With null, the tab gets fresh default settings and
            // _ledColor keeps its previous value.
            _selectedImage = value;
            if (_selectedImage != null)
            {
                _displayTabContent.TextImageSettings = _selectedImage.TextImageParameters;
                _ledColor = Microsoft.Maui.Graphics.Color.FromArgb(_selectedImage.LedColor);
            }
            else
            {
                _displayTabContent.TextImageSettings = new TextImageSettings();
            }
            OnPropertyChanged(nameof(SelectedImage));
        }
    }

    private string? _port;
    public string? Port
    {
        get => _port;
        set
        {
            _port = value;
            OnPropertyChanged(nameof(Port));
            // The device model is looked up as soon as the port arrives. A null port, or a port
            // with no stored model, leaves the device fields unchanged.
            if (_port is null) return;
            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (_deviceModel is null) return;
            InitDeviceModel(_deviceModel);
        }
    }

    private string _imagePath = string.Empty;
    /// <summary>
    /// Red until an image or the LED tab sets it. It is applied on preview and stored as hex when
    /// saving.
    /// </summary>
    private Microsoft.Maui.Graphics.Color _ledColor = Microsoft.Maui.Graphics.Colors.Red;
    /// <summary>
    /// The connected device, set from the device model and cleared on disconnect. Null makes
    /// preview show the disconnected popup instead of sending.
    /// </summary>
    private ObnoZaDevice? _obnoZa;
    private DeviceModel? _deviceModel;
    private DesignTemplatesItemContainerViewModel? _designTemplates;
    private DesignTemplatesItemContainerViewModel? DesignTemplates
    {
        get => _designTemplates;
        set
        {
            _designTemplates = value;
            OnPropertyChanged(nameof(DesignTemplates));
        }
    }
    private DisplayTabContent _displayTabContent;
    private LedTabContent _ledTabContent;
    /// <summary>
    /// Set by the cancel button and read on each upload progress event, which then cancels the
    /// upload and deletes the file. Preview resets it before each run.
    /// </summary>
    private bool _cancelButtonPressed = false;
    private IDispatcherTimer? _switchImageTimeoutTimer;
    private const int ImageSwitchTimeoutSeconds = 8;

    public AffirmationsEditPage()
    {
        InitializeComponent();

        DesignTemplates = UserSettings.Instance.DesignTemplates;

        _displayTabContent = (DisplayTabContent)DisplayItemView.Content;
        if (SelectedImage is not null)
        {
            _displayTabContent.TextImageSettings = SelectedImage.TextImageParameters;
        }

        // Each image change from the display tab shows the new path both on the simulated display
        // and in the file details view.
        _displayTabContent.ImageSourceChanged += (_, s) =>
        {
            ObnoZaDisplay.ImageSource = s;
            FileDetailsView.FilePath = s;
        };

        ObnoZaDisplay.DisplayBrightness = 100;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        _displayTabContent.OnViewAppearing();

        // Runs on every return to the page, re-hooking the handlers that OnDisappearing detached.
        if (_port is not null)
        {
            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (_deviceModel is not null)
            {
                InitDeviceModel(_deviceModel);
            }
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (_port is not null)
        {
            var deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (deviceModel is not null)
            {
                DeInitDeviceModel(deviceModel);
            }
        }

        // Hides the upload status and stops the timeout so the next visit starts with no stale
        // progress or warning.
        FileUploadStatusView.SetProgressVisibility(false);
        FileUploadStatusView.SetWarningVisibility(false);
        StopSwitchImageTimer();
    }

    private void BackImageButtonOnClicked(object? sender, EventArgs evn)
    {
        GoBack();
    }

    private async void PreviewButtonOnClicked(object? sender, EventArgs evn)
    {
        try
        {
            _cancelButtonPressed = false;
            // This Progress<T> is created on the UI thread in a click handler, so its reports are
            // posted back there and can update the status view directly.
            var progress = new Progress<float>(value =>
            {
                FileUploadStatusView.SetProgressMessage($"Preparing image: {value:0}%");
            });
            _imagePath = await _displayTabContent.GetFullImageSourceAsync(progress);
            // An empty path means no image was produced, so nothing is shown or sent.
            if (string.IsNullOrEmpty(_imagePath)) return;
            ObnoZaDisplay.ImageSource = _imagePath;
            FileDetailsView.FilePath = _imagePath;

            // Check if file is too large
            var fileInfo = new FileInfo(_imagePath);
            if (fileInfo.Length > MaxSize)
            {
                FileUploadStatusView.SetWarningMessage($"The maximum allowed size is {ByteSize.FromBytes(MaxSize)} to upload a file to your device.");
                return;
            }

            if (_obnoZa is null)
            {
                FileUploadStatusView.SetProgressVisibility(false);
                var infoPopup = new InfoPopup("Can't activate image. Device is disconnected!");
                this.ShowPopup(infoPopup);
                return;
            }
            // The send is not awaited. From here on, the status view is driven by the device
            // events hooked in InitObnoZaCallbacks.
            _ = _obnoZa.SendNewFile(_imagePath);
            // The LED color goes through the device model right after the upload is started.
            _deviceModel?.SetLedColor(_ledColor);
        }
        catch (Exception e)
        {
            Trace.WriteLine(e.ToString());
        }
    }

    private async void SaveButtonOnClicked(object? sender, EventArgs evn)
    {
        // The popup is prefilled with the edited image's name, or empty for a new affirmation. The
        // save work runs only when the popup raises SaveNewEntryTextEvent with the entered name.
        var popup = new EditTextFieldPopup("Save affirmation", "Name", _selectedImage == null ? "" : _selectedImage.Name, "Give your new ObnoZa affirmation a name");
        popup.SaveNewEntryTextEvent += async (b, arg) =>
        {
            try
            {
                var progress = new Progress<float>(value =>
                {
                    popup.SetProgressMessage($"Saving image: {value:0}%");
                });
                _imagePath = await _displayTabContent.GetFullImageSourceAsync(progress);
                ObnoZaDisplay.ImageSource = _imagePath;
                FileDetailsView.FilePath = _imagePath;

                // Check if file is too large
                var fileInfo = new FileInfo(_imagePath);
                if (fileInfo.Length > MaxSize)
                {
                    FileUploadStatusView.SetWarningMessage($"The maximum allowed size is {ByteSize.FromBytes(MaxSize)} to upload a file to your device.");
                    popup.Close(null);
                    return;
                }

                var extension = Path.GetExtension(_imagePath);
                // The copy is named from the entered name passed through
                // ReplaceSpacesWithUnderscores, then an underscore, eight characters from
                // RandomString and the rendered file's extension. The random part keeps two saves
                // under one name from sharing a path, and overwrite true replaces any file that
                // already has it.
                var destFile = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), StringUtils.ReplaceSpacesWithUnderscores(arg) + "_" + StringUtils.RandomString(8) + extension);
                File.Copy(_imagePath, destFile, true);

                ObnoZaImageModel obnoZaImageModel;
                // There are three cases. A new affirmation gets a model with the display tab's
                // settings. An image in a Thumbnails folder is kept, and a new model copies its
                // text settings field by field. Any other image is updated in place.
                if (_selectedImage == null)
                {
                    obnoZaImageModel = new ObnoZaImageModel(arg, destFile, _ledColor.ToRgbaHex(), 127)
                    {
                        TextImageParameters = _displayTabContent.TextImageSettings
                    };
                }
                else
                {
                    // An image whose directory name ends in Thumbnails is neither deleted nor
                    // changed, so the edit becomes a separate list entry.
                    if (Path.GetDirectoryName(_selectedImage.ImagePath)!.EndsWith("Thumbnails"))
                    {
                        obnoZaImageModel = new ObnoZaImageModel(arg, destFile, _ledColor.ToRgbaHex(), 127)
                        {
                            TextImageParameters = new TextImageSettings
                            {
                                ImageSource = _selectedImage.TextImageParameters.ImageSource,
                                Text = _selectedImage.TextImageParameters.Text,
                                TextColor = _selectedImage.TextImageParameters.TextColor,
                                FontSize = _selectedImage.TextImageParameters.FontSize,
                                TextAlign = _selectedImage.TextImageParameters.TextAlign,
                                FontFamily = _selectedImage.TextImageParameters.FontFamily,
                                BackgroundColor = _selectedImage.TextImageParameters.BackgroundColor,
                                IsBoldText = _selectedImage.TextImageParameters.IsBoldText,
                                IsItalicText = _selectedImage.TextImageParameters.IsItalicText,
                                IsUnderlineText = _selectedImage.TextImageParameters.IsUnderlineText,
                                PaddingLeftRight = _selectedImage.TextImageParameters.PaddingLeftRight,
                                PaddingTop = _selectedImage.TextImageParameters.PaddingTop
                            }
                        };
                    }
                    else
                    {
                        obnoZaImageModel = _selectedImage;
                        // The old file is deleted only after the new copy exists. The model is
                        // removed here so the Add below puts it back exactly once.
                        File.Delete(_selectedImage.ImagePath);
                        obnoZaImageModel.Name = arg;
                        obnoZaImageModel.ImagePath = destFile;
                        obnoZaImageModel.LedColor = _ledColor.ToRgbaHex();
                        UserSettings.Instance.AffirmationsImageList.Remove(_selectedImage);
                    }
                    
                }
                UserSettings.Instance.AffirmationsImageList.Add(obnoZaImageModel);
                // The list is persisted before the popup closes and the page navigates back.
                UserSettings.Instance.SaveAffirmationsImageList();
                popup.SetProgressMessageVisibility(false);
                popup.Close(null);
                GoBack();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        };
        this.ShowPopup(popup);
    }

    private void OnSelectedTabChanged(object sender, TabItem e)
    {
        // LED tab content content has been set
        if (e.Content is not LedTabContent)
        {
            return;
        }

        // Reached on each switch to the LED tab. The tab is given the current _ledColor so it
        // starts from the edited image's color.
        _ledTabContent = (LedTabContent)LedItemView.Content;
        _ledTabContent.LedColor = _ledColor;
        _ledTabContent.LedColorChanged += LedColorChanged;
        _ledTabContent.PatternChanged += PatternChanged;

    }

    private void OnCancelButtonPressed(object sender, EventArgs e)
    {
        _cancelButtonPressed = true;
    }

    private async void GoBack()
    {
        try
        {
            // The port goes back as a query parameter on the route to the affirmations page.
            var parameters = new ShellNavigationQueryParameters()
            {
                { "port", _port }
            };
            await Shell.Current.GoToAsync("//Affirmations", true, parameters);
        }
        catch (Exception e)
        {
            Trace.WriteLine(e.ToString());
        }
    }

    private void InitDeviceModel(DeviceModel deviceModel)
    {
        if (deviceModel.LedBits is not null)
        {
            // LedBits is nullable, so the display keeps its current value when the model has none.
            ObnoZaDisplay.LedByte = (byte)deviceModel.LedBits;
        }
        // Detaching first means handlers are never attached twice, since both the Port setter and
        // OnAppearing run InitDeviceModel for the same device.
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        deviceModel.ConnectionStateChanged += ConnectionStateChanged;
        if (deviceModel.SerialDevice is not ObnoZaDevice device)
        {
            return;
        }
        _obnoZa = device;
        // Detaching before attaching leaves exactly one subscription per device event. Attaching
        // also asks the device for its solid color.
        DeInitObnoZaCallbacks(_obnoZa);
        InitObnoZaCallbacks(_obnoZa);
    }

    private void DeInitDeviceModel(DeviceModel deviceModel)
    {
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        if (deviceModel.SerialDevice is not ObnoZaDevice device)
        {
            return;
        }
        // _obnoZa keeps pointing at the device, but its upload handlers are removed, so later
        // device events no longer reach this page.
        _obnoZa = device;
        DeInitObnoZaCallbacks(_obnoZa);
    }

    private void ConnectionStateChanged(object? sender, bool data)
    {
        // True means connected: the sender's serial device becomes the active device if it is an
        // ObnoZaDevice. False clears it, so preview then reports the disconnection.
        if (data)
        {
            if (sender is not DeviceModel deviceModel)
            {
                return;
            }
            if (deviceModel.SerialDevice is not ObnoZaDevice device)
            {
                return;
            }
            _obnoZa = device;
        }
        else
        {
            _obnoZa = null;
        }
    }

    private void InitObnoZaCallbacks(ObnoZaDevice device)
    {
        device.FileUploadFinished += FileUploadFinished;
        device.FileUploadProgress += FileUploadProgress;
        device.ReceivedSolidColor += DeviceOnReceivedSolidColor;
        device.WritingInStorage += WritingInStorage;
        device.ReceivedShowingPicture += ShowingNewPicture;
        device.GetSolidColor();
    }

    private void DeInitObnoZaCallbacks(ObnoZaDevice device)
    {
        device.FileUploadFinished -= FileUploadFinished;
        device.FileUploadProgress -= FileUploadProgress;
        device.ReceivedSolidColor -= DeviceOnReceivedSolidColor;
        device.WritingInStorage -= WritingInStorage;
        device.ReceivedShowingPicture -= ShowingNewPicture;
    }

    private void DeviceOnReceivedSolidColor(object? sender, Lib.Util.DevEventArgs.LedArgs e)
    {
    }

    private void FileUploadFinished(object? sender, Lib.Util.DevEventArgs.FileUploadFinishedArgs data)
    {
        // Device events are handled without assuming the UI thread, so each status update is
        // marshalled to the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            FileUploadStatusView.SetProgressMessage("Saving to device storage...");
        });
    }

    private void FileUploadProgress(object? sender, Lib.Util.DevEventArgs.UploadProgressArgs data)
    {
        var device = (ObnoZaDevice?)sender;

        // Cancellation takes effect at the next progress report, which cancels the transfer and
        // deletes the file named in that report on the device.
        if (_cancelButtonPressed)
        {
            device?.CancelFileUpload();
            device?.DeleteFile(data.FileName);
            return;
        }
        MainThread.BeginInvokeOnMainThread(() =>
        {
            FileUploadStatusView.SetProgressMessage($"Uploading to device: {data.ProgressLevel:0}%");
        });
    }

    private void WritingInStorage(object? sender, bool data)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (data) // Started storing in ObnoZa storage
            {
                FileUploadStatusView.SetProgressVisibility(true);
            }
            else // Finished storing
            {
                FileUploadStatusView.SetProgressMessage("Switching image...");
                StartSwitchImageTimer();
            }
        });
        // Once storage writing ends, the device is asked to show the file by name only, taken from
        // the last rendered _imagePath. This call runs on the event's thread, outside the
        // main-thread block.
        if (!data)
        {
            var fileName = Path.GetFileName(_imagePath);
            _obnoZa?.ShowPictureAsync(fileName);
        }
    }

    private void ShowingNewPicture(object? sender, string pictureName)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A showing confirmation ends the wait, so the timeout is stopped before it can fire.
            StopSwitchImageTimer();
            FileUploadStatusView.SetProgressVisibility(false);
            
        });
    }

    private void StartSwitchImageTimer()
    {
        // Any running timer is stopped first so only one timeout is active. After 8 seconds
        // without a showing confirmation, the progress display is hidden.
        StopSwitchImageTimer();
        _switchImageTimeoutTimer = Application.Current!.Dispatcher.CreateTimer();
        _switchImageTimeoutTimer.Interval = TimeSpan.FromSeconds(ImageSwitchTimeoutSeconds);
        _switchImageTimeoutTimer.Tick += (s, e) =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                FileUploadStatusView.SetProgressVisibility(false);
            });
            // Stopping inside the tick makes the timeout fire only once.
            _switchImageTimeoutTimer?.Stop();
        };
        _switchImageTimeoutTimer.Start();
    }

    private void StopSwitchImageTimer()
    {
        if (_switchImageTimeoutTimer != null)
        {
            _switchImageTimeoutTimer.Stop();
            _switchImageTimeoutTimer = null;
        }
    }

    private void LedColorChanged(object? sender, Microsoft.Maui.Graphics.Color data)
    {
        _ledColor = data;
        ObnoZaDisplay.Color = _ledColor;
        // Brightness is set to full so the chosen color is visible on the simulated display.
        ObnoZaDisplay.LedBrightness = 100;
    }

    private void PatternChanged(object? sender, string name)
    {
        // An unknown pattern name gives null and nothing is sent. A found pattern's lines go to
        // the connected device, and are dropped when _obnoZa is null.
        var pattern = Lib.Util.PatternListCommands.PatternListByName(name)?.PatternLines;
        if (pattern is not null)
        {
            _obnoZa?.SetNewCustomPattern(pattern, true);
        }
    }
}
