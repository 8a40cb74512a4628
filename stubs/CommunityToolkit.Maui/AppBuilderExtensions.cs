// Stands in for CommunityToolkit.Maui.AppBuilderExtensions. The real method registers platform
// handlers; this stand-in's controls have none, so there is nothing to register.
namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
