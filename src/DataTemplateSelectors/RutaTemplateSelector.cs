using JALRONO.Models;

namespace JALRONO.DataTemplateSelectors;

/// <summary>
/// Plantilla según el rol del usuario: Jefe/Supervisor usan una plantilla propia y el
/// resto de los roles la plantilla de cobrador.
/// </summary>
public class RutaTemplateSelector : DataTemplateSelector
{
	public DataTemplate RutaJefeTemplate { get; set; } = null!;
	public DataTemplate RutaCobradorTemplate { get; set; } = null!;

	protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
	{
		string rol = Preferences.Get("PreRolLogueado", "");
		// Supervisor shares the Jefe template here, unlike the list selectors. A missing role
		// falls to the collector template.
		return rol == "Jefe" || rol == "Supervisor"
			? RutaJefeTemplate
			: RutaCobradorTemplate;
	}
}
