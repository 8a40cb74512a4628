/*
 * A status strip that shows a progress, success or warning state, with each setter also hiding the
 * indicators of the other states it knows about, so the most recent call usually decides what is
 * on screen. The progress state runs a spinner beside a label and can add a cancel button. The
 * success and warning states stop the spinner and show their own label and image, and the warning
 * state can add a retry button. Padding drops to zero when a setter hides its state and otherwise
 * uses VisiblePadding. Visible messages are announced to screen readers, the progress label can
 * carry a file-details tooltip, and button clicks are re-raised as events.
 */
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.IO;

namespace ObnoZa.Controls;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Not applicable on non-Windows platforms")]
public partial class ProgressStatusView : ContentView
{
	public bool ShowCancelButton
	{
		get => (bool)GetValue(ShowCancelButtonProperty);
		set => SetValue(ShowCancelButtonProperty, value);
	}
	/// <summary>
	/// This is read only when SetProgressVisibility or SetProgressMessage runs, so changing it does
	/// not show or hide the cancel button until the next such call.
	/// </summary>
	public new static readonly BindableProperty ShowCancelButtonProperty = BindableProperty.Create(nameof(ShowCancelButton), typeof(bool), typeof(ProgressStatusView), false, BindingMode.TwoWay);

	public Microsoft.Maui.Controls.LayoutOptions ContentAlignment
	{
		get => (Microsoft.Maui.Controls.LayoutOptions)GetValue(ContentAlignmentProperty);
		set => SetValue(ContentAlignmentProperty, value);
	}
	/// <summary>
	/// MAUI does not call propertyChanged for the default value, so MainGrid keeps its markup
	/// alignment until this property is assigned a different value.
	/// </summary>
	public new static readonly BindableProperty ContentAlignmentProperty = BindableProperty.Create(nameof(ContentAlignment), typeof(Microsoft.Maui.Controls.LayoutOptions), typeof(ProgressStatusView), Microsoft.Maui.Controls.LayoutOptions.End, BindingMode.TwoWay, propertyChanged: OnContentAlignmentChanged);

	public Microsoft.Maui.Thickness VisiblePadding
	{
		get => (Microsoft.Maui.Thickness)GetValue(VisiblePaddingProperty);
		set => SetValue(VisiblePaddingProperty, value);
	}
	/// <summary>
	/// The default is a uniform 16. It is copied into MainGrid.Padding only when a setter runs with
	/// isVisible true, so later changes wait for the next setter call.
	/// </summary>
	public new static readonly BindableProperty VisiblePaddingProperty = BindableProperty.Create(nameof(VisiblePadding), typeof(Microsoft.Maui.Thickness), typeof(ProgressStatusView), new Microsoft.Maui.Thickness(16), BindingMode.TwoWay);

	public ProgressStatusView()
	{
		InitializeComponent();
	}

	public event EventHandler? CancelButtonPressed;
	public event EventHandler? RetryButtonPressed;

