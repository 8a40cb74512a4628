using ObnoZa.Resources.Strings;
using Microsoft.Maui.Controls; 
using System.ComponentModel;

namespace ObnoZa.Controls
{
    public partial class NoContentMessage : ContentView, INotifyPropertyChanged
    {
        // A glyph, when given, takes the place of the warning image.
        public static readonly BindableProperty GlyphProperty = BindableProperty.Create(nameof(Glyph), typeof(string), typeof(NoContentMessage),
            propertyChanged: (b, _, n) => { var m = (NoContentMessage)b; m.GlyphLabel.IsVisible = n is not null; m.WarningImage.IsVisible = n is null; });
        public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }

        public static readonly BindableProperty ErrorMessageProperty = BindableProperty.Create(nameof(ErrorMessage), typeof(string), typeof(NoContentMessage));
        public string ErrorMessage { get => (string)GetValue(ErrorMessageProperty); set => SetValue(ErrorMessageProperty, value); }

        /// <summary>
        /// The empty-state layout is defined in XAML; without an ErrorMessage it shows the localized text.
        /// </summary>
        public NoContentMessage()
        {
            InitializeComponent();
        }
    }

}
