/*
 * Chooses the expense-list template by the saved PreRolLogueado role: only "Jefe" gets the Jefe
 * template; every other value, including empty, uses Cobrador.
 */
namespace JALRONO.DataTemplateSelectors;

public class ListaGastosTemplateSelector : DataTemplateSelector
{
	public DataTemplate ListaGastosJefeTemplate { get; set; } = null!;
	public DataTemplate ListaGastosCobradorTemplate { get; set; } = null!;

	protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
	{
		return Preferences.Get("PreRolLogueado", "") == "Jefe"
			? ListaGastosJefeTemplate
			: ListaGastosCobradorTemplate;
	}
}
