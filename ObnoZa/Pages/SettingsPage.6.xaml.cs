using System.Runtime.CompilerServices;
using ObnoZa.Lib;
using ObnoZa.Lib.Model.Net;
using ObnoZa.Lib.Utils;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Resources.Language;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;
using IDispatcher = Microsoft.Maui.Dispatching.IDispatcher;

namespace ObnoZa.Pages;

[QueryProperty("AutoDownload", "autoDownload")]
public partial class SettingsPage : ContentPage
{
}
