/*
 * Displays one image enlarged from a given string; its close button pops the top modal page.
 */
namespace JALRONO.Views;
public partial class VerImagenView : ContentPage
{
    public VerImagenView(string imageUrl)
    {
        InitializeComponent();
        // MAUI converts the string implicitly into an image source.
        ImagenAmpliada.Source = imageUrl;
    }
    private async void Cerrar_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.Navigation.PopModalAsync();
    }
}
