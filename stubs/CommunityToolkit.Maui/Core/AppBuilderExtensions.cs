// Stand-in for CommunityToolkit.Maui.Core's builder extension (not served here): the core stand-ins need nothing set up, so the builder is returned as it is.
namespace CommunityToolkit.Maui.Core;

public static class AppBuilderExtensions
{
	public static MauiAppBuilder UseMauiCommunityToolkitCore(this MauiAppBuilder builder) => builder;
}
