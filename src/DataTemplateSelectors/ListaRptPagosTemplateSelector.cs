/*
 * Chooses the payment-report template from the stored PreRolLogueado role: only "Jefe" gets the
 * Jefe template, all other or absent roles get Cobrador.
 */
namespace JALRONO.DataTemplateSelectors;

public class ListaRptPagosTemplateSelector : DataTemplateSelector
{
	public DataTemplate ListaRptPagosJefeTemplate { get; set; } = null!;
	public DataTemplate ListaRptPagosCobradorTemplate { get; set; } = null!;

	protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
	{
		return Preferences.Get("PreRolLogueado", "") == "Jefe"
			? ListaRptPagosJefeTemplate
			: ListaRptPagosCobradorTemplate;
	}
}
