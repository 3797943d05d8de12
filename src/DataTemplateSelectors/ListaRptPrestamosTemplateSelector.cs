/*
 * Selects the loan-report template from the saved PreRolLogueado preference: exactly "Jefe" uses
 * the Jefe template, and any other role or none uses the Cobrador template.
 */
namespace JALRONO.DataTemplateSelectors;

public class ListaRptPrestamosTemplateSelector : DataTemplateSelector
{
	public DataTemplate ListaRptPrestamosJefeTemplate { get; set; } = null!;
	public DataTemplate ListaRptPrestamosCobradorTemplate { get; set; } = null!;

	protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
	{
		return Preferences.Get("PreRolLogueado", "") == "Jefe"
			? ListaRptPrestamosJefeTemplate
			: ListaRptPrestamosCobradorTemplate;
	}
}
