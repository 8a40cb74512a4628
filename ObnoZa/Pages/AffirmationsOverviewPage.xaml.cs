/*
 * Lists affirmation images from the user settings and sends a chosen image, plus its LED color, to
 * the device registered for the port passed in through Shell navigation. The Port setter and
 * OnAppearing look up the device model, subscribe to its connection changes and hook the device's
 * upload events; OnDisappearing unhooks them and clears the device reference. To play an image,
 * the code compares the local file length with the size the device reports: equal sizes show the
 * picture directly, and anything else uploads the file first. Upload progress, storage-write and
 * picture-shown events then drive the status view, and the end of the storage write triggers the
 * show call for the file named in _playFileName. A dispatcher timer hides the status view if no
 * picture-shown event follows within eight seconds.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ObnoZa.Lib;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Model.DataModel;
using ObnoZa.Popups;
using ObnoZa.Utils;
using ObnoZa.ViewModel;
using CommunityToolkit.Maui.Views;
using DeviceModel = ObnoZa.Model.DataModel.DeviceModel;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class AffirmationsOverviewPage : ContentPage
{
    private DesignTemplatesItemContainerViewModel _designTemplates;
    /// <summary>
    /// Starts true and is recomputed from the image list count in OnAppearing and after each
    /// deletion, so an empty list shows the intro text.
    /// </summary>
    private bool _isVisibleIntroText = true;

    private string _port;
    /// <summary>
    /// Current device, or null while disconnected or after the page has disappeared; each play path
    /// reads it before talking to the device.
    /// </summary>
    private ObnoZaDevice _obnoZa;
    /// <summary>
    /// Reset at the start of every play request and checked on each upload progress event, so
    /// cancelling takes effect at the next progress report rather than immediately.
    /// </summary>
    private bool _cancelButtonPressed;
    /// <summary>
    /// File name of the latest play request; WritingInStorage shows this name when the storage
    /// write ends, so a newer request made before then changes which picture is shown.
    /// </summary>
    private string _playFileName = string.Empty;
    private DeviceModel _deviceModel;
    private IDispatcherTimer _switchImageTimeoutTimer;
    /// <summary>
    /// Seconds after "Switching image..." appears before the status view is hidden when no
    /// picture-shown event has arrived.
    /// </summary>
    private const int ImageSwitchTimeoutSeconds = 8;

    public AffirmationsOverviewPage()
    {
        // The binding context is set before InitializeComponent so that the XAML bindings resolve
        // against this page.
        BindingContext = this;
        InitializeComponent();

        AddNewItemCommand = new Command(OnAddNewItem);
        HandleItemTappedCommand = new Command<ObnoZaImageModel>(OnItemTapped);
        HandleItemEditCommand = new Command<ObnoZaImageModel>(OnItemEdit);

        // These assignments come after InitializeComponent because that call creates
        // ListDesignTemplates.
        ListDesignTemplates.AddItemCommand = AddNewItemCommand;
        ListDesignTemplates.ItemTappedCommand = HandleItemTappedCommand;
        ListDesignTemplates.ItemEditCommand = HandleItemEditCommand;

        DesignTemplates = UserSettings.Instance.DesignTemplates;
        // The view is given the settings' list object itself, so removing an item from
        // UserSettings.Instance.AffirmationsImageList acts on the same collection the view
        // displays.
        CustomImageListView.ItemsSource = UserSettings.Instance.AffirmationsImageList;
    }

    public string Port
    {
        get => _port;
        set
        {
            _port = value;
            OnPropertyChanged();

            // A null port returns early, leaving any earlier device model and device reference in
            // place.
            if (_port == null) return;

            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (_deviceModel == null) return;

            // This also runs from OnAppearing, so InitDeviceModel can run twice for one port; it
            // removes the device callbacks before adding them, which keeps them from being
            // attached twice.
            InitDeviceModel(_deviceModel);
        }
    }

    public bool IsVisibleIntroText
    {
        get => _isVisibleIntroText;
        set
        {
            _isVisibleIntroText = value;
            OnPropertyChanged();
        }
    }

    public DesignTemplatesItemContainerViewModel DesignTemplates
    {
        get => _designTemplates;
        set
        {
            _designTemplates = value;
            OnPropertyChanged();
        }
    }

    private Command AddNewItemCommand { get; }
    private Command HandleItemTappedCommand { get; }
    private Command HandleItemEditCommand { get; }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        IsVisibleIntroText = UserSettings.Instance.AffirmationsImageList.Count <= 0;

        if (_port == null) return;

        _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
        if (_deviceModel == null) return;

        InitDeviceModel(_deviceModel);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // The model is looked up again by port here instead of taken from _deviceModel, so it
        // reflects the current settings entry.
        if (_port != null)
        {
            var deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (deviceModel != null)
            {
                DeInitDeviceModel(deviceModel);
            }
        }

        // Hiding the status view and stopping the timer keep a pending tick from changing the view
        // after the page has gone.
        FileUploadStatusView.SetProgressVisibility(false);
        FileUploadStatusView.SetWarningVisibility(false);

        StopSwitchImageTimer();
    }

    private async void OnAddNewItem()
    {
        try
        {
            // A new item passes null as selectedImage, while the edit handlers pass the tapped
            // item under the same key.
            var queryAttributes = new ShellNavigationQueryParameters
            {
                { "selectedImage", null },
                { "port", _port }
            };

            await Shell.Current.GoToAsync("//AffirmationsEdit", true, queryAttributes);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }
    }

    private void OnItemTapped(ObnoZaImageModel item)
    {
        // Items without a path are ignored here; the other play handlers pass the path on without
        // checking it.
        if (string.IsNullOrEmpty(item.ImagePath)) return;

        PlayCustomImage(item.ImagePath);
        SetLedColor(item.LedColor);
    }

    private async void OnItemEdit(ObnoZaImageModel item)
    {
        try
        {
            var queryAttributes = new ShellNavigationQueryParameters
            {
                { "selectedImage", item },
                { "port", _port }
            };

            await Shell.Current.GoToAsync("//AffirmationsEdit", true, queryAttributes);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }
    }

    private void OnCustomImageListItemTapped(object sender, SelectionChangedEventArgs e)
    {
        var cv = (CollectionView)sender;
        if (cv.SelectedItem is not ObnoZaImageModel data) return;

        PlayCustomImage(data.ImagePath);
        SetLedColor(data.LedColor);

        // Clearing the selection lets the same item be tapped again; the SelectionChanged this
        // raises has no selected item and stops at the type check above.
        cv.SelectedItem = null;
    }

    private void OnCustomImageListItemDeleteClicked(object sender, ObnoZaImageModel e)
    {
        var popup = new CustomAlertPopup("Confirm deletion", "Are you sure you want to delete this image? \nThis action cannot be undone.");
        // Nothing is removed unless the popup reports true; the steps then run in order: list
        // entry, local file, device copy, intro flag, saved list.
        popup.DeleteEvent += (_, arg) =>
        {
            if (!arg) return;

            UserSettings.Instance.AffirmationsImageList.Remove(e);
            File.Delete(e.ImagePath);
            RemoveImageFromObnoZa(e.ImagePath);

            IsVisibleIntroText = UserSettings.Instance.AffirmationsImageList.Count <= 0;
            UserSettings.Instance.SaveAffirmationsImageList();
        };

        this.ShowPopup(popup);
    }

    private async void OnCustomImageListItemEditClicked(object sender, ObnoZaImageModel model)
    {
        try
        {
            var queryAttributes = new ShellNavigationQueryParameters
            {
                { "selectedImage", model },
                { "port", _port }
            };

            await Shell.Current.GoToAsync("//AffirmationsEdit", true, queryAttributes);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }
    }

    private void OnCustomImageListItemPlayClicked(object sender, ObnoZaImageModel e)
    {
        PlayCustomImage(e.ImagePath);
        SetLedColor(e.LedColor);
    }

    private void OnCancelButtonPressed(object sender, EventArgs e)
    {
        _cancelButtonPressed = true;
    }

    private void RemoveImageFromObnoZa(string path)
    {
        if (_obnoZa == null) return;

        var fileName = Path.GetFileName(path);
        // The device copy is deleted only when the device reports a file with that name; with no
        // device connected, only the local data is removed.
        if (_obnoZa.GetFileInfo(fileName) != null) _obnoZa.DeleteFile(fileName);
    }

    private void PlayCustomImage(string path)
    {
        _cancelButtonPressed = false;
        _playFileName = Path.GetFileName(path);

        if (_obnoZa == null)
        {
            var popup = new InfoPopup("Can't activate image. Device is disconnected!");
            this.ShowPopup(popup);
            return;
        }

        // Example: a 20480-byte local file and a device size of 20480 show at once; a device size
        // of 10240 makes the file upload again.
        if (_obnoZa.GetFileInfo(_playFileName) != null)
        {
            var fileLength = new FileInfo(path).Length;
            // devLength is nullable, and a null size never equals fileLength, so in that case the
            // else branch uploads the file.
            var devLength = _obnoZa?.GetFileInfo(_playFileName)?.Size;

            if (fileLength == devLength)
                _obnoZa?.ShowPictureAsync(_playFileName);
            else
                _obnoZa?.SendNewFile(path);
        }
        else
        {
            _obnoZa?.SendNewFile(path);
        }
    }

    private void SetLedColor(string hexColor)
    {
        // The color string is parsed as a hex color such as "#FF0000" and sent straight away,
        // without waiting for an upload to finish.
        var color = Microsoft.Maui.Graphics.Color.FromArgb(hexColor);
        _deviceModel?.SetLedColor(color);
    }

    private void InitDeviceModel(DeviceModel deviceModel)
    {
        deviceModel.ConnectionStateChanged += ConnectionStateChanged;

        // The serial device can be null while disconnected; ConnectionStateChanged sets _obnoZa
        // later in that case.
        _obnoZa = deviceModel.SerialDevice;
        if (_obnoZa == null) return;

        DeInitObnoZaCallbacks(_obnoZa);
        InitObnoZaCallbacks(_obnoZa);
    }

    private void DeInitDeviceModel(DeviceModel deviceModel)
    {
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;

        // Callbacks are removed only when the model holds an ObnoZaDevice; the connection handler
        // is removed in either case.
        if (deviceModel.SerialDevice is not ObnoZaDevice obnoZa) return;
        _obnoZa = obnoZa;

        DeInitObnoZaCallbacks(_obnoZa);
        _obnoZa = null;
    }

    /// <summary>
    /// True means connected. The device reference is taken from the sender only when it is a
    /// ObnoZaDevice. On disconnect the reference is cleared, so play attempts show the
    /// disconnected popup.
    /// </summary>
    private void ConnectionStateChanged(object sender, bool data)
    {
        if (data)
        {
            if (sender is not DeviceModel model) return;
            if (model.SerialDevice is not ObnoZaDevice obnoZa) return;

            _obnoZa = obnoZa;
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
        device.WritingInStorage += WritingInStorage;
        device.ReceivedShowingPicture += ShowingNewPicture;
    }

    private void DeInitObnoZaCallbacks(ObnoZaDevice device)
    {
        device.FileUploadFinished -= FileUploadFinished;
        device.FileUploadProgress -= FileUploadProgress;
        device.WritingInStorage -= WritingInStorage;
        device.ReceivedShowingPicture -= ShowingNewPicture;
    }

    private void FileUploadFinished(object sender, FileUploadFinishedArgs data)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            FileUploadStatusView.SetProgressMessage("Saving to device storage...", true);
        });
    }

    private void FileUploadProgress(object sender, UploadProgressArgs data)
    {
        // The direct cast requires the sender to be an ObnoZaDevice; the null-conditional calls
        // below only cover a null sender.
        var device = (ObnoZaDevice)sender;

        // On cancel, the upload is stopped and the partly written file is deleted under the name
        // from the event, and no progress is shown for this report.
        if (_cancelButtonPressed)
        {
            device?.CancelFileUpload();
            device?.DeleteFile(data.FileName);
            return;
        }

        // Device events can arrive off the UI thread, so view updates are posted to the main
        // thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The "0" format rounds the value, so a progress of 42.6 shows as 43%.
            FileUploadStatusView.SetProgressMessage($"Uploading to device: {data.ProgressLevel:0}%", true);
        });
    }

    private void WritingInStorage(object sender, bool data)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // True means the device has started writing to storage; false means writing is done
            // and the switch to the new picture begins.
            if (data) FileUploadStatusView.SetProgressVisibility(true);
            else
            {
                FileUploadStatusView.SetProgressMessage("Switching image...", true);
                StartSwitchImageTimer();
            }
        });

        // This call runs on the thread that raised the event, not inside the main-thread block
        // above.
        if (!data) _obnoZa?.ShowPictureAsync(_playFileName);
    }

    private void ShowingNewPicture(object sender, string pictureName)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A picture-shown event ends the switching phase, so the timeout is stopped before the
            // status view is hidden.
            StopSwitchImageTimer();
            FileUploadStatusView.SetProgressVisibility(false);
        });
    }

    private void StartSwitchImageTimer()
    {
        // The previous timer is stopped first so that only one timeout is pending at a time.
        StopSwitchImageTimer();
        _switchImageTimeoutTimer = Application.Current.Dispatcher.CreateTimer();
        _switchImageTimeoutTimer.Interval = TimeSpan.FromSeconds(ImageSwitchTimeoutSeconds);
        _switchImageTimeoutTimer.Tick += (s, e) =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                FileUploadStatusView.SetProgressVisibility(false);
            });
            // Stopping the timer inside its own tick makes it fire once; the field keeps its value
            // until StopSwitchImageTimer clears it.
            _switchImageTimeoutTimer?.Stop();
        };
        _switchImageTimeoutTimer.Start();
    }
    private void StopSwitchImageTimer()
    {
        // The null check lets this be called when no timer exists, as happens from OnDisappearing
        // and ShowingNewPicture.
        if (_switchImageTimeoutTimer != null)
        {
            _switchImageTimeoutTimer.Stop();
            _switchImageTimeoutTimer = null;
        }
    }
}
