/*
 * Drives the referral-program dashboard. ComandoInicial reads the user id and code from MAUI
 * Preferences, asks UsuarioService for the user's referral data, and fills the bindable
 * properties: balance, reward text, withdrawal progress, movements and referral counts. The share,
 * copy, withdrawal and terms commands rely on what that load stored in Codigo and
 * _terminosAceptados, so they only have useful data after ComandoInicial has succeeded.
 * PuedeRetirarAhora combines two generated properties and is re-notified whenever either one
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace JALRONO.ViewModels
{
    public partial class ProgramaReferidosDashboardViewModel : BaseViewModel
    {
        /// <summary>
        /// True while ComandoInicial runs; its finally block resets it on success, early return or
        /// exception.
        /// </summary>
        [ObservableProperty]
        private bool cargando;

        [ObservableProperty]
        private bool tieneCodigo;

        [ObservableProperty]
        private string codigo;

        /// <summary>
        /// Pre-formatted zero balance so the view has text before the first load finishes.
        /// </summary>
        [ObservableProperty]
        private string saldoFormateado = ReferidosMonedaHelper.Formatear(0, false);

        [ObservableProperty]
        private int totalReferidos;

        [ObservableProperty]
        private int referidosPendientes;

        [ObservableProperty]
        private bool mostrarPendientes;

        [ObservableProperty]
        private string textoPremio = AppResources.ReferidosPremioGenerico;

        /// <summary>
        /// Get-only and refilled in place, so bindings keep the same collection reference across
        /// reloads.
        /// </summary>
        public ObservableCollection<MovimientoReferidoModel> Movimientos { get; } = new ObservableCollection<MovimientoReferidoModel>();

        [ObservableProperty]
        private bool hayMovimientos;

        [ObservableProperty]
        private bool mostrarProgresoRetiro;

        [ObservableProperty]
        private double progresoRetiro;

        [ObservableProperty]
        private string textoProgresoRetiro = "";

        [ObservableProperty]
        private string textoUmbralRetiro = "";

        /// <summary>
        /// Defaults to true so withdrawing is allowed when no minimum is configured; ComandoInicial
        /// overwrites it.
        /// </summary>
        [ObservableProperty]
        private bool puedeRetirar = true;

        [ObservableProperty]
        private bool procesandoRetiro;

        /// <summary>
        /// true si se puede retirar Y no se está procesando ninguna solicitud en este momento
        /// </summary>
        public bool PuedeRetirarAhora => PuedeRetirar && !ProcesandoRetiro;

        /// <summary>
        /// PuedeRetirarAhora is a plain computed property, so these generated-setter hooks raise
        /// its change notification whenever either source flag changes.
        /// </summary>
        partial void OnPuedeRetirarChanged(bool value) => OnPropertyChanged(nameof(PuedeRetirarAhora));
        partial void OnProcesandoRetiroChanged(bool value) => OnPropertyChanged(nameof(PuedeRetirarAhora));

        /// <summary>
        /// Filled by ComandoInicial and kept for the other commands; _terminosAceptados stays false
        /// until a successful load.
        /// </summary>
        private string _idUsuario;
        private string _codigoUsuario;
        private bool _terminosAceptados;
        private readonly UsuarioService _usuarioService;

        public ProgramaReferidosDashboardViewModel(UsuarioService usuarioService)
        {
            _usuarioService = usuarioService;
        }

        [RelayCommand]
        private async Task ComandoInicial()
        {
            try
            {
                Cargando = true;
                // Falls back to "0" and an empty code when nothing is stored; the service is still
                // called with those values.
                _idUsuario = Microsoft.Maui.Storage.Preferences.Get("PreIdUsuario", "0");
                _codigoUsuario = Microsoft.Maui.Storage.Preferences.Get("PreCodUsuarioLogueado", "");

                var respuesta = await _usuarioService.ObtenerMisReferidos(_idUsuario, _codigoUsuario);
                var datos = respuesta?.Data;
                
                // On any failed response only TieneCodigo is cleared and the other properties keep
                // their previous values; finally still turns Cargando off.
                if (respuesta == null || !respuesta.Success || datos == null)
                {
                    TieneCodigo = false;
                    return;
                }

                TieneCodigo = datos.TieneCodigo;
                Codigo = datos.Codigo;
                _terminosAceptados = datos.TerminosAceptados;
                SaldoFormateado = ReferidosMonedaHelper.Formatear(datos.Saldo, false);
                TextoPremio = ArmarTextoPremio(datos.ModoPremio, datos.PremioFijoCOP, datos.PremioPorcentaje);

                // The guard avoids dividing by zero. For example, a balance of 30000 with a
                // minimum of 50000 gives 0.6, "60%" and no withdrawal; a balance of 80000 gives
                // 1.6, clamped to 1, "100%", and withdrawal is allowed.
                if (datos.SaldoMinimoRetiroCOP > 0)
                {
                    MostrarProgresoRetiro = true;
                    ProgresoRetiro = Math.Min(1, datos.Saldo / datos.SaldoMinimoRetiroCOP);
                    var porcentaje = (int)Math.Round(ProgresoRetiro * 100);
                    var umbral = ReferidosMonedaHelper.Formatear(datos.SaldoMinimoRetiroCOP, false);
                    TextoProgresoRetiro = string.Format(AppResources.ReferidosProgresoRetiro, porcentaje);
                    TextoUmbralRetiro = string.Format(AppResources.ReferidosUmbralRetiro, umbral);
                    PuedeRetirar = datos.Saldo >= datos.SaldoMinimoRetiroCOP;
                }
                else
                {
                    // With no minimum the progress texts keep whatever they held before, but the
                    // progress section is hidden.
                    MostrarProgresoRetiro = false;
                    PuedeRetirar = true;
                }
                

                // — Mapeo de movimientos y referidos —
                Movimientos.Clear();
                foreach (var m in datos.Movimientos)
                {
                    Movimientos.Add(m);
                }

                HayMovimientos = Movimientos.Count > 0;

                // Reset before summing so repeated loads don't accumulate. For example,
                // {"registrado": 2} plus another state holding 3 gives a total of 5 with 2
                // pending.
                TotalReferidos = 0;
                ReferidosPendientes = 0;
                foreach (var kvp in datos.ReferidosPorEstado)
                {
                    TotalReferidos += kvp.Value;
                    if (kvp.Key == "registrado")
                    {
                        ReferidosPendientes = kvp.Value;
                    }
                }
                MostrarPendientes = ReferidosPendientes > 0;
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                Cargando = false;
            }
        }

        /// <summary>
        /// Arma el texto del premio. porcentaje gana si llega > 0; si no, fijo.
        /// </summary>
        private static string ArmarTextoPremio(string modoPremio, double premioFijoCOP, double premioPorcentaje)
        {
            // Percentage wins only when the mode matches and the value is positive. 12.5 prints as
            // "12.5" and 10 as "10". A percentage of 0 with a fixed reward of 5000 falls through
            // to the fixed text, and if both are zero the generic text is used.
            if (modoPremio == "porcentaje" && premioPorcentaje > 0)
            {
                return string.Format(AppResources.ReferidosPremioPorcentaje, premioPorcentaje.ToString("0.##"));
            }
            
            if (premioFijoCOP > 0)
            {
                return string.Format(AppResources.ReferidosPremioFijo, ReferidosMonedaHelper.Formatear(premioFijoCOP, false));
            }
                
            return AppResources.ReferidosPremioGenerico;
        }

        [RelayCommand]
        private async Task CompartirInvitacion()
        {
            // Without a loaded code there is nothing to share, so the command silently does
            // nothing.
            if (string.IsNullOrWhiteSpace(Codigo)) return;

            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(new Microsoft.Maui.ApplicationModel.DataTransfer.ShareTextRequest
            {
                Title = AppResources.ReferidosCompartirTitulo,
                Text = string.Format(AppResources.ReferidosCompartirTexto, Codigo)
            });
        }

        [RelayCommand]
        private async Task CopiarCodigo()
        {
            if (string.IsNullOrWhiteSpace(Codigo)) return;

            // The success alert is shown only after the clipboard write completes.
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(Codigo);
            await RxAlertHelper.ShowAlertAsync(AppResources.ReferidosCopiadoTitulo, AppResources.ReferidosCopiadoDesc, RxAlertType.Success);
        }

        [RelayCommand]
        private async Task SolicitarRetiro()
        {
            // Guards against re-entry from repeated taps; setting ProcesandoRetiro also makes
            // PuedeRetirarAhora false while the request runs.
            if (ProcesandoRetiro) return;
            try
            {
                ProcesandoRetiro = true;
         
                var numeroSoporte = Microsoft.Maui.Storage.Preferences.Get("PreLineaSoporte", "");
                // A missing support number shows an informational alert instead; the return still
                // passes through finally, which clears ProcesandoRetiro.
                if (string.IsNullOrWhiteSpace(numeroSoporte))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.ReferidosRetirarSaldoTitulo, AppResources.ReferidosRetirarSaldoDesc, RxAlertType.Info);
                    return;
                }
                // The localized message, with Codigo inserted, is escaped so spaces and symbols
                // survive in the wa.me query string.
                var mensaje = Uri.EscapeDataString(string.Format(AppResources.ReferidosRetiroMensajeWhatsapp, Codigo));
                var uri = new Uri($"https://wa.me/{numeroSoporte}?text={mensaje}");
                // When no app can open the link, the same informational alert as for a missing
                // number is shown.
                if (await Microsoft.Maui.ApplicationModel.Launcher.Default.CanOpenAsync(uri))
                {
                    await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(uri);
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.ReferidosRetirarSaldoTitulo, AppResources.ReferidosRetirarSaldoDesc, RxAlertType.Info);
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                ProcesandoRetiro = false;
            }
        }

        [RelayCommand]
        private async Task VerTerminos()
        {
            // Navigates under the Inicio/Dashboard route. The obligatorio flag is always the
            // opposite of aceptado, so the terms page is mandatory only while the loaded data says
            // they haven't been accepted.
            await Microsoft.Maui.Controls.Shell.Current.GoToAsync($"//{nameof(JALRONO.Views.ProgramaReferidosInicioView)}/{nameof(JALRONO.Views.ProgramaReferidosDashboardView)}/{nameof(JALRONO.Views.ProgramaReferidosTerminosView)}?origen=Dashboard&obligatorio={(!_terminosAceptados ? "true" : "false")}&aceptado={(_terminosAceptados ? "true" : "false")}");
        }
    }
}
