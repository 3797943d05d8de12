using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ReportesView : ContentPage
{
    #region Constructors

    /// <summary>
    /// Builds the page from its XAML and binds it to its view model, whose constructor already runs
    /// its start-up command.
    /// </summary>
    public ReportesView(ReportesViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
    #endregion

}
