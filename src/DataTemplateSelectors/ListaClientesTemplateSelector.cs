/*
 * Picks the client-list template from the stored PreRolLogueado preference: exactly "Jefe" gets
 * the Jefe template, any other role or no stored value the Cobrador one.
 */
namespace JALRONO.DataTemplateSelectors;

public class ListaClientesTemplateSelector : DataTemplateSelector
{
	public DataTemplate ListaClientesJefeTemplate { get; set; } = null!;
	public DataTemplate ListaClientesCobradorTemplate { get; set; } = null!;

	protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
	{
		return Preferences.Get("PreRolLogueado", "") == "Jefe"
			? ListaClientesJefeTemplate
			: ListaClientesCobradorTemplate;
	}
}
