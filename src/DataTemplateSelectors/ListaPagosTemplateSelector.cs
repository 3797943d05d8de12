/*
 * Selects the payment-list template from the PreRolLogueado preference: exactly "Jefe" gets the
 * Jefe template, while any other role or a missing value gets Cobrador.
 */
namespace JALRONO.DataTemplateSelectors;

public class ListaPagosTemplateSelector : DataTemplateSelector
{
	public DataTemplate ListaPagosJefeTemplate { get; set; } = null!;
	public DataTemplate ListaPagosCobradorTemplate { get; set; } = null!;

	protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
	{
		return Preferences.Get("PreRolLogueado", "") == "Jefe"
			? ListaPagosJefeTemplate
			: ListaPagosCobradorTemplate;
	}
}
