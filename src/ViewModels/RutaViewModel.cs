/*
 * Backs a page that creates, edits or deletes a route, receiving an existing route through the
 * "miRuta" navigation query into Ruta. ComandoInicial fills the collector and supervisor lists,
 * then either sets up create mode when Ruta is null or copies Ruta into the form fields for edit
 * mode. CrearActualizarRuta validates the name, keeps each collector to at most one route, saves
 * through RutaService and navigates back. EliminarRuta turns away supervisors and refuses routes
 * that still have clients before deleting. The logged-in user code and role come from Preferences
 * keys.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Resources.Languages;
using System.Linq;
using JALRONO.Models;
using CommunityToolkit.Mvvm.Messaging;
using JALRONO.Models.SendMessages;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Services;

namespace JALRONO.ViewModels
{
    [QueryProperty(nameof(Ruta), "miRuta")]
    public partial class RutaViewModel : BaseViewModel
    {
        #region Public Properties

        /// <summary>
        /// Bound as the picker source. After a successful load, its first entry is a placeholder
        /// with IdCobrador 0 labelled Administrador, which stands for no collector.
        /// </summary>
        public ObservableCollection<CobradorModel> ListaCobradores { get; } = new ObservableCollection<CobradorModel>();
        /// <summary>
        /// Same layout as ListaCobradores: a placeholder with IdSupervisor 0, followed by the
        /// supervisors returned for the logged-in user.
        /// </summary>
        public ObservableCollection<SupervisorModel> ListaSupervisores { get; } = new ObservableCollection<SupervisorModel>();
        /// <summary>
        /// Null in create mode. In edit mode, Shell navigation sets it from the "miRuta" query
        /// parameter, and it drives every create or edit branch below.
        /// </summary>
        [ObservableProperty]
        RutaModel ruta;
        [ObservableProperty]
        string nombreRuta;
        [ObservableProperty]
        string descripcionRuta;
        /// <summary>
        /// Its IdCobrador goes into the saved route. A value of 0, from the placeholder or from no
        /// selection, skips the one-route-per-collector check.
        /// </summary>
        [ObservableProperty]
        CobradorModel cobradorSeleccionado;
        [ObservableProperty]
        SupervisorModel supervisorSeleccionado;
        #endregion

        #region Private Properties
        private RutaService _rutaService;
        private CobradorService _cobradorService;
        private SupervisorService _supervisorService;

        [ObservableProperty]
        string textoBoton;
        [ObservableProperty]
        bool isVisibleCobradores;
        [ObservableProperty]
        bool isVisibleBtnEliminar;
        #endregion

        public RutaViewModel(RutaService rutaService, CobradorService cobradorService, SupervisorService supervisorService)
        {
            this._rutaService = rutaService;
            this._cobradorService = cobradorService;
            this._supervisorService = supervisorService;
        }

        #region Commands
        /// <summary>
        /// The lists are loaded before CargarCampos runs because CargarCampos picks the selected
        /// collector and supervisor by searching those lists. Reversing the order would leave both
        /// selections null on the first load.
        /// </summary>
        [RelayCommand]
        private async Task ComandoInicial()
        {
            try
            {
                await ObtenerCobradores();
                await ObtenerSupervisores();
                if (Ruta == null)
                {
                    this.Title = AppResources.Nueva_ruta ?? "";
                    this.TextoBoton = AppResources.Guardar ?? "";
                    this.IsVisibleBtnEliminar = false;
                }
                else
                {
                    CargarCampos();

                    this.Title = AppResources.Actualizar_ruta ?? "";
                    this.TextoBoton = AppResources.Guardar_cambios ?? "";
                    this.IsVisibleBtnEliminar = true;
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        [RelayCommand]
        async Task CrearActualizarRuta()
        {
            try
            {
                // Only the name is required here; a null or empty name stops the save with a
                // warning.
                if (string.IsNullOrEmpty(NombreRuta))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_ingresar_el_nombre_de_la_ruta ?? "", RxAlertType.Warning);
                    return;
                }

                // Confirmation is asked only when editing; creating a route saves without it.
                if (Ruta != null)
                {
                    var respuesta = await Shell.Current.DisplayAlertAsync(AppResources.Confirmación ?? "", AppResources.Realmente_deseas_modificar_los_datos_de_la_ruta_ ?? "", AppResources.Aceptar ?? "", AppResources.Cancelar ?? "");
                    if (!respuesta)
                        return;
                }

                // IdRuta 0 marks a new route, and otherwise the existing id is reused so the
                // service updates it. A missing collector or supervisor selection becomes 0.
                RutaModel miRuta = new RutaModel
                {
                    IdRuta = Ruta != null ? Ruta.IdRuta : 0,
                    NombreRuta = this.NombreRuta,
                    CodigoUsuarioCreador = Preferences.Get("PreCodUsuarioLogueado", ""),
                    IdCobrador = CobradorSeleccionado?.IdCobrador ?? 0,
                    IdSupervisor = SupervisorSeleccionado == null ? 0 : SupervisorSeleccionado.IdSupervisor
                };
                JALRONO.Models.Responses.BaseResponse respuestaCrearActualizarRuta;


                // A collector may hold only one route, and collector 0 is never checked. When
                // editing and keeping the same collector, the lookup is skipped because it would
                // find the route itself: a route on collector 5 saved again with 5 goes straight
                // to the save. Changing to 7 looks up routes for 7 and saves only if Data is null.
                if (miRuta.IdCobrador > 0)
                {
                    if (Ruta != null)
                    {
                        if (Ruta.IdCobrador != CobradorSeleccionado.IdCobrador)
                        {
                            var existeOtraRuta = await _rutaService.ObtenerRutasPorIdCobrador(CobradorSeleccionado.IdCobrador);
                            if (existeOtraRuta.Data == null)
                            {
                                respuestaCrearActualizarRuta = await _rutaService.CrearActualizarRuta(miRuta);
                            }
                            else
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Restricción ?? "", AppResources.Este_cobrador_ya_tiene_asignada_una_ruta__Debes_seleccionar_otro_cobrador ?? "", RxAlertType.Success);
                                return;
                            }
                        }
                        else
                        {
                            respuestaCrearActualizarRuta = await _rutaService.CrearActualizarRuta(miRuta);
                        }
                    }
                    else
                    {
                        // For a new route, the chosen collector must have no route at all, judged
                        // by a null Data from the lookup.
                        var existeOtraRuta = await _rutaService.ObtenerRutasPorIdCobrador(CobradorSeleccionado.IdCobrador);
                        if (existeOtraRuta.Data == null)
                        {
                            respuestaCrearActualizarRuta = await _rutaService.CrearActualizarRuta(miRuta);
                        }
                        else
                        {
                            await RxAlertHelper.ShowAlertAsync(AppResources.Restricción ?? "", AppResources.Este_cobrador_ya_tiene_asignada_una_ruta__Debes_seleccionar_otro_cobrador ?? "", RxAlertType.Success);
                            return;
                        }
                    }
                }
                else
                {
                    respuestaCrearActualizarRuta = await _rutaService.CrearActualizarRuta(miRuta);
                }

                // A failed save shows the service message and keeps the page open with its fields
                // intact.
                if (!respuestaCrearActualizarRuta.Success)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", respuestaCrearActualizarRuta.Message, RxAlertType.Success);
                    return;
                }

                // Set only after a successful save, so this key reads true only once a route has
                // been created or changed.
                Preferences.Set("PreRefrescarListaRutas", true);

                await RxAlertHelper.ShowAlertAsync(AppResources.Registro_exitoso ?? "", respuestaCrearActualizarRuta.Message, RxAlertType.Success);

                await Shell.Current.GoToAsync("..");

                // The fields are cleared only after the save and the navigation have both
                // completed.
                NombreRuta = string.Empty;
                DescripcionRuta = string.Empty;
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        [RelayCommand]
        async Task EliminarRuta()
        {
            // The role check runs before the try block and before any confirmation, so a
            // Supervisor is turned away without being asked.
            var userRol = Preferences.Get("PreRolLogueado", "");
            if (userRol == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            try
            {
                var respuesta = await Shell.Current.DisplayAlertAsync(AppResources.Eliminación_de_registro ?? "", AppResources.Seguro_deseas_eliminar_esta_ruta_ ?? "", AppResources.Aceptar ?? "", AppResources.Cancelar ?? "");
                if (!respuesta)
                    return;

                // CantidadClientes is held as text. Only a value that parses to 0 allows deletion,
                // and text that is not a number throws into the catch below.
                var cantClientes = int.Parse(this.Ruta.CantidadClientes);
                if (cantClientes != 0)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Para_eliminar_esta_ruta_no_debe_tener_clientes_en_ella_ ?? "", RxAlertType.Success);
                    return;
                }

                var respuestaEliminarRuta = await _rutaService.EliminarRuta(Ruta);

                await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación ?? "", respuestaEliminarRuta.Message, RxAlertType.Success);

                // Subscribers receive the deleted Ruta before the page navigates back.
                WeakReferenceMessenger.Default.Send(new SendRutaEliminadaMessage(Ruta));
                await Shell.Current.GoToAsync("..");
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Requires Ruta to be non-null and the lists to be filled already. An id with no match in
        /// its list leaves that selection null.
        /// </summary>
        private void CargarCampos()
        {
            this.NombreRuta = this.Ruta.NombreRuta;

            this.CobradorSeleccionado = ListaCobradores.FirstOrDefault(c => c.IdCobrador == this.Ruta.IdCobrador);

            this.SupervisorSeleccionado = ListaSupervisores.FirstOrDefault(c => c.IdSupervisor == this.Ruta.IdSupervisor);
        }

        /// <summary>
        /// Uses the logged-in user code to fetch that user's collectors. On failure or null Data,
        /// the list and its visibility are left as they were.
        /// </summary>
        async Task ObtenerCobradores()
        {
            var preUserNameLogueado = Preferences.Get("PreCodUsuarioLogueado", "");
            var cobradoresResponse = await _cobradorService.ObtenerCobradoresPorCodigoJefe(preUserNameLogueado);
            if (cobradoresResponse.Success && cobradoresResponse.Data != null)
            {
                this.IsVisibleCobradores = true;
                ListaCobradores.Clear();
                // Clearing and then re-adding keeps exactly one placeholder, even if
                // ComandoInicial runs again.
                ListaCobradores.Add(new CobradorModel()
                {
                    NombreCobrador = AppResources.Administrador ?? "",
                    IdCobrador = 0
                });
                foreach (var cobrador in cobradoresResponse.Data)
                {
                    ListaCobradores.Add(cobrador);
                }
            }
        }

        /// <summary>
        /// Mirrors ObtenerCobradores for supervisors, and also sets IsVisibleCobradores on success.
        /// </summary>
        async Task ObtenerSupervisores()
        {
            var preUserNameLogueado = Preferences.Get("PreCodUsuarioLogueado", "");
            var supervisoresResponse = await _supervisorService.ObtenerSupervisoresPorCodigoJefe(preUserNameLogueado);
            // Runs only when the call succeeds and Data is non-null.
            if (supervisoresResponse.Success && supervisoresResponse.Data != null)
            {
                this.IsVisibleCobradores = true;
                ListaSupervisores.Clear();
                ListaSupervisores.Add(new SupervisorModel()
                {
                    NombreSupervisor = AppResources.Administrador ?? "",
                    IdSupervisor = 0
                });
                foreach (var supervisor in supervisoresResponse.Data)
                {
                    ListaSupervisores.Add(supervisor);
                }
            }
        }
        #endregion
    }
}
