using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ReportesView : ContentPage
{
    #region Constructors

    /// <summary>
    /// Builds the page from its XAML; this constructor sets no BindingContext.
    /// </summary>
    public ReportesView() => 
        InitializeComponent();
    #endregion

}
