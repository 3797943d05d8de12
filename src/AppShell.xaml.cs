/*
 * Builds the app's navigation shell and keeps a per-user flag for the "New" badge on the Referidos
 * option. The flag is only computed when the stored role is "Jefe" and a user id is present. It is
 * read from its own preferences store under a key built from that id. MarcarReferidosVisitados
 * saves the flag and raises change notification so anything bound to MostrarReferidosNuevo
 * updates. The constructor then loads the XAML, sets a new AppShellViewModel as binding context,
 * and registers one Shell route per page, named after the view type.
 */
using JALRONO.Resources.Languages;
using JALRONO.ViewModels;
using JALRONO.Views;

namespace JALRONO
{
    public partial class AppShell : Shell
    {
        // Indicador "Nuevo" de la opción Referidos. Se guarda en un almacén
        // aparte del resto de preferencias (ReferidosPreferences).
        private const string ReferidosPreferences = "RX.MenuReferidos";
        /// <summary>
        /// Stays null unless the logged-in role is "Jefe" with a non-blank id other than "0". While
        /// null, the badge is never shown and MarcarReferidosVisitados does nothing.
        /// </summary>
        private readonly string? _claveReferidosVisitados;
        /// <summary>
        /// Defaults to false and becomes true only when the key exists and the stored visited value
        /// is false or was never written.
        /// </summary>
        private bool _mostrarReferidosNuevo;

        /// <summary>
        /// Visibilidad del indicador "Nuevo" de la opción Referidos.
        /// Verdadero mientras el jefe no haya abierto la sección por primera vez.
        /// </summary>
        public bool MostrarReferidosNuevo => _mostrarReferidosNuevo;

        /// <summary>
        /// Persists that the section was opened and hides the badge. The early return makes repeat
        /// calls, or calls for users without a key, skip the preferences write and the
        /// notification.
        /// </summary>
        public void MarcarReferidosVisitados()
        {
            if (_claveReferidosVisitados == null || !_mostrarReferidosNuevo)
                return;

            Preferences.Set(_claveReferidosVisitados, true, ReferidosPreferences);
            _mostrarReferidosNuevo = false;
            // MostrarReferidosNuevo is a getter-only property over the field, so without this
            // notification bound views would keep showing the badge.
            OnPropertyChanged(nameof(MostrarReferidosNuevo));
        }

