// Stand-in for Microsoft.Maui.Controls.Maps.Pin and PinType (package not served here): a marker at a location with a label and an address.
namespace Microsoft.Maui.Controls.Maps;

public class Pin
{
	public Location Location { get; set; } = new();

	public string Label { get; set; } = string.Empty;

	public string? Address { get; set; }

	public PinType Type { get; set; }
}

public enum PinType
{
	Generic,
	Place
}
