/*
 * View holding an init-only AdsId string, empty by default, and an internal LoadFailed flag.
 */
namespace JALRONO.Controls;

public sealed class AndroidBannerView : View
{
	public string AdsId { get; init; } = string.Empty;

	internal bool LoadFailed { get; set; }
}