        public AppShell()
        {
            // Indicador "Nuevo" de Referidos: sólo pueden verlo los jefes que
            // todavía no hayan abierto la sección.
            if (Preferences.Get("PreRolLogueado", "") == "Jefe")
            {
                // A blank id or "0" counts as no user. For example, id "57" gives the key
                // "Visitado.Jefe.57", so each boss on the device has a separate flag.
                string usrId = Preferences.Get("PreIdUsuario", "");
                if (!string.IsNullOrWhiteSpace(usrId) && usrId != "0")
                {
                    _claveReferidosVisitados = $"Visitado.Jefe.{usrId}";
                    // The default of false means a user who never opened the section gets true
                    // here, so the badge shows.
                    _mostrarReferidosNuevo = !Preferences.Get(_claveReferidosVisitados, false, ReferidosPreferences);
                }
            }

            // The badge field is set before the XAML loads, so anything reading
            // MostrarReferidosNuevo during loading sees the computed value.
            InitializeComponent();

            // Each AppShell instance gets its own view model instance.
            BindingContext = new AppShellViewModel();

            // Registrar las rutas
            Routing.RegisterRoute(nameof(DashboardView), typeof(DashboardView));
            // Each route string equals the view's class name, so navigating with nameof(SomeView)
            // resolves to that page type.
            Routing.RegisterRoute(nameof(ListaRutasView), typeof(ListaRutasView));
            Routing.RegisterRoute(nameof(RutaView), typeof(RutaView));
            Routing.RegisterRoute(nameof(ListaClientesView), typeof(ListaClientesView));
            Routing.RegisterRoute(nameof(ClienteView), typeof(ClienteView));
            Routing.RegisterRoute(nameof(PrestamoView), typeof(PrestamoView));
            Routing.RegisterRoute(nameof(PagoView), typeof(PagoView));
            Routing.RegisterRoute(nameof(ListaCobradoresView), typeof(ListaCobradoresView));
            Routing.RegisterRoute(nameof(CobradorView), typeof(CobradorView));
            Routing.RegisterRoute(nameof(ListaPrestamosView), typeof(ListaPrestamosView));
            Routing.RegisterRoute(nameof(MapaView), typeof(MapaView));
            Routing.RegisterRoute(nameof(ListaPagosView), typeof(ListaPagosView));
            Routing.RegisterRoute(nameof(ListaGastosView), typeof(ListaGastosView));
            Routing.RegisterRoute(nameof(GastoView), typeof(GastoView));
            Routing.RegisterRoute(nameof(ConfiguracionesView), typeof(ConfiguracionesView));
            Routing.RegisterRoute(nameof(CierreCajaView), typeof(CierreCajaView));
            Routing.RegisterRoute(nameof(AdministracionDeCajaView), typeof(AdministracionDeCajaView));
            Routing.RegisterRoute(nameof(ReportesView), typeof(ReportesView));
            Routing.RegisterRoute(nameof(RptListaCreditosView), typeof(RptListaCreditosView));
            Routing.RegisterRoute(nameof(RptListaPagosView), typeof(RptListaPagosView));
            Routing.RegisterRoute(nameof(RptListaGastosView), typeof(RptListaGastosView));
            Routing.RegisterRoute(nameof(RptListaClientesView), typeof(RptListaClientesView));
            Routing.RegisterRoute(nameof(RptResumenFinancieroView), typeof(RptResumenFinancieroView));
            Routing.RegisterRoute(nameof(RptCarteraVencidaView), typeof(RptCarteraVencidaView));
            Routing.RegisterRoute(nameof(RptBalanceCarteraView), typeof(RptBalanceCarteraView));
            Routing.RegisterRoute(nameof(RptCuotasAtrasadasView), typeof(RptCuotasAtrasadasView));
            Routing.RegisterRoute(nameof(RestaurarContraView), typeof(RestaurarContraView));
            Routing.RegisterRoute(nameof(ListaMovimientosCajaView), typeof(ListaMovimientosCajaView));
            Routing.RegisterRoute(nameof(EmpresaView), typeof(EmpresaView));
            Routing.RegisterRoute(nameof(EditPagoView), typeof(EditPagoView));
            Routing.RegisterRoute(nameof(ListaSupervisoresView), typeof(ListaSupervisoresView));
            Routing.RegisterRoute(nameof(SupervisorView), typeof(SupervisorView));
            Routing.RegisterRoute(nameof(ListaClientesConCuotasAtrasadasView), typeof(ListaClientesConCuotasAtrasadasView));
            Routing.RegisterRoute(nameof(ListaClientesConCreditosVencidosView), typeof(ListaClientesConCreditosVencidosView));
            Routing.RegisterRoute(nameof(MapaPagosView), typeof(MapaPagosView));
            Routing.RegisterRoute(nameof(ComunidadRXView), typeof(ComunidadRXView));
            Routing.RegisterRoute(nameof(ConfiguracionView), typeof(ConfiguracionView));
            Routing.RegisterRoute(nameof(AcercaDeView), typeof(AcercaDeView));
            Routing.RegisterRoute(nameof(PerfilView), typeof(PerfilView));
            Routing.RegisterRoute(nameof(ProgramaReferidosInicioView), typeof(ProgramaReferidosInicioView));
            Routing.RegisterRoute(nameof(ProgramaReferidosTerminosView), typeof(ProgramaReferidosTerminosView));
            Routing.RegisterRoute(nameof(ProgramaReferidosDashboardView), typeof(ProgramaReferidosDashboardView));
            Routing.RegisterRoute(nameof(DocumentosView), typeof(DocumentosView));
            Routing.RegisterRoute(nameof(ConfigurarPagareView), typeof(ConfigurarPagareView));
            Routing.RegisterRoute(nameof(CalificarClienteView), typeof(CalificarClienteView));
            // Shell navigation cannot resolve a page requested by route name unless that route is
            // registered here.
            Routing.RegisterRoute(nameof(PorcentajeInteresMoraView), typeof(PorcentajeInteresMoraView));
        }
    }
}
