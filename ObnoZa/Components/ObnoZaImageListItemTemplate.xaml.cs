/*
 * Turns taps on a list row's delete, edit and play image buttons into events that carry the row's
 * ObnoZaImageModel. Each handler reads the tapped button's binding context and raises its own
 * event only when that context is an ObnoZaImageModel.
 */
using System;
using Microsoft.Maui.Controls;

using ObnoZa.Model.DataModel;

namespace ObnoZa.Components;

public partial class ObnoZaImageListItemTemplate : ContentView
{
	public ObnoZaImageListItemTemplate()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Listeners get this view as sender and the bound model as the argument, so they need not look
	/// up the row themselves.
	/// </summary>
	public event EventHandler<ObnoZaImageModel>? DeleteClicked;
	public event EventHandler<ObnoZaImageModel>? EditClicked;
	public event EventHandler<ObnoZaImageModel>? PlayClicked;

	private void OnDeleteImageButtonClicked (Object sender, EventArgs e)
	{
		// A sender that is not an ImageButton is ignored, and no event is raised.
		var imageButton = sender as ImageButton;
		if (imageButton == null) return;

		// A row whose context is not a ObnoZaImageModel raises nothing, so listeners never get a
		// null image.
		var model = imageButton!.BindingContext as ObnoZaImageModel;
		if (model != null)
		{
			DeleteClicked?.Invoke (this, model);
		}
	}
	private void OnEditImageButtonClicked (Object sender, EventArgs e)
	{
		var imageButton = sender as ImageButton;
		if (imageButton == null) return;

		var model = imageButton!.BindingContext as ObnoZaImageModel;
		if (model != null)
		{
			EditClicked?.Invoke (this, model);
		}
	}
	private void OnPlayImageButtonClicked (Object sender, EventArgs e)
	{
		var imageButton = sender as ImageButton;
		if (imageButton == null) return;

		var model = imageButton!.BindingContext as ObnoZaImageModel;
		if (model != null)
		{
			PlayClicked?.Invoke (this, model);
		}
	}
}
