/*
 * Backs the reports hub screen. It reads the logged-in role from Preferences to decide whether the
 * manager and client reports are shown, and it exposes one Shell navigation command per report
 * screen. Report commands navigate by the view's class name with animation and pass no parameters.
 * The two client-list commands check the role again on each call and pass an "all routes"
 * RutaModel under the "miRuta" key. Two further commands only show informational alerts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Views;
using System;
using System.Threading.Tasks;

namespace JALRONO.ViewModels
{
    public partial class ReportesViewModel : BaseViewModel
    {
        // true para roles distintos a "Cobrador"; false cuando el usuario tiene exactamente PreRolLogueado == "Cobrador".
        [ObservableProperty]
        private bool mostrarReportesGerencialesYClientes;

        public ReportesViewModel()
        {
            Title = AppResources.Reportes ?? "";

            // Called directly so the visibility flag is already set when the page binds; the
            // generated ComandoInicialCommand lets the view run the same evaluation again later.
            ComandoInicial();

        }

        [RelayCommand]
        private void ComandoInicial()
        {
            // A missing role key reads as the empty string, which is not "Cobrador", so the flag
            // defaults to true; the comparison is exact and case-sensitive.
            MostrarReportesGerencialesYClientes = Preferences.Get("PreRolLogueado", "") != "Cobrador";
        }

        [RelayCommand]
        async Task IrAReporteListaCreditosView()
        {
            // The route is the view's class name as a string, so renaming RptListaCreditosView
            // changes the route; the other report commands follow the same pattern.
            await Shell.Current.GoToAsync($"{nameof(RptListaCreditosView)}", true);
        }


        [RelayCommand]
        async Task IrAReporteListaPagosView()
        {
            await Shell.Current.GoToAsync($"{nameof(RptListaPagosView)}", true);
        }

        [RelayCommand]
        async Task IrAReporteListaGastosView()
        {
            await Shell.Current.GoToAsync($"{nameof(RptListaGastosView)}", true);
        }


        [RelayCommand]
        async Task IrAReporteListaClientesView()
        {
            await Shell.Current.GoToAsync($"{nameof(RptListaClientesView)}", true);
        }


        [RelayCommand]
        async Task IrAReporteResumenFinancieroView()
        {
            await Shell.Current.GoToAsync($"{nameof(RptResumenFinancieroView)}", true);
        }

        [RelayCommand]
        async Task IrAReporteCarteraVencidaView()
        {
            await Shell.Current.GoToAsync($"{nameof(RptCarteraVencidaView)}", true);
        }


        [RelayCommand]
        async Task IrAReporteBalanceCarteraView()
        {
            await Shell.Current.GoToAsync($"{nameof(RptBalanceCarteraView)}", true);
        }


        [RelayCommand]
        async Task IrAReporteCuotasAtrasadasView()
        {
            await Shell.Current.GoToAsync($"{nameof(RptCuotasAtrasadasView)}", true);
        }

        /// <summary>
        /// The message arrives as the command parameter and is shown under the localized
        /// Information title.
        /// </summary>
        [RelayCommand]
        async Task Informacion(string mensaje)
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", mensaje, RxAlertType.Success);
        }

        [RelayCommand]
        async Task MostrarProximamente()
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Reportes_Proximamente ?? "", AppResources.Reportes_Proximamente_Mensaje ?? "", RxAlertType.Success);
        }

        /// <summary>
        /// Both client lists read their route from "miRuta"; from the hub it is the "all routes" entry (IdRuta -1).
        /// </summary>
        static Dictionary<string, object> TodasLasRutas() => new()
        {
            { "miRuta", new RutaModel { IdRuta = -1, NombreRuta = AppResources.Todas_las_rutas ?? "" } }
        };

        [RelayCommand]
        async Task VerListaClientesCuotasAtrasadas()
        {
            // Any exception from the alert or the navigation is caught below and handed to
            // ManejoErrores instead of leaving the command.
            try
            {
                // The role is read again here instead of relying on
                // MostrarReportesGerencialesYClientes, so a "Cobrador" user who reaches this
                // command gets an alert and no navigation even if the flag is stale.
                if (Preferences.Get("PreRolLogueado", "") == "Cobrador")
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                    return;
                }

                await Shell.Current.GoToAsync($"{nameof(ListaClientesConCuotasAtrasadasView)}", true, TodasLasRutas());
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        [RelayCommand]
        async Task VerListaClientesConCreditosVencidos()
        {
            try
            {
                if (Preferences.Get("PreRolLogueado", "") == "Cobrador")
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                    return;
                }

                // Same guard and same route parameter as the overdue-installments list; only the
                // target view differs.
                await Shell.Current.GoToAsync($"{nameof(ListaClientesConCreditosVencidosView)}", true, TodasLasRutas());
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

    }
}
