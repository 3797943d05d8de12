using JALRONO.Helpers;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptListaCreditosView : ContentPage
{
	private RptListaCreditosViewModel _viewModel;

	public RptListaCreditosView(RptListaCreditosViewModel vm)
	{
		InitializeComponent();
		_viewModel = vm;
		BindingContext = vm;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		_viewModel.ComandoInicialCommand.Execute(null);
	}

	private void SetBannerId()
	{
#if ANDROID
        BannerAdMobReports bannerMobAd = new BannerAdMobReports();
        bannerMobAd.CreateNewBanner();
        Grid.SetRow(bannerMobAd, 1);
        Grid.SetColumn(bannerMobAd, 0);
        Area.Children.Add(bannerMobAd);
#endif
	}
}
