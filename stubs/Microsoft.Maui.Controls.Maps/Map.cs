// Stand-in for Microsoft.Maui.Controls.Maps.Map (package not served here): a view that keeps its pins, map type and visible region; no map tiles are drawn.
using System.Collections.ObjectModel;
using Microsoft.Maui.Maps;

namespace Microsoft.Maui.Controls.Maps;

public class Map : View
{
	public static readonly BindableProperty MapTypeProperty =
		BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);

	public static readonly BindableProperty IsShowingUserProperty =
		BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), false);

	public static readonly BindableProperty IsZoomEnabledProperty =
		BindableProperty.Create(nameof(IsZoomEnabled), typeof(bool), typeof(Map), true);

	public static readonly BindableProperty IsScrollEnabledProperty =
		BindableProperty.Create(nameof(IsScrollEnabled), typeof(bool), typeof(Map), true);

	MapSpan? _visibleRegion;

	public MapType MapType
	{
		get => (MapType)GetValue(MapTypeProperty);
		set => SetValue(MapTypeProperty, value);
	}

	public bool IsShowingUser
	{
		get => (bool)GetValue(IsShowingUserProperty);
		set => SetValue(IsShowingUserProperty, value);
	}

	public bool IsZoomEnabled
	{
		get => (bool)GetValue(IsZoomEnabledProperty);
		set => SetValue(IsZoomEnabledProperty, value);
	}

	public bool IsScrollEnabled
	{
		get => (bool)GetValue(IsScrollEnabledProperty);
		set => SetValue(IsScrollEnabledProperty, value);
	}

	public ObservableCollection<Pin> Pins { get; } = new();

	/// <summary>The region last moved to; null until MoveToRegion is called.</summary>
	public MapSpan? VisibleRegion
	{
		get => _visibleRegion;
		private set
		{
			_visibleRegion = value;
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// This stub sets VisibleRegion at once from the given span, unlike MAUI, where MoveToRegion
	/// asks the platform map to move and the handler reports VisibleRegion afterwards.
	/// </summary>
	public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan ?? throw new ArgumentNullException(nameof(mapSpan));
}
