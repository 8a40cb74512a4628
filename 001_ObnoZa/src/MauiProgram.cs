using CommunityToolkit.Maui;
using ObnoZa.Utils.Diagnostics;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace ObnoZa;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.UseSkiaSharp()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemiBold");
				fonts.AddFont("OpenSans-Bold.ttf", "OpenSansBold");
			})
			.AddCrashLogging();

		return builder.Build();
	}
}
