using ObnoZa.Resources.Strings;
using Microsoft.Maui.Controls; 
using System.ComponentModel;

namespace ObnoZa.Controls
{
    public partial class NoContentMessage : ContentView, INotifyPropertyChanged
    {
        /// <summary>
        /// The empty-state layout and its localized text are defined entirely in XAML.
        /// </summary>
        public NoContentMessage()
        {
            InitializeComponent();
        }
    }

}
