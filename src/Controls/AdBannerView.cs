using JALRONO.Services;

namespace JALRONO.Controls;

/// <summary>
/// Franja de banner publicitario para las páginas de entrada. La propiedad
/// <see cref="MostrarPublicidadProperty"/> refresca la vista cuando cambia.
/// </summary>
public sealed class AdBannerView : ContentView
{
	public bool MostrarPublicidad
	{
		get => (bool)GetValue(MostrarPublicidadProperty);
		set => SetValue(MostrarPublicidadProperty, value);
	}

	/// <summary>
	/// Defaults to false and binds one-way by default. Each actual change of value runs Refresh on
	/// that view instance.
	/// </summary>
	public static readonly BindableProperty MostrarPublicidadProperty =
		BindableProperty.Create(
			nameof(MostrarPublicidad),
			typeof(bool),
			typeof(AdBannerView),
			defaultValue: false,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: static (view, _, _) => ((AdBannerView)view).Refresh());

	public AdBannerView()
	{
	}

	private async void Refresh()
	{
	}
}
