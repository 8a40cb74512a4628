/*
 * Builds and holds the list of status image templates, each an ObnoZaImageModel that points at a
 * thumbnail file. The constructor prepares the "Thumbnails" directory and creates items that
 * reference bundled GIF files directly. It also renders plain text-on-color items by passing a
 * TextImageSettings to GetFullImageSourceAsync and copying the rendered file into the app data
 * Thumbnails folder. IsScrollable and IsWrappable raise PropertyChanged for bindings, and the
 * constructor leaves them opposite. Items can later be appended with AddItemModel and found by
 * caption with GetItemModel.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using ObnoZa.Helpers;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Utils;
using SkiaSharp;

namespace ObnoZa.ViewModel;

public class DesignTemplatesItemContainerViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the two layout flags; their setters raise PropertyChanged only when the
    /// stored value actually changes.
    /// </summary>
    private bool _isScrollable;
    private bool _isWrappable;

    /// <summary>
    /// Insertion order is display order. The setter is a plain auto-property, so assigning a new
    /// collection raises no PropertyChanged; only changes inside the collection notify through
    /// ObservableCollection.
    /// </summary>
    public ObservableCollection<ObnoZaImageModel> Items { get; set; }

    public bool IsScrollable
    {
        get => _isScrollable;
        set
        {
            // Skipping equal values avoids redundant notifications, e.g. setting IsScrollable to
            // true twice raises one event.
            if (_isScrollable != value)
            {
                _isScrollable = value;
                OnPropertyChanged(nameof(IsScrollable));
            }
        }
    }

    public bool IsWrappable
    {
        get => _isWrappable;
        set
        {
            if (_isWrappable != value)
            {
                _isWrappable = value;
                OnPropertyChanged(nameof(IsWrappable));
            }
        }
    }

    /// <summary>
    /// All work here is synchronous: the rendering helpers block on .Result and do file copies, so
    /// constructing this object performs disk I/O on the calling thread.
    /// </summary>
    public DesignTemplatesItemContainerViewModel()
    {
        // Runs before any thumbnail path is resolved or copied into below, so the directory setup
        // comes ahead of every lookup and copy.
        BundledFileHelper.InitializeDir("Thumbnails");

        // GIF templates are not rendered here. The same bundled path serves both as the model's
        // path and as TextImageParameters.ImageSource, so a later GetFullImageSourceAsync call on
        // these settings would take the GIF branch.
        var helloImageItem = new ObnoZaImageModel("Hello", BundledFileHelper.GetThumbnailsFullPath("hello_ez.gif"), "999999", 127, false)
        {
            TextImageParameters = { ImageSource = BundledFileHelper.GetThumbnailsFullPath("hello_ez.gif") }
        };
        // The "In vacation" caption is paired with two_zero_zero_ez.gif; the file name, not the
        // caption, selects the thumbnail.
        var invacationImageItem = new ObnoZaImageModel("In vacation", BundledFileHelper.GetThumbnailsFullPath("two_zero_zero_ez.gif"), "FF0000", 127, false)
        {
            TextImageParameters = { ImageSource = BundledFileHelper.GetThumbnailsFullPath("two_zero_zero_ez.gif") }
        };
        var cheersImageItem = new ObnoZaImageModel("Cheers", BundledFileHelper.GetThumbnailsFullPath("cheers_ez.gif"), "880000", 127, false)
        {
            TextImageParameters = { ImageSource = BundledFileHelper.GetThumbnailsFullPath("cheers_ez.gif") }
        };
        var chillingImageItem = new ObnoZaImageModel("Chilling", BundledFileHelper.GetThumbnailsFullPath("chilling_ez.gif"), "00FFFF", 127, false)
        {
            TextImageParameters = { ImageSource = BundledFileHelper.GetThumbnailsFullPath("chilling_ez.gif") }
        };
        var coffeeTimeImageItem = new ObnoZaImageModel("Coffee time", BundledFileHelper.GetThumbnailsFullPath("coffee_time_ez.gif"), "FF0000", 127, false)
        {
            TextImageParameters = { ImageSource = BundledFileHelper.GetThumbnailsFullPath("coffee_time_ez.gif") }
        };
        var deadlineImageItem = new ObnoZaImageModel("Deadline", BundledFileHelper.GetThumbnailsFullPath("deadline_ez.gif"), "AA0000", 127, false)
        {
            TextImageParameters = { ImageSource = BundledFileHelper.GetThumbnailsFullPath("deadline_ez.gif") }
        };
        var lunchImageItem = new ObnoZaImageModel("Let's grab a lunch", BundledFileHelper.GetThumbnailsFullPath("lets_grab_a_lunch_ez.gif"), "FF0000", 127, false)
        {
            TextImageParameters = { ImageSource = BundledFileHelper.GetThumbnailsFullPath("lets_grab_a_lunch_ez.gif") }
        };
        var reallyBusyImageItem = new ObnoZaImageModel("Really busy", BundledFileHelper.GetThumbnailsFullPath("really_busy_ez.gif"), "0000FF", 127, false)
        {
            TextImageParameters = { ImageSource = BundledFileHelper.GetThumbnailsFullPath("really_busy_ez.gif") }
        };

        // Each helper call in this list renders and copies a file at this point. The first entry
        // is built directly with an empty path and its last argument set to true, unlike every
        // other entry.
        Items =
        [
            new ObnoZaImageModel("Add Item", "", "FF0000", 127, true),
            InitBusyImage(),
            LetsTalkImage(),
            helloImageItem,
            invacationImageItem,
            cheersImageItem,
            chillingImageItem,
            coffeeTimeImageItem,
            deadlineImageItem,
            lunchImageItem,
            reallyBusyImageItem,
            TomatoFocusedImage(),
            LongBreakImage(),
            ShortBreakImage(),
            OutOfOfficeImage(),
            InAMeetingImage(),
            BeBackSoonImage(),
            DoNotDisturbImage()
        ];

        // There are no subscribers yet during construction, so this raises nothing observable.
        IsScrollable = true;
        // Deriving IsWrappable from IsScrollable keeps the two opposite. Because _isWrappable
        // already defaults to false, this assignment raises no event.
        IsWrappable = !IsScrollable;
    }

    /// <summary>
    /// Appends after all built-in items with no duplicate check, so an item sharing an existing
    /// caption is shadowed in GetItemModel by the earlier one.
    /// </summary>
    public void AddItemModel(ObnoZaImageModel item)
    {
        Items.Add(item);
    }

    /// <summary>
    /// Linear scan using string ==, which is exact and case-sensitive. It returns the first match
    /// or null, so "busy" yields null while "Busy" finds the rendered item.
    /// </summary>
    public ObnoZaImageModel? GetItemModel(string itemCaption)
    {
        foreach (var model in Items)
        {
            if (model.Name == itemCaption)
                return model;
        }

        return null;
    }

    /// <summary>
    /// Shared pattern for every text template below: describe the image in TextImageSettings,
    /// render it, copy the result into Thumbnails under a name derived from the caption, and return
    /// a model that points at the copy.
    /// </summary>
    private ObnoZaImageModel InitBusyImage()
    {
        // An empty ImageSource does not end with "gif", so GetFullImageSourceAsync takes the
        // DealWithImage branch for this and the other text templates.
        var textImageParameters = new TextImageSettings
        {
            ImageSource = "",
            BackgroundColor = SKColor.Parse("#EF3C4A"),
            TextColor = SKColors.White,
            IsBoldText = true,
            PaddingTop = 100,
            Text = "BUSY",
            FontSize = 60f,
            TextVerticalAlign = TextVerticalAlign.Middle
        };

        // On the non-GIF branch GetFullImageSourceAsync never awaits, so the task is already
        // complete and .Result returns at once. A failure surfaces wrapped in an
        // AggregateException.
        var fullSource = GetFullImageSourceAsync(textImageParameters).Result;
        // Taking the extension from the rendered file keeps the copied thumbnail in the same
        // format that was produced.
        var extension = Path.GetExtension(fullSource);
        // The file name comes from the caption passed through StringUtils.SanitizeForFilename with
        // 10, plus the rendered extension, so the same caption always maps to the same
        // destination.
        var destPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Thumbnails", StringUtils.SanitizeForFilename("Busy", 10) + extension);

        // An existing copy is kept. The image is still rendered on every run, but edits to these
        // settings do not reach a thumbnail already copied until that file is removed.
        if (!File.Exists(destPath))
        {
            File.Copy(fullSource, destPath, overwrite: true);
        }

        // The returned model keeps the same settings object it was rendered from, alongside the
        // path of the copied file.
        return new ObnoZaImageModel("Busy", destPath, "EF0000", 127, false)
        {
            TextImageParameters = textImageParameters
        };
    }

    /// <summary>
    /// Same flow as the Busy template; only the colors, the 75 top padding and the leading-space
    /// text differ.
    /// </summary>
    private ObnoZaImageModel LetsTalkImage()
    {
        var textImageParameters = new TextImageSettings
        {
            ImageSource = "",
            BackgroundColor = SKColor.Parse("#59BB58"),
            TextColor = SKColors.White,
            IsBoldText = true,
            PaddingTop = 75,
            Text = " LET'S TALK",
            FontSize = 60f,
            TextVerticalAlign = TextVerticalAlign.Middle
        };

        var fullSource = GetFullImageSourceAsync(textImageParameters).Result;
        var extension = Path.GetExtension(fullSource);
        // The destination name uses the caption "Let's talk", not the rendered text, so the
        // apostrophe goes through the sanitizer.
        var destPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Thumbnails", StringUtils.SanitizeForFilename("Let's talk", 10) + extension);

        if (!File.Exists(destPath))
        {
            File.Copy(fullSource, destPath, overwrite: true);
        }

        return new ObnoZaImageModel("Let's talk", destPath, "00BB00", 127, false)
        {
            TextImageParameters = textImageParameters
        };
    }

    /// <summary>
    /// From here on, every text template uses font size 44 and top padding 85 instead of 60 and
    /// 100.
    /// </summary>
    private ObnoZaImageModel TomatoFocusedImage()
    {
        var textImageParameters = new TextImageSettings
        {
            ImageSource = "",
            BackgroundColor = SKColor.Parse("#EF3C4A"),
            TextColor = SKColors.White,
            IsBoldText = true,
            PaddingTop = 85,
            Text = " STAY FOCUSED",
            FontSize = 44f,
            TextVerticalAlign = TextVerticalAlign.Middle
        };

        var fullSource = GetFullImageSourceAsync(textImageParameters).Result;
        var extension = Path.GetExtension(fullSource);
        // The file name comes from "Tomato focused" while the image shows " STAY FOCUSED";
        // renaming the caption changes the thumbnail path and forces a fresh copy.
        var destPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Thumbnails", StringUtils.SanitizeForFilename("Tomato focused", 10) + extension);

        if (!File.Exists(destPath))
        {
            File.Copy(fullSource, destPath, overwrite: true);
        }

        return new ObnoZaImageModel("Tomato focused", destPath, "EF0000", 127, false)
        {
            TextImageParameters = textImageParameters
        };
    }

    /// <summary>
    /// Shares LetsTalkImage's green background and white text, with the smaller font and padding.
    /// </summary>
    private ObnoZaImageModel LongBreakImage()
    {
        var textImageParameters = new TextImageSettings
        {
            ImageSource = "",
            BackgroundColor = SKColor.Parse("#59BB58"),
            TextColor = SKColors.White,
            IsBoldText = true,
            PaddingTop = 85,
            Text = " LONG BREAK",
            FontSize = 44f,
            TextVerticalAlign = TextVerticalAlign.Middle
        };

        var fullSource = GetFullImageSourceAsync(textImageParameters).Result;
        var extension = Path.GetExtension(fullSource);
        var destPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Thumbnails", StringUtils.SanitizeForFilename("Long break", 10) + extension);

        if (!File.Exists(destPath))
        {
            File.Copy(fullSource, destPath, overwrite: true);
        }

        return new ObnoZaImageModel("Long break", destPath, "00BB00", 127, false)
        {
            TextImageParameters = textImageParameters
        };
    }

    /// <summary>
    /// Identical to LongBreakImage apart from the text and the caption used for the file name.
    /// </summary>
    private ObnoZaImageModel ShortBreakImage()
    {
        var textImageParameters = new TextImageSettings
        {
            ImageSource = "",
            BackgroundColor = SKColor.Parse("#59BB58"),
            TextColor = SKColors.White,
            IsBoldText = true,
            PaddingTop = 85,
            Text = " SHORT BREAK",
            FontSize = 44f,
            TextVerticalAlign = TextVerticalAlign.Middle
        };

        var fullSource = GetFullImageSourceAsync(textImageParameters).Result;
        var extension = Path.GetExtension(fullSource);
        var destPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Thumbnails", StringUtils.SanitizeForFilename("Short break", 10) + extension);

        if (!File.Exists(destPath))
        {
            File.Copy(fullSource, destPath, overwrite: true);
        }

        return new ObnoZaImageModel("Short break", destPath, "00BB00", 127, false)
        {
            TextImageParameters = textImageParameters
        };
    }

    /// <summary>
    /// Blue background with white text; the fourth ObnoZaImageModel argument is the same value used
    /// by every other template.
    /// </summary>
    private ObnoZaImageModel OutOfOfficeImage()
    {
        var textImageParameters = new TextImageSettings
        {
            ImageSource = "",
            BackgroundColor = SKColor.Parse("#4343FF"),
            TextColor = SKColors.White,
            IsBoldText = true,
            PaddingTop = 85,
            Text = " OUT OF OFFICE",
            FontSize = 44f,
            TextVerticalAlign = TextVerticalAlign.Middle
        };

        var fullSource = GetFullImageSourceAsync(textImageParameters).Result;
        var extension = Path.GetExtension(fullSource);
        var destPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Thumbnails", StringUtils.SanitizeForFilename("Out of office", 10) + extension);

        if (!File.Exists(destPath))
        {
            File.Copy(fullSource, destPath, overwrite: true);
        }

        return new ObnoZaImageModel("Out of office", destPath, "0000BB", 127, false)
        {
            TextImageParameters = textImageParameters
        };
    }

    /// <summary>
    /// Switches to black text on a light blue background; the following two templates also use
    /// black text.
    /// </summary>
    private ObnoZaImageModel InAMeetingImage()
    {
        var textImageParameters = new TextImageSettings
        {
            ImageSource = "",
            BackgroundColor = SKColor.Parse("#42C6EC"),
            TextColor = SKColors.Black,
            IsBoldText = true,
            PaddingTop = 85,
            Text = " IN A MEETING",
            FontSize = 44f,
            TextVerticalAlign = TextVerticalAlign.Middle
        };

        var fullSource = GetFullImageSourceAsync(textImageParameters).Result;
        var extension = Path.GetExtension(fullSource);
        var destPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Thumbnails", StringUtils.SanitizeForFilename("In a meeting", 10) + extension);

        if (!File.Exists(destPath))
        {
            File.Copy(fullSource, destPath, overwrite: true);
        }

        return new ObnoZaImageModel("In a meeting", destPath, "00FFFF", 127, false)
        {
            TextImageParameters = textImageParameters
        };
    }

    /// <summary>
    /// Yellow background with black text; the caption "Be back soon" sets both the model name and
    /// the thumbnail file name.
    /// </summary>
    private ObnoZaImageModel BeBackSoonImage()
    {
        var textImageParameters = new TextImageSettings
        {
            ImageSource = "",
            BackgroundColor = SKColor.Parse("#FECD0B"),
            TextColor = SKColors.Black,
            IsBoldText = true,
            PaddingTop = 85,
            Text = " BE BACK SOON",
            FontSize = 44f,
            TextVerticalAlign = TextVerticalAlign.Middle
        };

        var fullSource = GetFullImageSourceAsync(textImageParameters).Result;
        var extension = Path.GetExtension(fullSource);
        var destPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Thumbnails", StringUtils.SanitizeForFilename("Be back soon", 10) + extension);

        if (!File.Exists(destPath))
        {
            File.Copy(fullSource, destPath, overwrite: true);
        }

        return new ObnoZaImageModel("Be back soon", destPath, "FFFF00", 127, false)
        {
            TextImageParameters = textImageParameters
        };
    }

    /// <summary>
    /// Last template in the list. It follows the same render, copy-if-missing and wrap sequence as
    /// the others.
    /// </summary>
    private ObnoZaImageModel DoNotDisturbImage()
    {
        var textImageParameters = new TextImageSettings
        {
            ImageSource = "",
            BackgroundColor = SKColor.Parse("#EE6FA9"),
            TextColor = SKColors.Black,
            IsBoldText = true,
            PaddingTop = 85,
            Text = " DO NOT DISTURB",
            FontSize = 44f,
            TextVerticalAlign = TextVerticalAlign.Middle
        };

        var fullSource = GetFullImageSourceAsync(textImageParameters).Result;
        var extension = Path.GetExtension(fullSource);
        var destPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Thumbnails", StringUtils.SanitizeForFilename("Do not disturb", 10) + extension);

        if (!File.Exists(destPath))
        {
            File.Copy(fullSource, destPath, overwrite: true);
        }

        return new ObnoZaImageModel("Do not disturb", destPath, "FF00FF", 127, false)
        {
            TextImageParameters = textImageParameters
        };
    }

    /// <summary>
    /// Chooses the renderer by ImageSource suffix. For example, "hello_ez.GIF" goes to DealWithGif
    /// because the comparison ignores case, and "" goes to DealWithImage. Both receive the same
    /// settings fields in the same order. The caller treats the returned string as a file path for
    /// Path.GetExtension and File.Copy.
    /// </summary>
    private async Task<string> GetFullImageSourceAsync(TextImageSettings textImageSettings)
    {
        string result;
        // The check is on the trailing letters only, so any source ending in "gif", with or
        // without a dot before it, takes the GIF branch.
        if (textImageSettings.ImageSource.EndsWith("gif", StringComparison.OrdinalIgnoreCase))
        {
            // This is the only branch that awaits; callers using .Result on a GIF source would
            // block until DealWithGif finishes.
            result = await SkiaSharpTextEditUtils.DealWithGif(textImageSettings.ImageSource, textImageSettings.Text,
                textImageSettings.TextColor, textImageSettings.BackgroundColor, textImageSettings.FontFamily,
                textImageSettings.TextAlign, textImageSettings.FontSize, textImageSettings.PaddingTop,
                textImageSettings.PaddingLeftRight, textImageSettings.IsBoldText, textImageSettings.IsItalicText,
                textImageSettings.IsUnderlineText, null, false, textImageSettings.TextVerticalAlign, ImageScaleMode.Fill);
        }
        else
        {
            result = SkiaSharpTextEditUtils.DealWithImage(textImageSettings.ImageSource, textImageSettings.Text,
                textImageSettings.TextColor, textImageSettings.BackgroundColor, textImageSettings.FontFamily,
                textImageSettings.TextAlign, textImageSettings.FontSize, textImageSettings.PaddingTop,
                textImageSettings.PaddingLeftRight, textImageSettings.IsBoldText, textImageSettings.IsItalicText,
                textImageSettings.IsUnderlineText, null, false, textImageSettings.TextVerticalAlign, ImageScaleMode.Fill);
        }

        return result;
    }

    /// <summary>
    /// Raised by OnPropertyChanged for IsScrollable and IsWrappable only; changes to Items notify
    /// through the collection itself.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        // The null-conditional invoke makes notifications a no-op when nothing is subscribed, as
        // happens during construction.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
