/*
 * Page that takes its ClienteViewModel by constructor injection and runs the model's initial
 * command every time the page appears.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views
{
    public partial class ClienteView : ContentPage
    {
        public ClienteView(ClienteViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }

        /// <summary>
        /// The cast throws if BindingContext was replaced by something other than a
        /// ClienteViewModel.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((ClienteViewModel)BindingContext).ComandoInicialCommand.Execute(null);
        }
    }
}
