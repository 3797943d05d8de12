// Stand-in for CommunityToolkit.Maui.Core's enums (not served here): toast duration and status bar style.
namespace CommunityToolkit.Maui.Core;

public enum ToastDuration
{
	Short,
	Long
}

public enum StatusBarStyle
{
	Default,
	LightContent,
	DarkContent
}
