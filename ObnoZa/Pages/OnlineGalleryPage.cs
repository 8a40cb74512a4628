using ObnoZa.Handlers;
using ObnoZa.Lib.Global;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Http;
using ObnoZa.Resources.Strings;
using ObnoZa.ViewModels;
using ObnoZa.Windows.EventArgsClasses;
using ObnoZa.Windows.Helpers;

namespace ObnoZa.Pages;

/// <summary>
/// Online Gallery page for viewing public IG designs fetched from the cloud server.
/// </summary>
[QueryProperty("Port", "port")]
public partial class OnlineGalleryPage : ContentPage {

	#region Nested classes

	/// <summary>
	/// Access class to let CellularGalleryPage access only the grid for setting initial list size.
	/// </summary>
	public class PageAccessObject
	{
		/// <summary>
		/// the grid with receiving the images,
		/// </summary>
		public Grid IgUrlThumbnail { get; set; } = new();

		/// <summary>
		/// CellularHelper delegate to pass new data into gallery.
		/// </summary>
		public Action<IgImage>? NewGallerySelected { get; set; }
	}

	#endregion


	#region Public properties
	
	/// <summary>
	/// Gets the calulated width of each gallery image
	/// </summary>
	public double GalleryImageWidth {
		get => galleryImageWidth;
		private set {
			galleryImageWidth = value;
			ChangeSize();
		}
	}

	/// <summary>
	/// defines the cell size, image size = cellSize - 2 * border
	/// </summary>
	public static double CellSize => 160;

    /// <summary>
    /// Gets or sets the port passed via the query parameter (?port=XXXX).
    /// </summary>
    public int Port {
        set => port = value;
        get => port;
    }
	#endregion


	#region Private properties

	private static ILog Log => LogService.Instance.GetLog(nameof(OnlineGalleryPage));

	#endregion


	#region Private fields

	private double galleryImageWidth = CellSize - 2 * 4; // minus border
	static PageAccessObject cellularGalleryPageAccess = new();
	private int port = 1234;

	#endregion


	#region Public methods

	/// <summary>
	/// Called when swiped from CellularGalleryPage.
	/// On some devices the page implicitly pops backstack, but not always.
	/// </summary>
	/// <returns></returns>
	public bool OnBackNavigation() {
		Log.Write();
		if( BindingContext is CellularGalleryModel model
		&& Shell.Current.Navigation.NavigationStack.Count == 2
		&& Shell.Current.Navigation.NavigationStack[0] is CellularGalleryPage cellularGalleryPage
		) {
			model.IsVisible = false;
			cellularGalleryPage.Dispatcher.Dispatch(() => cellularGalleryPage.OnBackNavigation());
#if ANDROID || IOS
			Navigation.PopAsync(false);
#else
			Navigation.PopAsync();
#endif
			return true;
		}
		return false;
	}

	/// <summary>
	/// Gets the access data a <see cref="PageAccessObject"/> from CellularGalleryPage.
	/// </summary>
	/// <returns>A <see cref="PageAccessObject"/>.</returns>
	public static PageAccessObject GetAccessObject() {
		cellularGalleryPageAccess = new();
		return cellularGalleryPageAccess;
	}

	/// <summary>
	/// Navigates back to CellularGalleryPage and triggers a re-render.
	/// Call this after saving a new design so CellularGalleryPage reflects the change.
	/// </summary>
	public async Task RequestUiUpdate() {
		await Shell.Current.GoToAsync("..", false); 
		cellularGalleryPageAccess.NewGallerySelected?.Invoke(((CellularGalleryModel)BindingContext).SelectedIgImageOrDefault);
	}

	#endregion


	#region Private methods

