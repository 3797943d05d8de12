namespace JALRONO.Helpers.Window;

public static class BarraPersonalizadaHelper
{
	/// <summary>
	/// The page's bar is the Shell's navigation bar, shown with the page's own title view
	/// (Shell.TitleView). Called once the platform handler exists.
	/// </summary>
	public static void ConfigurarBarraPersonalizada(this Page page)
	{
		Shell.SetNavBarIsVisible(page, true);
	}
}
