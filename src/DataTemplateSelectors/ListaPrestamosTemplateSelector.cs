/*
 * Picks the loan-list template by reading PreRolLogueado for each item: an exact "Jefe" uses the
 * Jefe template, and anything else, empty included, the Cobrador one.
 */
namespace JALRONO.DataTemplateSelectors;

public class ListaPrestamosTemplateSelector : DataTemplateSelector
{
	public DataTemplate ListaPrestamosJefeTemplate { get; set; } = null!;
	public DataTemplate ListaPrestamosCobradorTemplate { get; set; } = null!;

	protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
	{
		return Preferences.Get("PreRolLogueado", "") == "Jefe"
			? ListaPrestamosJefeTemplate
			: ListaPrestamosCobradorTemplate;
	}
}
