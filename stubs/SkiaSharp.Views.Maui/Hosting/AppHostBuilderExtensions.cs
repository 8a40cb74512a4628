// Stands in for SkiaSharp.Views.Maui.Controls.Hosting.AppHostBuilderExtensions. The real method
// registers the platform handlers; the stand-in view draws without one, so there is nothing to register.
namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