	/// <summary>
	/// Builds the card template for a single gallery item.
	/// </summary>
	private DataTemplate CreateIgCardTemplate() => new(() => {
		var cardLayout = new VerticalStackLayout {
			Spacing = 4,
			Margin = new Thickness(4),
		};
		cardLayout.SizeChanged += OnCardSizeChanged;

		var cardBorder = new Border {
			Style = (Style?)GetStaticResource("GalleryCardBorder"),
			Margin = new Thickness(0),
		};
		cardBorder.SetBinding(ToolTipProperties.TextProperty,
			new Binding(nameof(IgImage.Title), converter: (IValueConverter?)GetStaticResource("PlayTooltipConverter")));

		var tapGesture = new TapGestureRecognizer();
		tapGesture.Tapped += OnIgCardTapped;
		cardBorder.GestureRecognizers.Add(tapGesture);

		var pointerGesture = new PointerGestureRecognizer();
		pointerGesture.PointerEntered += OnIgCardPointerEntered;
		pointerGesture.PointerExited += OnIgCardPointerExited;
		cardBorder.GestureRecognizers.Add(pointerGesture);

		var playItem = new MenuFlyoutItem { Text = AppResources.Menu_Play };
		playItem.Clicked += OnIgPlayMenuClicked;
		var downloadItem = new MenuFlyoutItem { Text = AppResources.Button_Download };
		downloadItem.Clicked += OnIgDownloadMenuClicked;
		var saveAsDesignItem = new MenuFlyoutItem { Text = AppResources.Gallery_SaveAsNewDesign };
		saveAsDesignItem.Clicked += OnIgSaveAsDesignMenuClicked;
		var contextMenu = new MenuFlyout();
		contextMenu.Add(playItem);
		contextMenu.Add(downloadItem);
		contextMenu.Add(saveAsDesignItem);
		FlyoutBase.SetContextFlyout(cardBorder, contextMenu);

		var cardGrid = new Grid();

		var igCardImage = new Microsoft.Maui.Controls.Image {
			Aspect = Aspect.AspectFill,
			IsAnimationPlaying = true,
		};
		igCardImage.SetBinding(Microsoft.Maui.Controls.Image.SourceProperty, nameof(IgImage.PreviewUrl));

		var loadingIndicator = new ActivityIndicator {
			IsRunning = true,
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			WidthRequest = 24,
			HeightRequest = 24,
		};
		loadingIndicator.SetBinding(VisualElement.IsVisibleProperty,
			new Binding(nameof(Microsoft.Maui.Controls.Image.IsLoading), source: igCardImage));
		loadingIndicator.SetAppThemeColor(ActivityIndicator.ColorProperty,
			(Color)GetStaticResource("PrimaryPurple500")!,
			(Color)GetStaticResource("White")!);

		cardGrid.Children.Add(loadingIndicator);
		cardGrid.Children.Add(igCardImage);
		cardBorder.Content = cardGrid;
		cardLayout.Children.Add(cardBorder);

		var titleLabel = new Label {
			Style = (Style?)GetStaticResource("ThumbnailCaptionText"),
			HorizontalOptions = LayoutOptions.Fill,
			HorizontalTextAlignment = TextAlignment.Center,
			MaxLines = 1,
			LineBreakMode = LineBreakMode.TailTruncation,
		};
		titleLabel.SetBinding(Label.TextProperty, nameof(IgImage.Title));
		cardLayout.Children.Add(titleLabel);

		return cardLayout;
	});

	private object? GetStaticResource(string key) {
		if( Resources.TryGetValue(key, out var value) )
			return value;
		if( Application.Current?.Resources.TryGetValue(key, out value) == true )
			return value;
		return null;
	}
	
	private void OnCardSizeChanged(object? sender, EventArgs e) {
		var frame = (VisualElement)sender!;
		var galleryImageWidth = frame.Width - 2 * 4; // minus border
		if( IsLoaded ) {
			GalleryImageWidth = galleryImageWidth;
			return;
		}
		this.galleryImageWidth = galleryImageWidth;
	}

	private void Switch_Toggled(object? sender, ToggledEventArgs e) {
		((CellularGalleryModel)BindingContext).NotifyIsIgImageUnmodified();
		FilterIgImages();
	}

	private void QueryText_TextChanged(object? sender, TextChangedEventArgs e) {
		((CellularGalleryModel)BindingContext).NotifyIsIgImageUnmodified();
		FilterIgImages();	
	}

