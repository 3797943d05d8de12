/*
 * Page whose bindings resolve against the view model passed to its constructor.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class DocumentosView : ContentPage
{
    public DocumentosView(DocumentosViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
