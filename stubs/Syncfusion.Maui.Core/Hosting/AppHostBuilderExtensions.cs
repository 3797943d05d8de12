// Stand-in for Syncfusion.Maui.Core.Hosting (paid key only): the stand-in controls need no handlers, so configuring them leaves the builder as it is.
namespace Syncfusion.Maui.Core.Hosting;

public static class AppHostBuilderExtensions
{
	public static MauiAppBuilder ConfigureSyncfusionCore(this MauiAppBuilder builder) => builder;
}
