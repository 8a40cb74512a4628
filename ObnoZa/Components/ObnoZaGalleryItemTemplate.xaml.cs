using ObnoZa.Model.DataModel;
using Microsoft.Maui.Controls.Shapes;

namespace ObnoZa.Components;

public partial class ObnoZaGalleryItemTemplate : ContentView
{
    // Track hover states
    private bool _isHovering;
    /// <summary>
    /// Each event carries the bound model and is raised only while BindingContext is a
    /// ObnoZaImageModel, so an unbound card raises nothing.
    /// </summary>
    public event EventHandler<ObnoZaImageModel>? DeleteClicked;
    public event EventHandler<ObnoZaImageModel>? EditClicked;
    public event EventHandler<ObnoZaImageModel>? PlayClicked;
    public event EventHandler<ObnoZaImageModel>? DownloadClicked;
    public event EventHandler<ObnoZaImageModel>? ShareClicked;
    public event EventHandler<DesignReorderEventArgs>? DesignDropped;

    public ObnoZaGalleryItemTemplate()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Handles Download menu item clicked - raises DownloadClicked event with current model
    /// </summary>
    private void OnDownloadMenuClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            DownloadClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles Share menu item clicked - raises ShareClicked event with current model
    /// </summary>
    private void OnShareMenuClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            ShareClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles Play menu item clicked - raises PlayClicked event with current model
    /// </summary>
    private void OnPlayMenuClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            PlayClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles Edit menu item clicked - raises EditClicked event with current model
    /// </summary>
    private void OnEditMenuClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            EditClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles Delete menu item clicked - raises DeleteClicked event with current model
    /// </summary>
    private void OnDeleteMenuClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            DeleteClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles Delete button clicked - raises DeleteClicked event with current model
    /// </summary>
    private void OnDeleteButtonClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            DeleteClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles Download button clicked - raises DownloadClicked event with current model
    /// </summary>
    private void OnDownloadButtonClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            DownloadClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles Share button clicked - raises ShareClicked event with current model
    /// </summary>
    private void OnShareButtonClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            ShareClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles Edit button clicked - raises EditClicked event with current model
    /// </summary>
    private void OnEditButtonClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            EditClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles Play button clicked - raises PlayClicked event with current model
    /// </summary>
    private void OnPlayButtonClicked(object? sender, EventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            PlayClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles image tapped - raises PlayClicked event with current model
    /// </summary>
    private void OnImageTapped(object? sender, TappedEventArgs e)
    {
        // Tapping the picture counts as play, the same as the play button and the Play menu item.
        if (BindingContext is ObnoZaImageModel model)
        {
            PlayClicked?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Handles pointer entering the component area
    /// </summary>
    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        _isHovering = true;
        UpdateHoverState();
    }

    /// <summary>
    /// Handles pointer exiting the component area
    /// </summary>
    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _isHovering = false;
        UpdateHoverState();
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // Runs once the handler attaches. UpdateHoverState never touches visibility on mobile, so
        // these overlays stay shown there.
        if (DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS)
        {
            // Mobile platforms always show buttons overlay
            EditDownloadShareContainer.IsVisible = true;
            DeleteContainer.IsVisible = true;
        }
    }

    /// <summary>
    /// Updates the visual state based on hover status
    /// </summary>
    private void UpdateHoverState()
    {
        bool isMobile = DeviceInfo.Platform == DevicePlatform.Android ||
                       DeviceInfo.Platform == DevicePlatform.iOS;

        // The resource keys must exist in the application resources as a Color and a double, or
        // the casts throw. Application.Current is assumed to be set.
        if (_isHovering)
        {
            // Hover ON: Show purple border, show buttons, full opacity play button
            ImageBorder.Stroke = new SolidColorBrush((Color)Application.Current!.Resources["PrimaryPurple700"]);
            ImageBorder.StrokeThickness = (double)Application.Current.Resources["CardBorderHoverStrokeThickness"];
            if (!isMobile)
            {
                EditDownloadShareContainer.IsVisible = true;
                DeleteContainer.IsVisible = true;
            }
            PlayButton.Opacity = 1.0;
        }
        else
        {
            // Hover OFF: Hide purple border, hide buttons, reduced opacity play button
            ImageBorder.Stroke = new SolidColorBrush(Colors.Transparent);
            ImageBorder.StrokeThickness = (double)Application.Current!.Resources["CardBorderDefaultStrokeThickness"];
            if (!isMobile)
            {
                EditDownloadShareContainer.IsVisible = false;
                DeleteContainer.IsVisible = false;
            }
            // Matches the opacity set in XAML, so a card that has never been hovered and one the
            // pointer has just left look the same.
            PlayButton.Opacity = 0.7;
        }
    }

    private void OnDragStarting(object? sender, DragStartingEventArgs e)
    {
        if (BindingContext is ObnoZaImageModel model)
        {
            // The key must match the one read in OnDrop. With no model bound, no payload is set,
            // and a drop of this drag does nothing.
            e.Data.Properties["DraggedDesign"] = model;
        }
    }

    private void OnDropCompleted(object? sender, DropCompletedEventArgs e)
    {
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Every card accepts the drag, including the first one. The first item is refused only in
        // OnDrop.
        e.AcceptedOperation = DataPackageOperation.Copy;
    }

    private void OnDrop(object? sender, DropEventArgs e)
    {
        // Drags from other sources lack this key or carry another type, and are ignored.
        if (e.Data.Properties.TryGetValue("DraggedDesign", out var draggedDataObj))
        {
            if (draggedDataObj is ObnoZaImageModel draggedModel && BindingContext is ObnoZaImageModel targetModel)
            {
                // Dropping a design onto itself raises nothing. The first-item check below also
                // blocks any move onto position one.
                if (ReferenceEquals(draggedModel, targetModel)) return;
                if (targetModel.IsFirstItem) return; // Do not allow dropping onto the first item
                
                DesignDropped?.Invoke(this, new DesignReorderEventArgs(draggedModel, targetModel));
            }
        }
    }
}