    private void GalleryImageListView_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        Log.Write();
		var model = ((CellularGalleryModel)BindingContext);
		model.IsVisible = true;
        if ( model.IgImageItems.Count == 0 || e.CurrentSelection.Count != 1 ) {
			model.SelectedIgImage = null;
			return;
		}
		model.SelectedIgImage = (IgImage)e.CurrentSelection[0];
    }		

	private async void Image_Tapped(object? sender, TappedEventArgs e) {
		Log.Write();
		var seconds = await AppService.UpdateButtonRgbStatusAsync();
		(sender ?? throw new ArgumentNullException(nameof(sender))).AnimateAsync("PressAnimation");
		var model = (CellularGalleryModel)BindingContext;
		if( model.SelectedIgImage is null )
			return;
		await AppService.SendPreviewAsync(seconds, model.SelectedIgImage);
	}

	private async void Image_Threshold_Reached(object? sender, EventArgs e) {
		Log.Write();
		var seconds = await AppService.UpdateButtonRgbStatusAsync();
		((CellularGalleryModel)BindingContext).NotifyIsIgImageModified();
		var verticalThreshold = (double)sender!;

		await AppService.StartIntensityAnimationAsync(seconds, (BindingContext as CellularGalleryModel)?.SelectedIgImage, verticalThreshold);
	}

	private async void Image_PingPong_Toggled(object? sender, EventArgs e) {
		Log.Write();
		var seconds = await AppService.UpdateButtonRgbStatusAsync();
		((CellularGalleryModel)BindingContext).NotifyIsIgImageModified();
		var verticalThreshold = (double)sender!;
		await AppService.StartPingPongAnimationAsync(seconds, (BindingContext as CellularGalleryModel)?.SelectedIgImage, verticalThreshold);
	}

	private async void AppThemeButton_Clicked(object? sender, EventArgs e) {
		Log.Write();
		(sender ?? throw new ArgumentNullException(nameof(sender))).AnimateAsync("PressAnimation");
		var model = ((CellularGalleryModel)BindingContext);
		var selectedIgImage = model.SelectedIgImage;
		var seconds = await AppService.UpdateButtonRgbStatusAsync();
		if( seconds < SettingsViewModel.ButtonRgbUpdateSeconds
			&& selectedIgImage is not null ) {
			await AppService.ChangeIgArtAsync(selectedIgImage);
		}
		await Shell.Current.GoToAsync($"{nameof(SceneDefinerPage)}?port={Port}", false);
	}

	private void OnIgCardTapped(object? sender, EventArgs e) {
		Log.Write();
		var image = (IgImage)((BindableObject)sender!).BindingContext;
		((CellularGalleryModel)BindingContext).SelectedIgImage = image;
		Log.Write(image.Id);
	}

	private void OnIgCardPointerEntered(object? sender, PointerEventArgs e) {
		Log.Write();
		((Microsoft.Maui.Controls.View)sender!).Scale = 1.1;
		((Microsoft.Maui.Controls.View)sender!).ZIndex = 1;
	}

	private void OnIgCardPointerExited(object? sender, PointerEventArgs e) {
		Log.Write();
		((Microsoft.Maui.Controls.View)sender!).Scale = 1.0;
		((Microsoft.Maui.Controls.View)sender!).ZIndex = 0;
	}

	private async void OnIgPlayMenuClicked(object? sender, EventArgs e) {
		Log.Write();
		var image = (IgImage)((sender ?? throw new ArgumentNullException(nameof(sender))) as MenuFlyoutItem)!.BindingContext;
		var model = (CellularGalleryModel)BindingContext;
		model.SelectedIgImage = image;
		var seconds = await AppService.UpdateButtonRgbStatusAsync();
		await AppService.ChangeIgArtAsync(image);
		await Shell.Current.GoToAsync($"{nameof(SceneDefinerPage)}?port={Port}", false);
	}

	private async void OnIgDownloadMenuClicked(object? sender, EventArgs e) {
		Log.Write();
		var image = (IgImage)((sender ?? throw new ArgumentNullException(nameof(sender))) as MenuFlyoutItem)!.BindingContext;
		((CellularGalleryModel)BindingContext).SelectedIgImage = image;
		await AppService.PreviewImageSourceAsync(image.ContentUrl);
	}

	private async void OnIgSaveAsDesignMenuClicked(object? sender, EventArgs e) {
		Log.Write();
		var image = (IgImage)((sender ?? throw new ArgumentNullException(nameof(sender))) as MenuFlyoutItem)!.BindingContext;
		((CellularGalleryModel)BindingContext).SelectedIgImage = image;
		await AppService.SaveIgImageAsNewDesignAsync(image);
		await RequestUiUpdate();
	}

	#endregion
}