	private static void OnContentAlignmentChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		if (bindable is ProgressStatusView view && newValue is Microsoft.Maui.Controls.LayoutOptions newAlign)
		{
			view.MainGrid.HorizontalOptions = newAlign;
		}
	}

	public void SetProgressVisibility(bool isVisible)
	{
		// The cancel button needs both the visible flag and ShowCancelButton.
		CancelImageButton.IsVisible = isVisible && ShowCancelButton;
		ProgressLabel.IsVisible = isVisible;
		ActivityIndicator.IsRunning = isVisible;
		ActivityIndicator.IsVisible = isVisible;
		MainGrid.Padding = isVisible ? VisiblePadding : new Microsoft.Maui.Thickness(0);

		// Hiding also clears the tooltip and hides the success, warning and retry items. Showing
		// leaves them as they were.
		if (!isVisible)
		{
			ClearProgressTooltip();

            SuccessLabel.IsVisible = false;
            SuccessImage.IsVisible = false;
			WarningLabel.IsVisible = false;
			WarningImage.IsVisible = false;
			RetryImageButton.IsVisible = false;
		}
	}

	/// <summary>
	/// Sets the progress message.
	/// </summary>
	/// <param name="status">The message to display</param>
	/// <param name="isVisible">Whether to show the status label</param>
	/// <param name="announce">Whether to announce status changes to screen readers</param>
	public void SetProgressMessage(string status, bool isVisible = true, bool announce = true)
	{
		CancelImageButton.IsVisible = isVisible && ShowCancelButton;
		ProgressLabel.Text = status;
		ProgressLabel.IsVisible = isVisible;
		ActivityIndicator.IsRunning = isVisible;
		ActivityIndicator.IsVisible = isVisible;
		WarningLabel.IsVisible = false;
		WarningImage.IsVisible = false;
		SuccessLabel.IsVisible = false;
		SuccessImage.IsVisible = false;
		RetryImageButton.IsVisible = false;
		MainGrid.Padding = isVisible ? VisiblePadding : new Microsoft.Maui.Thickness(0);

		// Announce important status changes for accessibility
		if (isVisible && announce)
		{
			// Callers can pass announce false for rapid updates so screen readers are not flooded.
			Utils.AccessibilityHelper.SafeAnnounce(status);
		}
	}

	public void SetSuccessMessage(string status, bool isVisible = true)
	{
		SuccessLabel.Text = status;
		SuccessLabel.IsVisible = isVisible;
		SuccessImage.IsVisible = isVisible;
		CancelImageButton.IsVisible = false;
		ProgressLabel.IsVisible = false;
		ActivityIndicator.IsRunning = false;
		ActivityIndicator.IsVisible = false;
		WarningLabel.IsVisible = false;
		WarningImage.IsVisible = false;
		RetryImageButton.IsVisible = false;
		MainGrid.Padding = isVisible ? VisiblePadding : new Microsoft.Maui.Thickness(0);

		// Announce success for accessibility
		if (isVisible)
		{
			Utils.AccessibilityHelper.SafeAnnounce(status);
		}
	}

	public void SetWarningVisibility(bool isVisible)
	{
		WarningLabel.IsVisible = isVisible;
		WarningImage.IsVisible = isVisible;
		// Only the warning label and image change here, but the grid padding follows this flag.
		// Hiding the warning therefore zeroes the padding even if another indicator is still
		// shown.
		MainGrid.Padding = isVisible ? VisiblePadding : new Microsoft.Maui.Thickness(0);
	}

	public void SetWarningMessage(string status, bool isVisible = true, bool showRetry = false)
	{
		WarningLabel.Text = status;
		WarningLabel.IsVisible = isVisible;
		WarningImage.IsVisible = isVisible;
		// Retry appears only when the warning is visible and showRetry is true. Its click reaches
		// RetryButtonPressed.
		RetryImageButton.IsVisible = isVisible && showRetry;
		CancelImageButton.IsVisible = false;
		ProgressLabel.IsVisible = false;
		ActivityIndicator.IsRunning = false;
		ActivityIndicator.IsVisible = false;
		SuccessLabel.IsVisible = false;
		SuccessImage.IsVisible = false;
		MainGrid.Padding = isVisible ? VisiblePadding : new Microsoft.Maui.Thickness(0);
		ClearProgressTooltip(); // Hide tooltip when showing warning

		// Announce warning for accessibility
		if (isVisible)
		{
			Utils.AccessibilityHelper.SafeAnnounce(status);
		}
	}

	/// <summary>
	/// Sets the tooltip text to show when hovering over the progress label.
	/// </summary>
	/// <param name="tooltip">The tooltip text to display, or null/empty to clear</param>
	public void SetProgressTooltip(string tooltip)
	{
		ToolTipProperties.SetText(ProgressLabel, tooltip);
	}

	/// <summary>
	/// Clears the tooltip from the progress label.
	/// </summary>
	public void ClearProgressTooltip()
	{
		// An empty string removes the tooltip.
		ToolTipProperties.SetText(ProgressLabel, string.Empty);
	}

	/// <summary>
	/// Shows file info (filename and size) as a tooltip on the status label.
	/// </summary>
	/// <param name="filePath">Path to the file</param>
	public void SetFileInfoTooltip(string filePath)
	{
		// Any exception while reading the file or building the text is swallowed, so the previous
		// tooltip stays in place.
		try
		{
			// If the path is empty or the file does not exist, the method returns and the existing
			// tooltip is kept.
			if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
			{
				return;
			}

			var fileInfo = new FileInfo(filePath);
			var lines = new List<string>
			{
				fileInfo.Name,
				$"{ByteSizeLib.ByteSize.FromBytes(fileInfo.Length)}"
			};

			// Add optimization info if available
			var optimizationInfo = Utils.SkiaSharpTextEditUtils.LastOptimizationInfo;
			if (optimizationInfo != null && optimizationInfo.WasOptimized)
			{
				var originalSize = ByteSizeLib.ByteSize.FromBytes(optimizationInfo.OriginalSize);
				var optimizedSize = ByteSizeLib.ByteSize.FromBytes(optimizationInfo.OptimizedSize);
				// For the "Frames" type, Details is shown as is. Any other type labels Details as
				// a scale, giving for example "2 MB → 500 KB (scale: 0.5)".
				var optimizationText = optimizationInfo.OptimizationType == "Frames"
					? $"{originalSize} → {optimizedSize} ({optimizationInfo.Details})"
					: $"{originalSize} → {optimizedSize} (scale: {optimizationInfo.Details})";
				lines.Add($"Optimized: {optimizationText}");
			}

			// Add animated GIF info if applicable
			var gifInfo = Utils.SimpleGifEncoder.GetGifInfo(filePath);
			// Still images and single-frame GIFs add no frame lines.
			if (gifInfo != null && gifInfo.FrameCount > 1)
			{
				lines.Add($"Frames: {gifInfo.FrameCount}, {gifInfo.AverageDelayMs} ms avg");
				// The total milliseconds are divided by 1000 and shown with two decimals, so 2500
				// ms becomes "2.50 sec".
				lines.Add($"Duration: {gifInfo.TotalDurationMs / 1000.0f:F2} sec");
			}

			// Each entry goes on its own line: name, size, then the optional optimization and
			// frame lines.
			SetProgressTooltip(string.Join("\n", lines));
		}
		catch (Exception)
		{
		}
	}

	private void OnCancelClicked(object? sender, EventArgs e)
	{
		// The event is raised with the view as sender and empty args, so handlers never see the
		// inner image button.
		CancelButtonPressed?.Invoke(this, EventArgs.Empty);
	}

	private void OnRetryClicked(object? sender, EventArgs e)
	{
		RetryButtonPressed?.Invoke(this, EventArgs.Empty);
	}
}
