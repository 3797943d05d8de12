// Stand-in for CommunityToolkit.Maui's builder extensions (not served here): the stand-ins need no handlers or services, so the builder is returned as it is.
namespace CommunityToolkit.Maui;

public sealed class Options
{
}

public static class AppBuilderExtensions
{
	public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder, Action<Options>? options = null)
	{
		options?.Invoke(new Options());
		return builder;
	}
}
