/*
 * Backs a screen where the user edits their company's name, address, phone, whether the company
 * appears on the account-statement header, the header color and a logo. ComandoInicial first fills
 * the fields from device Preferences and then asks EmpresaService for the server copy; when one is
 * found, its values replace the fields and are written back to Preferences. Picking a logo only
 * resizes it into app data and marks it pending. CrearActualizarEmpresa saves the company data
 * first and uploads that pending file afterwards. A non-null _miEmpresa means a server record is
 * known, and this decides the confirmation prompt, the button text and whether removing a logo
 * calls the server.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using SkiaSharp;

namespace JALRONO.ViewModels;

public partial class EmpresaViewModel : BaseViewModel
{
    /// <summary>
    /// Default header color as a hex string, used as the initial value, as the fallback when the
    /// server or Preferences give no color, and by RestablecerColorEncabezado.
    /// </summary>
    private const string ColorEncabezadoPorDefecto = "#0A8754";

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private string address;

    [ObservableProperty]
    private string phone;

    /// <summary>
    /// Sent to the server and cached as the string "Y" or "N" rather than as a bool.
    /// </summary>
    [ObservableProperty]
    private bool isToggleMostrarEmpresaEnEstadoCuenta;

    [ObservableProperty]
    private string textoBoton;

    /// <summary>
    /// Last known server record, or null while none has been loaded or created; several commands
    /// branch on this null check.
    /// </summary>
    private EmpresaModel _miEmpresa;
    private readonly EmpresaService _empresaService;
    /// <summary>
    /// Set after a logo is picked and cleared after a successful upload or removal; together with
    /// _rutaLogoLocalTemporal it decides whether CrearActualizarEmpresa uploads a file.
    /// </summary>
    private bool _logoPendienteSubir = false;
    
    [ObservableProperty]
    private string rutaLogoEmpresaEstadoCuenta;

    /// <summary>
    /// Both properties are computed from RutaLogoEmpresaEstadoCuenta, and nothing raises their
    /// change events automatically, so ActualizarEstadoLogoEmpresa raises them by hand after the
    /// path changes.
    /// </summary>
    public bool TieneLogoEmpresaPersonalizado => !string.IsNullOrWhiteSpace(RutaLogoEmpresaEstadoCuenta);    public bool NoTieneLogoEmpresaPersonalizado => string.IsNullOrWhiteSpace(RutaLogoEmpresaEstadoCuenta);
    /// <summary>
    /// Read from Preferences in ComandoInicial and used as the key when loading, saving, uploading
    /// and deleting the logo; it stays empty until that command runs.
    /// </summary>
    string codUser = string.Empty;
    string usuarioLogueado = string.Empty;
    /// <summary>
    /// Path in app data of the optimized logo that is waiting for upload; empty when nothing is
    /// pending.
    /// </summary>
    string _rutaLogoLocalTemporal = string.Empty;


    [ObservableProperty]
    Color colorEncabezadoEstadoCuenta = Color.FromArgb(ColorEncabezadoPorDefecto);

    [ObservableProperty]
    string msgIncluirEmpresaEnEstadoCuenta = AppResources.Si_activas_esta_opción__los_datos_de_tu_empresa_que_tengas_configurados_en_el_módulo_de__Datos_de_mi_empresa__se_mostraránen_el_encabezado_del_estado_de_cuenta_cuando_lo_imprimas_en_ticket_o_lo_envíes_al_cliente_por_whatsapp_ ?? string.Empty;

    public EmpresaViewModel(EmpresaService empresaService)
    {
        _empresaService = empresaService;
    }

    /// <summary>
    /// Clears any pending logo, reads the logged-in user, shows the cached values, then replaces
    /// them with the server record when the service reports success with data.
    /// </summary>
    [RelayCommand]
    async Task ComandoInicial()
    {
        try
        {
            Title = AppResources.MiEmpresa ?? string.Empty;

            _rutaLogoLocalTemporal = string.Empty;
            _logoPendienteSubir = false;
            codUser = Preferences.Get("PreCodUsuarioLogueado", string.Empty);
            usuarioLogueado = Preferences.Get("PreNombreUsuario", string.Empty);

            // Cached values appear first so the form is not blank while the network call runs.
            await CargarDatosEmpresaDesdePreferences();
            ActualizarEstadoLogoEmpresa();

            var request = new EmpresaModel
            {
                CodigoUsuarioCreador = codUser
            };

            var response = await _empresaService.ObtenerMiEmpresa(request);

            if (response.Success && response.Data != null)
            {
                var empresa = response.Data;

                _miEmpresa = empresa;

                Name = empresa.NombreEmpresa ?? string.Empty;
                Address = empresa.DireccionEmpresa ?? string.Empty;
                Phone = empresa.TelefonoEmpresa ?? string.Empty;
                // Any value other than "N", including null, turns the toggle on, whereas the cache
                // read turns it on only for "Y".
                IsToggleMostrarEmpresaEnEstadoCuenta = empresa.MostrarEmpresaEnEstadoCuenta == "N" ? false : true;
                // Appending ?v= plus the current ticks makes the logo URL differ on every load, so
                // anything that caches images by URL fetches the image again.
                if (!string.IsNullOrWhiteSpace(empresa.LogoEmpresa))
                    RutaLogoEmpresaEstadoCuenta = $"{empresa.LogoEmpresa}?v={DateTime.Now.Ticks}";
                else
                    RutaLogoEmpresaEstadoCuenta = string.Empty;

                if (!string.IsNullOrWhiteSpace(empresa.ColorEncabezadoEstadoCuenta))
                {
                    ColorEncabezadoEstadoCuenta = Color.FromArgb(empresa.ColorEncabezadoEstadoCuenta);
                }
                else
                {
                    ColorEncabezadoEstadoCuenta = Color.FromArgb(ColorEncabezadoPorDefecto);
                }
                // Caches the server values, including the versioned logo URL, for the next start.
                GuardarDatosEmpresaEnPreferences();


                //Actualiza el texto del botón (crear o actualizar empresa)
                TextoBoton = AppResources.Guardar_cambios;
            }
            else
            {
                // When no record comes back, or the call fails, _miEmpresa keeps its previous
                // value, which is null on a first load.
                TextoBoton = AppResources.Guardar ?? string.Empty;
            }

            // Called again because the server response may have replaced the logo path set from
            // the cache.
            ActualizarEstadoLogoEmpresa();
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Name and address are required and phone is not. Confirmation is asked only when a record
    /// already exists. The logo upload happens only after the data save succeeds.
    /// </summary>
    [RelayCommand]
    async Task CrearActualizarEmpresa()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? string.Empty,
                    AppResources.Debes_ingresar_el_nombre_de_la_empresa ?? string.Empty,
                    RxAlertType.Success);
                return;
            }

            if (string.IsNullOrWhiteSpace(Address))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? string.Empty,
                    AppResources.Debes_ingresar_la_dirección_de_la_empresa ?? string.Empty,
                    RxAlertType.Success);
                return;
            }

            if (_miEmpresa != null)
            {
                bool confirmacion = await Shell.Current.DisplayAlertAsync(
                    AppResources.Confirmación ?? string.Empty,
                    AppResources.Realmente_deseas_modificar_los_datos_de_la_empresa_ ?? string.Empty,
                    AppResources.Aceptar ?? string.Empty,
                    AppResources.Cancelar ?? string.Empty);

                if (!confirmacion)
                    return;
            }

            var request = new EmpresaModel
            {
                IdEmpresa = _miEmpresa != null ? _miEmpresa.IdEmpresa : 0,
                NombreEmpresa = Name,
                DireccionEmpresa = Address,
                TelefonoEmpresa = Phone,
                MostrarEmpresaEnEstadoCuenta = IsToggleMostrarEmpresaEnEstadoCuenta ? "Y" : "N",
                ColorEncabezadoEstadoCuenta = ColorEncabezadoEstadoCuenta.ToHex(),
                CodigoUsuarioCreador = codUser
            };

            var response = await _empresaService.CrearActualizarEmpresa(request);

            if (response.Success)
            {
                // After the first successful creation a record is kept locally, so later saves ask
                // for confirmation and the button shows the update text.
                if (_miEmpresa == null)
                {
                    _miEmpresa = new EmpresaModel
                    {
                        IdEmpresa = 1,
                        CodigoUsuarioCreador = codUser
                    };

                    TextoBoton = AppResources.Guardar_cambios ?? string.Empty;
                }

                string mensajeFinal = response.Message;

                // Uploads only when a logo was picked in this session and its optimized file still
                // exists on disk.
                if (_logoPendienteSubir &&
                    !string.IsNullOrWhiteSpace(_rutaLogoLocalTemporal) &&
                    File.Exists(_rutaLogoLocalTemporal))
                {
                    var responseLogo = await _empresaService.SubirLogoEmpresaAsync(
                        codUser,
                        usuarioLogueado,
                        _rutaLogoLocalTemporal);

                    if (responseLogo != null && responseLogo.Success)
                    {
                        // The server path is stored in _miEmpresa without the version suffix; only
                        // the displayed path gets it.
                        string nuevaRutaLogo = $"{responseLogo.Data.RutaLogo}?v={DateTime.Now.Ticks}";
                        RutaLogoEmpresaEstadoCuenta = nuevaRutaLogo;

                        _logoPendienteSubir = false;
                        _rutaLogoLocalTemporal = string.Empty;

                        if (_miEmpresa != null)
                        {
                            _miEmpresa.LogoEmpresa = responseLogo.Data.RutaLogo;
                        }

                        mensajeFinal += "\n\nEl logo de la empresa también fue subido correctamente.";
                    }
                    else
                    {
                        // The data save is not undone, and _logoPendienteSubir stays true, so the
                        // next save attempts the upload again.
                        mensajeFinal += "\n\nLos datos de la empresa se guardaron, pero no fue posible subir el logo.\n" + responseLogo?.Message;
                    }
                }

                if (_miEmpresa == null)
                {
                    _miEmpresa = new EmpresaModel();
                }
                // Mirrors the saved values into _miEmpresa so later saves and logo removal see the
                // current state.
                _miEmpresa.NombreEmpresa = Name;
                _miEmpresa.DireccionEmpresa = Address;
                _miEmpresa.TelefonoEmpresa = Phone;
                _miEmpresa.MostrarEmpresaEnEstadoCuenta = IsToggleMostrarEmpresaEnEstadoCuenta ? "Y" : "N";
                _miEmpresa.ColorEncabezadoEstadoCuenta = ColorEncabezadoEstadoCuenta.ToHex();

                // Caches whatever the logo path is now: the versioned server URL after an upload,
                // or the local app-data path when the upload was skipped or failed.
                GuardarDatosEmpresaEnPreferences();

                ActualizarEstadoLogoEmpresa();

                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Información ?? string.Empty,
                    mensajeFinal,
                    RxAlertType.Success);
            }
            else
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Información ?? string.Empty,
                    "No fue posible guardar los datos de la empresa.\n" + response.Message,
                    RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Copies the picked image into the cache directory, resizes it into app data, and only marks
    /// it pending; nothing is sent until CrearActualizarEmpresa runs.
    /// </summary>
    [RelayCommand]
    async Task SeleccionarLogoEmpresaEstadoCuenta()
    {
        try
        {
            var archivo = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "Selecciona una imagen para el logo",
                FileTypes = FilePickerFileType.Images
            });

            if (archivo == null)
                return;

            using var streamValidacion = await archivo.OpenReadAsync();

            // The limit is 3 * 1024 * 1024 = 3,145,728 bytes, checked against the stream Length
            // before anything is copied.
            if (streamValidacion.Length > 3 * 1024 * 1024)
            {
                await RxAlertHelper.ShowAlertAsync(
                    "Imagen demasiado grande",
                    "El logo no debe superar los 3 MB.",
                    RxAlertType.Success);
                return;
            }

            // Deletes a previously picked logo that was not yet uploaded, so at most one pending
            // file remains.
            EliminarArchivoSiExiste(_rutaLogoLocalTemporal);

            string extension = Path.GetExtension(archivo.FileName);
            // A file name with no extension gets ".png".
            if (string.IsNullOrWhiteSpace(extension))
                extension = ".png";

            // The current ticks in the name give each pick a distinct file name.
            string nombreTemporal = $"logo_temp_{DateTime.Now.Ticks}{extension}";
            string rutaTemporal = Path.Combine(FileSystem.CacheDirectory, nombreTemporal);

            // Rewinds the stream so the copy starts at byte 0 of the picked file.
            streamValidacion.Position = 0;

            using (var streamDestino = File.Create(rutaTemporal))
            {
                await streamValidacion.CopyToAsync(streamDestino);
            }

            // The optimized result lives in AppDataDirectory, and the intermediate copy in the
            // cache directory is deleted right after.
            string rutaDestino = Path.Combine(
                FileSystem.AppDataDirectory,
                $"logoempresa_estado_cuenta_{DateTime.Now.Ticks}{extension}");

            await OptimizarImagenAsync(rutaTemporal, rutaDestino);
            EliminarArchivoSiExiste(rutaTemporal);

            _rutaLogoLocalTemporal = rutaDestino;
            _logoPendienteSubir = true;
            RutaLogoEmpresaEstadoCuenta = string.Empty;
            RutaLogoEmpresaEstadoCuenta = rutaDestino;
            ActualizarEstadoLogoEmpresa();

            await RxAlertHelper.ShowAlertAsync(
                "Información",
                "Imagen seleccionada correctamente. Recuerda guardar los cambios.",
                RxAlertType.Success);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Ignores empty or whitespace paths and swallows any delete failure, so callers carry on
    /// whether or not the file was removed.
    /// </summary>
    private void EliminarArchivoSiExiste(string rutaArchivo)
    {
        if (string.IsNullOrWhiteSpace(rutaArchivo))
            return;

        try
        {
            if (File.Exists(rutaArchivo))
                File.Delete(rutaArchivo);
        }
        catch
        {
            // Si el archivo está en uso o no se puede borrar, se ignora.
        }
    }

    /// <summary>
    /// Deletes any pending local file first. The server is called only when a stored server logo
    /// exists, and a server failure returns before the path, flags or Preferences are cleared.
    /// </summary>
    [RelayCommand]
    async Task QuitarLogoEmpresaEstadoCuenta()
    {
        try
        {
            bool confirmacion = await Shell.Current.DisplayAlertAsync(
                "Confirmación",
                "¿Deseas quitar el logo personalizado del estado de cuenta?",
                "Sí",
                "No");

            if (!confirmacion)
                return;

            string mensajeFinal = "El logo de empresa fue eliminado correctamente.";

            // Si había un logo temporal recién seleccionado, solo se elimina local
            if (!string.IsNullOrWhiteSpace(_rutaLogoLocalTemporal) && File.Exists(_rutaLogoLocalTemporal))
            {
                try { File.Delete(_rutaLogoLocalTemporal); } catch { }
            }

            // Si ya existía un logo guardado en servidor, sí se manda eliminar
            if (_miEmpresa != null && !string.IsNullOrWhiteSpace(_miEmpresa.LogoEmpresa))
            {
                var responseEliminarLogo = await _empresaService.EliminarLogoEmpresaAsync(codUser);

                if (responseEliminarLogo != null && responseEliminarLogo.Success)
                {
                _miEmpresa.LogoEmpresa = string.Empty;
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(
                        "Información",
                        "No fue posible eliminar el logo del servidor.\n" + responseEliminarLogo?.Message,
                        RxAlertType.Success);
                    return;
                }
            }

            // Clearing the path and removing the cached key keeps the next ComandoInicial from
            // showing the removed logo.
            RutaLogoEmpresaEstadoCuenta = string.Empty;

            _rutaLogoLocalTemporal = string.Empty;
            _logoPendienteSubir = false;
            Preferences.Remove("PreRutaLogoEmpresaEstadoCuenta");

            ActualizarEstadoLogoEmpresa();

            await RxAlertHelper.ShowAlertAsync(
                "Información",
                mensajeFinal,
                RxAlertType.Success);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Only the bound color changes here; the default reaches the server and Preferences on the
    /// next successful save.
    /// </summary>
    [RelayCommand]
    void RestablecerColorEncabezado()
    {
        ColorEncabezadoEstadoCuenta = Color.FromArgb(ColorEncabezadoPorDefecto);
    }

    /// <summary>
    /// Missing keys yield empty fields, the toggle off and the default color. Errors are shown as
    /// an Info alert and not rethrown, so ComandoInicial still goes on to the server call.
    /// </summary>
    private async Task CargarDatosEmpresaDesdePreferences()
    {
        try
        {
            Name = Preferences.Get("PreNombreEmpresa", string.Empty);
            Address = Preferences.Get("PreDireccionEmpresa", string.Empty);
            Phone = Preferences.Get("PreTelefonoEmpresa", string.Empty);
            IsToggleMostrarEmpresaEnEstadoCuenta =
                Preferences.Get("PreMostrarEmpresaEnEstadoCuenta", "N") == "Y" ? true : false;
            RutaLogoEmpresaEstadoCuenta =
                Preferences.Get("PreRutaLogoEmpresaEstadoCuenta", string.Empty);
            string colorEncabezado = Preferences.Get("PreColorEncabezadoEstadoCuenta", ColorEncabezadoPorDefecto);
            ColorEncabezadoEstadoCuenta = Color.FromArgb(colorEncabezado);
        }
        catch (Exception ex)
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Información ?? string.Empty,
                ex.Message,
                RxAlertType.Info);
        }
    }

    /// <summary>
    /// Null fields are stored as empty strings. An empty logo path removes the key instead, so a
    /// later read returns the empty default.
    /// </summary>
    private void GuardarDatosEmpresaEnPreferences()
    {
        Preferences.Set("PreNombreEmpresa", Name ?? string.Empty);
        Preferences.Set("PreDireccionEmpresa", Address ?? string.Empty);
        Preferences.Set("PreTelefonoEmpresa", Phone ?? string.Empty);
        Preferences.Set("PreMostrarEmpresaEnEstadoCuenta", IsToggleMostrarEmpresaEnEstadoCuenta ? "Y" : "N");
        Preferences.Set("PreColorEncabezadoEstadoCuenta", ColorEncabezadoEstadoCuenta.ToHex());

        if (!string.IsNullOrWhiteSpace(RutaLogoEmpresaEstadoCuenta))
        {
            Preferences.Set("PreRutaLogoEmpresaEstadoCuenta", RutaLogoEmpresaEstadoCuenta);
        }
        else
        {
            Preferences.Remove("PreRutaLogoEmpresaEstadoCuenta");
        }
    }

    /// <summary>
    /// Must be called after every change to RutaLogoEmpresaEstadoCuenta so bindings on the two
    /// computed properties refresh.
    /// </summary>
    private void ActualizarEstadoLogoEmpresa()
    {
        OnPropertyChanged(nameof(TieneLogoEmpresaPersonalizado));
        OnPropertyChanged(nameof(NoTieneLogoEmpresaPersonalizado));
    }

    /// <summary>
    /// Scales the image to fit inside 500x500 without enlarging it, then always writes JPEG at
    /// quality 90. For example, 2000x1000 gives factor min(0.25, 0.5) = 0.25, so the result is
    /// 500x250. For 300x200 the factor min(1.67, 2.5) is capped to 1, so the size stays 300x200.
    /// </summary>
    private async Task OptimizarImagenAsync(string rutaOrigen, string rutaDestino)
    {
        try
        {
            using var stream = File.OpenRead(rutaOrigen);
            using var bitmap = SKBitmap.Decode(stream);

            if (bitmap == null)
                throw new Exception("No fue posible leer la imagen seleccionada.");

            int anchoOriginal = bitmap.Width;
            int altoOriginal = bitmap.Height;

            if (anchoOriginal <= 0 || altoOriginal <= 0)
                throw new Exception("La imagen seleccionada no tiene un tamaño válido.");

            const int maxLado = 500;

            float factor = Math.Min((float)maxLado / anchoOriginal, (float)maxLado / altoOriginal);
            if (factor > 1) factor = 1;

            // The lower bound of 1 pixel covers extreme aspect ratios: for 10000x1 the factor is
            // 0.05, and the height (int)0.05 = 0 becomes 1.
            int nuevoAncho = Math.Max(1, (int)(anchoOriginal * factor));
            int nuevoAlto = Math.Max(1, (int)(altoOriginal * factor));

            using var resized = bitmap.Resize(
                new SKImageInfo(nuevoAncho, nuevoAlto),
                new SKSamplingOptions(SKFilterMode.Linear));

            if (resized == null)
                throw new Exception("No fue posible optimizar la imagen seleccionada.");

            using var image = SKImage.FromBitmap(resized);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
            using var fileStream = File.Open(rutaDestino, FileMode.Create, FileAccess.Write);

            data.SaveTo(fileStream);
            await fileStream.FlushAsync();
        }
        catch (Exception ex)
        {
            // Every failure, including the ones thrown above, is rethrown as a new Exception
            // carrying only the prefixed message; the inner exception is not attached.
            throw new Exception("Error al optimizar la imagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows whatever text is passed as the command parameter in a success-styled alert.
    /// </summary>
    [RelayCommand]
    async Task MostrarInformacion(string mensaje)
    {
        await RxAlertHelper.ShowAlertAsync(
            AppResources.Información ?? string.Empty,
            mensaje,
            RxAlertType.Success);
    }
}
