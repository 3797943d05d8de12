// Stand-in for Microsoft.Maui.Maps' MapSpan, Distance and MapType (package not served here): a map region as a centre and a radius.
namespace Microsoft.Maui.Maps;

public sealed class MapSpan
{
	MapSpan(Location center, Distance radius)
	{
		Center = center;
		Radius = radius;
	}

	public Location Center { get; }

	public Distance Radius { get; }

	public static MapSpan FromCenterAndRadius(Location center, Distance radius) => new(center ?? throw new ArgumentNullException(nameof(center)), radius);
}

public readonly record struct Distance(double Meters)
{
	public double Kilometers => Meters / 1000;

	public static Distance FromKilometers(double kilometers) => new(kilometers * 1000);
}

public enum MapType
{
	Street,
	Satellite,
	Hybrid
}
