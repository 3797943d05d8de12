using CommunityToolkit.Maui.Views;
using JALRONO.Models;
using JALRONO.Services;
using JALRONO.ViewModels;

#if ANDROID
using Android.App;
#endif
namespace JALRONO.Views;

public partial class RptListaGastosView : ContentPage
{




    //==================================================
    //Construcion Inicial

    public RptListaGastosView(RptListaGastosViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        LoadMenu(viewModel);
    }

    void LoadMenu(RptListaGastosViewModel viewModel)
    {
        var sampleTask = viewModel.LoadMenu();
    }



}
