using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using JALRONO.Views;
using JALRONO.ViewModels;
using Syncfusion.Maui.Core.Hosting;
using JALRONO.Interfaces;
using JALRONO.Services;
namespace JALRONO;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();

		builder
			.UseMauiCommunityToolkitCore()
			.UseMauiApp<App>()
			.ConfigureSyncfusionCore()
			.UseMauiCommunityToolkit(options =>
			{
			})
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
				fonts.AddFont("MaterialSymbolsOutlined-Regular.ttf", "MaterialSymbols");
			});
		//Vistas
		builder.Services.AddTransient<RegistroView>();
		builder.Services.AddTransient<DashboardView>();
		builder.Services.AddTransient<ListaRutasView>();
		builder.Services.AddTransient<RutaView>();
		builder.Services.AddTransient<ListaClientesView>();
		builder.Services.AddTransient<ClienteView>();
		builder.Services.AddTransient<PrestamoView>();
		builder.Services.AddTransient<PagoView>();
		builder.Services.AddTransient<ListaCobradoresView>();
		builder.Services.AddTransient<CobradorView>();
		builder.Services.AddTransient<ListaPrestamosView>();
		builder.Services.AddTransient<MapaView>();
		builder.Services.AddTransient<ListaPagosView>();
		builder.Services.AddTransient<ListaGastosView>();
		builder.Services.AddTransient<GastoView>();
		builder.Services.AddTransient<ConfiguracionesView>();
		builder.Services.AddTransient<CierreCajaView>();
		builder.Services.AddTransient<AdministracionDeCajaView>();
		builder.Services.AddTransient<ReportesView>();
		builder.Services.AddTransient<RptListaCreditosView>();
		builder.Services.AddTransient<RptListaPagosView>();
		builder.Services.AddTransient<RptListaGastosView>();
		builder.Services.AddTransient<RptListaClientesView>();
		builder.Services.AddTransient<RptResumenFinancieroView>();
		builder.Services.AddTransient<RptCarteraVencidaView>();
		builder.Services.AddTransient<RptBalanceCarteraView>();
		builder.Services.AddTransient<RptCuotasAtrasadasView>();
		builder.Services.AddTransient<RestaurarContraView>();
		builder.Services.AddTransient<ListaMovimientosCajaView>();
		builder.Services.AddTransient<EmpresaView>();
		builder.Services.AddTransient<EditPagoView>();
		builder.Services.AddTransient<ListaSupervisoresView>();
		builder.Services.AddTransient<SupervisorView>();
		builder.Services.AddTransient<ListaClientesConCuotasAtrasadasView>();
		builder.Services.AddTransient<ListaClientesConCreditosVencidosView>();
		builder.Services.AddTransient<MapaPagosView>();
		builder.Services.AddTransient<TerminosYCondicionesView>();
		builder.Services.AddTransient<TutorialesView>();
		builder.Services.AddTransient<ComunidadRXView>();
		builder.Services.AddTransient<ConfiguracionView>();
		builder.Services.AddTransient<AcercaDeView>();
		builder.Services.AddTransient<PerfilView>();
		builder.Services.AddTransient<ProgramaReferidosInicioView>();
		builder.Services.AddTransient<ProgramaReferidosDashboardView>();
		builder.Services.AddTransient<ProgramaReferidosTerminosView>();
		builder.Services.AddTransient<DocumentosView>();
		builder.Services.AddTransient<ConfigurarPagareView>();
		builder.Services.AddTransient<CalificarClienteView>();
		builder.Services.AddTransient<PorcentajeInteresMoraView>();

		//ViewModels
		builder.Services.AddTransient<RegistroViewModel>();
		builder.Services.AddTransient<DashboardViewModel>();
		builder.Services.AddTransient<ListaRutasViewModel>();
		builder.Services.AddTransient<RutaViewModel>();
		builder.Services.AddTransient<ListaClientesViewModel>();
		builder.Services.AddTransient<ClienteViewModel>();
		builder.Services.AddTransient<PrestamoViewModel>();
		builder.Services.AddTransient<PagoViewModel>();
		builder.Services.AddTransient<ListaCobradoresViewModel>();
		builder.Services.AddTransient<CobradorViewModel>();
		builder.Services.AddTransient<ListaPrestamosViewModel>();
		builder.Services.AddTransient<MapaViewModel>();
		builder.Services.AddTransient<ListaPagosViewModel>();
		builder.Services.AddTransient<ListaGastosViewModel>();
		builder.Services.AddTransient<GastoViewModel>();
		builder.Services.AddTransient<ConfiguracionesViewModel>();
		builder.Services.AddTransient<CierreCajaViewModel>();
		builder.Services.AddTransient<AdministracionDeCajaViewModel>();
		builder.Services.AddTransient<ReportesViewModel>();
		builder.Services.AddTransient<RptListaCreditosViewModel>();
		builder.Services.AddTransient<RptListaPagosViewModel>();
		builder.Services.AddTransient<RptListaGastosViewModel>();
		builder.Services.AddTransient<RptListaClientesViewModel>();
		builder.Services.AddTransient<RptResumenFinancieroViewModel>();
		builder.Services.AddTransient<RptCarteraVencidaViewModel>();
		builder.Services.AddTransient<RptBalanceCarteraViewModel>();
		builder.Services.AddTransient<RptCuotasAtrasadasViewModel>();
		builder.Services.AddTransient<RestaurarContraViewModel>();
		builder.Services.AddTransient<ListaMovimientosCajaViewModel>();
		builder.Services.AddTransient<EmpresaViewModel>();
		builder.Services.AddTransient<EditPagoViewModel>();
		builder.Services.AddTransient<ListaSupervisoresViewModel>();
		builder.Services.AddTransient<SupervisorViewModel>();
		builder.Services.AddTransient<ListaClientesConCuotasAtrasadasViewModel>();
		builder.Services.AddTransient<ListaClientesConCreditosVencidosViewModel>();
		builder.Services.AddTransient<MapaPagosViewModel>();
		builder.Services.AddTransient<TerminosYCondicionesViewModel>();
		builder.Services.AddTransient<TutorialesViewModel>();
		builder.Services.AddTransient<ComunidadRXViewModel>();
		builder.Services.AddTransient<ConfiguracionViewModel>();
		builder.Services.AddTransient<AcercaDeViewModel>();
		builder.Services.AddTransient<PerfilViewModel>();
		builder.Services.AddTransient<ProgramaReferidosInicioViewModel>();
		builder.Services.AddTransient<ProgramaReferidosDashboardViewModel>();
		builder.Services.AddTransient<ProgramaReferidosTerminosViewModel>();
		builder.Services.AddTransient<DocumentosViewModel>();
		builder.Services.AddTransient<ConfigurarPagareViewModel>();
		builder.Services.AddTransient<CalificarClienteViewModel>();
		builder.Services.AddTransient<PorcentajeInteresMoraViewModel>();

		//Services
		builder.Services.AddSingleton<ITutorialesService, TutorialesApiService>();
		builder.Services.AddSingleton<MensajeService>();
		builder.Services.AddSingleton<UsuarioService>();
		builder.Services.AddSingleton<DashboardService>();
		builder.Services.AddSingleton<RutaService>();
		builder.Services.AddSingleton<CobradorService>();
		builder.Services.AddSingleton<ClienteService>();
		builder.Services.AddSingleton<ConfigInicialService>();
		builder.Services.AddSingleton<ConfiguracionGeneralService>();
		builder.Services.AddSingleton<BaseService>();
		builder.Services.AddSingleton<EmpresaService>();
		builder.Services.AddSingleton<PrestamoService>();
		builder.Services.AddSingleton<FechasPagoService>();
		builder.Services.AddSingleton<PagoService>();
		builder.Services.AddSingleton<GastoService>();
		builder.Services.AddSingleton<MovimientoCajaService>();
		builder.Services.AddSingleton<CierreCajaService>();
		builder.Services.AddSingleton<ReportesService>();
		builder.Services.AddSingleton<SupervisorService>();
		builder.Services.AddSingleton<TotalesService>();
		#if WINDOWS
		builder.Services.AddSingleton<IDeviceService, Platforms.Windows.DeviceService>();
		builder.Services.AddSingleton<IFileOperations, Platforms.Windows.FileOperations>();
		builder.Services.AddSingleton<IDocumentService, Services.DocumentService>();

		#elif IOS || MACCATALYST
		builder.Services.AddSingleton<IDeviceService, Platforms.MaciOS.DeviceService>();
		builder.Services.AddSingleton<IFileOperations, Platforms.MaciOS.FileOperations>();
		builder.Services.AddSingleton<IDocumentService, Services.DocumentService>();
		#else
		builder.Services.AddSingleton<IDeviceService, Platforms.Net.DeviceService>();
		builder.Services.AddSingleton<IFileOperations, Platforms.Net.FileOperations>();
		builder.Services.AddSingleton<IDocumentService, Services.DocumentService>();
		#endif

		return builder.Build();
	}
}
