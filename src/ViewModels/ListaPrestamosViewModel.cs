/*
 * Lists one client's loans and runs the actions on them: paying, viewing payments, editing,
 * creating, deleting, showing payment dates and producing a promissory note. The client arrives
 * through the Shell query key "miCliente". Loans load into ListaPrestamos through
 * ObtenerPrestamos, which ComandoInicial runs only while the "PreRefrescarListaPrestamos"
 * preference is true. The constructor and the PrestamoView navigations set that flag. Device
 * preferences also hold the logged role and the last cash-close date, which gate deletion, editing
 * and creation. Note text comes from a server template filled by GenerarTextoPagare, is written as
 * Word or PDF into the cache directory, and is opened with the system launcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace JALRONO.ViewModels
{
    [QueryProperty(nameof(Cliente), "miCliente")]
    public partial class ListaPrestamosViewModel : BaseViewModel
    {
        /// <summary>
        /// Filled by Shell from the "miCliente" query parameter; commands and helpers read it
        /// without a null check, so navigation must supply it before any command runs.
        /// </summary>
        [ObservableProperty]
        ClienteModel cliente;

        /// <summary>
        /// Injected once by the constructor; each wraps a remote call whose response exposes
        /// Success, Message or Data as used below.
        /// </summary>
        private readonly PrestamoService _prestamoService;
        private readonly PagoService _pagoService;
        private readonly ClienteService _clienteService;
        private readonly FechasPagoService _fechasPagoService;
        private readonly EmpresaService _empresaService;

        public string TextoBotonPagare
        {
            get
            {
                // On WinUI the generic label fits because the user then picks Word or PDF; on
                // other platforms only PDF is produced, so the PDF label is used.
                return DeviceInfo.Platform == DevicePlatform.WinUI ? AppResources.Generar_pagaré : AppResources.Generar_pagaré_PDF ?? "";

            }
        }


        /// <summary>
        /// Set by IrAPagoView and IrAOpcionesDePrestamo just before they navigate; no method of
        /// this class reads it back.
        /// </summary>
        [ObservableProperty]
        PrestamoModel prestamoSeleccionado;

        /// <summary>
        /// Bound list that ObtenerPrestamos clears and refills; OnMessageReceived edits its items
        /// in place instead of replacing them.
        /// </summary>
        public ObservableCollection<PrestamoModel> ListaPrestamos { get; set; } = new ObservableCollection<PrestamoModel>();

        public ListaPrestamosViewModel(PrestamoService prestamoService, PagoService pagoService, ClienteService clienteService, FechasPagoService fechasPagoService, EmpresaService empresaService)
        {
            _prestamoService = prestamoService;
            _pagoService = pagoService;
            _clienteService = clienteService;            
            _fechasPagoService = fechasPagoService;
            _empresaService = empresaService;

            Title = AppResources.Lista_de_créditos ?? "";

            // Raising the flag here makes the first ComandoInicial after construction load the
            // list.
            Preferences.Set("PreRefrescarListaPrestamos", true);

            // The recipient is held weakly, so registration alone does not keep this view model
            // alive; each incoming loan is handed to OnMessageReceived.
            WeakReferenceMessenger.Default.Register<SendCreditoMessage>(this, (r, m) =>
            {
                OnMessageReceived(m.Value); 
            });           
        }

        /// <summary>
        /// Reloads only when the flag is raised and then lowers it, so reappearing without changes
        /// keeps the current list. ObtenerPrestamos handles its own errors, so the flag is lowered
        /// even when loading fails or is skipped because IsBusy is set.
        /// </summary>
        [RelayCommand]
        async Task ComandoInicial()
        {
            try
            {
                var refrescar = Preferences.Get("PreRefrescarListaPrestamos", false);
                if (refrescar)
                {
                    await ObtenerPrestamos();
                    Preferences.Set("PreRefrescarListaPrestamos", false);
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }


        [RelayCommand]
        async Task IrAPagoView(PrestamoModel _prestamo)
        {
            PrestamoSeleccionado = _prestamo;

            // The keys "miCliente" and "miPrestamo" must match the query names of the target page,
            // or it receives nothing.
            var navigationParameter = new Dictionary<string, object>
            {
                ["miCliente"] = Cliente,
                ["miPrestamo"] = _prestamo,
            };

            await Shell.Current.GoToAsync("PagoView", true, navigationParameter);


        }

        [RelayCommand]
        async Task IrAListaPagosView(PrestamoModel _prestamo)
        {

            // Unlike IrAPagoView, this leaves PrestamoSeleccionado and the refresh flag untouched,
            // so returning from the payments list does not reload loans.
            var navigationParameter = new Dictionary<string, object>
            {
                ["miCliente"] = Cliente,
                ["miPrestamo"] = _prestamo,
            };

            await Shell.Current.GoToAsync("ListaPagosView", true, navigationParameter);

        }

        [RelayCommand]
        async Task AbonoRapido(PrestamoModel _prestamo)
        {
            await RxAlertHelper.ShowAlertAsync("En desarrollo", $"Valor abonado {_prestamo.CuotaPrestamo}", RxAlertType.Success);
        }

        /// <summary>
        /// Order matters: the loan goes first, then its payments by the same id, then the client
        /// balance from the saldo values still held in _prestamo. The list reloads only after all
        /// three calls; when the server does not delete the loan, the other two don't run.
        /// </summary>
        [RelayCommand]
        async Task EliminarPrestamo(PrestamoModel _prestamo)
        {
            // A Supervisor is rejected before the confirmation dialog appears, so no service is
            // contacted.
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }
            try
            {
                // Only the id goes into the model sent to both delete calls; the original
                // _prestamo is kept because its SaldoCliente and Saldo feed the balance update
                // afterward.
                var prestamo = new PrestamoModel
                {
                    IdPrestamo = _prestamo.IdPrestamo
                };


                bool answer = await Shell.Current.DisplayAlertAsync(AppResources.Confirmación ?? "", "Si eliminas este crédito también serán eliminados los pagos asociados, ten esto en cuenta por si tiene pagos registrados el día de hoy, en este caso debes esperar hasta realizar el cierre de caja para eliminarlo."
                                    + "\n\nNo quedará registro alguno de los pagos ni de este crédito." + "\n\n¿Realmente deseas eliminar el crédito?", AppResources.Si ?? "", AppResources.No ?? "");



                if (answer)
                {
                    DialogService.ShowLoading(AppResources.Se_están_eliminando_los_datos_del_crédito_y_recalculando_el_saldo_del_cliente__un_momento_por_favor__ ?? "", false);
                    // Eliminar el préstamo
                    var rpt = await _prestamoService.EliminarPrestamo(prestamo);
                    // The loading overlay is hidden before the alert so the message can be read
                    // and dismissed.
                    if (!rpt.Success)
                    {
                        DialogService.HideLoading();
                        await RxAlertHelper.ShowAlertAsync("Eliminación", rpt.Message, RxAlertType.Error);
                        return;
                    }

                    // The balance update below runs whatever this call returns; only its Message
                    // is used, in the second success alert.
                    var rptEliminarPagos = await _pagoService.EliminarPagosPorIdPrestamo(prestamo);

                    //Determinar cuanto era el saldo anterior del préstamo que se acaba de eliminar, con respecto al saldo actual del cliente
                    await ActualizarSaldoEnCliente(_prestamo);

                    DialogService.HideLoading();

                    // The two alerts are awaited in turn, loan result first and payment result
                    // second, and the list reloads only after both are closed.
                    await RxAlertHelper.ShowAlertAsync("Eliminación", rpt.Message, RxAlertType.Success);
                    await RxAlertHelper.ShowAlertAsync("Eliminación", rptEliminarPagos.Message, RxAlertType.Success);

                    await ObtenerPrestamos();
                    return;
                }

                return;

            }
            catch (Exception ex)
            {
                // Hiding the overlay here covers exceptions thrown while it is shown, such as a
                // failing delete call.
                DialogService.HideLoading();
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }


        [RelayCommand]
        async Task VerFechasDePago(PrestamoModel miPrestamo)
        {
            try
            {
                // The server returns the dates as one comma-separated string, and a missing Data
                // throws into the catch below.
                var res = await _fechasPagoService.ObtenerFechasPagoPorIdPrestamo(miPrestamo.IdPrestamo);

                // The split does not trim, so spaces around commas stay. For example
                // "01-02-2024,08-02-2024" gives two entries, each then written on its own line.
                var fechas = res.Data.Fechas.Split(',');

                // We use sb to add a line break after each element
                // so they don't open off the screen
                var sb = new System.Text.StringBuilder();

                foreach (var i in fechas)
                {
                    sb.Append(i);
                    sb.AppendLine();
                }

                await RxAlertHelper.ShowAlertAsync("Fechas de pago", sb.ToString(), RxAlertType.Success);

            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }



        [RelayCommand]
        async Task IrAOpcionesDePrestamo(PrestamoModel _prestamo)
        {
            // Set before the permission check, so a rejected Supervisor still leaves this loan
            // selected.
            PrestamoSeleccionado = _prestamo;

            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            // DateTime.MinValue is the default when no close is stored, which always differs from
            // today and lets navigation proceed. Once a close is recorded for today, editing is
            // blocked until the date changes.
            if (Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date != DateTime.Now.Date)
            {
                var navigationParameter = new Dictionary<string, object>
                {
                    ["miCliente"] = Cliente,
                    ["miPrestamo"] = _prestamo,
                };

                await Shell.Current.GoToAsync("PrestamoView", true, navigationParameter);
                // Raised after the navigation call so the next ComandoInicial reloads the list and
                // shows the edits.
                Preferences.Set("PreRefrescarListaPrestamos", true);
            }
            else
            {
                // Supervisors were turned away above, so this branch chooses only between the Jefe
                // message and the one for every other role.
                if (Preferences.Get("PreRolLogueado", "") == "Jefe")
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "", RxAlertType.Success);
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_cobrador ?? "", RxAlertType.Success);
                }

            }

        }


        [RelayCommand]
        async Task IrANuevoPrestamo()
        {
            // Raised before the role check, so even a rejected attempt causes a reload on the next
            // ComandoInicial.
            Preferences.Set("PreRefrescarListaPrestamos", true);


            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            if (Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date != DateTime.Now.Date)
            {
                // No "miPrestamo" entry is passed, unlike IrAOpcionesDePrestamo, so PrestamoView
                // receives only the client.
                var navigationParameter = new Dictionary<string, object>
                {
                    ["miCliente"] = Cliente,
                };

                await Shell.Current.GoToAsync("PrestamoView", true, navigationParameter);
            }
            else
            {
                if (Preferences.Get("PreRolLogueado", "") == "Jefe")
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "", RxAlertType.Success);
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_cobrador ?? "", RxAlertType.Success);
                }

            }
        }

        [RelayCommand]
        async Task GenerarPagare(PrestamoModel prestamo)
        {
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                // Cancel or dismissal returns neither option string, so nothing is generated. The
                // comparisons below match the exact labels, emoji included, and must change
                // together with them.
                var opcion = await Shell.Current.DisplayActionSheetAsync(
                    "Selecciona el formato",
                    "Cancelar",
                    null,
                    "📘Word", "📕PDF");

                if (opcion == "📘Word") await GenerarPagareWord(prestamo);
                else if (opcion == "📕PDF") await GenerarPagarePdf(prestamo);
            }else
            {
                await GenerarPagarePdf(prestamo);
            }
        }

        [RelayCommand]
        async Task GenerarPagareWord(PrestamoModel prestamo)
        {
            try
            {
                // A null loan or a blank template ends the command before any file is created.
                if (prestamo is null) return;

                // Obtener plantilla
                var plantilla = await ObtenerPlantillaPagareActual();

                // ObtenerPlantillaPagareActual folds every failure into an empty string, so this
                // one message covers a missing template, a failed response and an exception.
                if (string.IsNullOrWhiteSpace(plantilla))
                {
                    await Shell.Current.DisplayAlertAsync(AppResources.Pagaré ?? "", AppResources.NoHayPlantillaConfigurada ?? "", "Ok");
                    return;
                }

                // Generar texto final sustituyendo variables
                var textoPagare = GenerarTextoPagare(prestamo, plantilla);

                // 🔹 Limpiar encabezado innecesario
                if (textoPagare.StartsWith("PAGARÉ", StringComparison.OrdinalIgnoreCase))
                    textoPagare = textoPagare.Substring("PAGARÉ".Length).Trim();

                // Nombre y ruta del archivo
                var fileName = $"Pagare_{prestamo.IdPrestamo}.docx";
                // The file name depends only on the loan id, so each generation for the same loan
                // targets the same cache path.
                var filePath = Path.Combine(FileSystem.CacheDirectory, fileName);

                // The using block closes the package so the file is complete on disk before the
                // launcher opens it.
                using (WordprocessingDocument wordDoc =
                       WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document))
                {
                    // Agregar parte principal
                    MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
                    mainPart.Document = new Document();

                    // OpenXML font sizes count half-points, so "32" and "24" below mean 16 and 12
                    // points.
                    Body body = new Body();

                    // 🔸 Título centrado (negrita y tamaño 16)
                    Paragraph title = new Paragraph(
                        new ParagraphProperties(
                            new Justification { Val = JustificationValues.Center }  // 🔹 Centrar título
                        ),
                        new Run(
                            new RunProperties(
                                new Bold(),                                    // Negrita
                                new RunFonts
                                {
                                    Ascii = "Times New Roman",
                                    HighAnsi = "Times New Roman"
                                },
                                new FontSize { Val = "32" }                      // 16 pt
                            ),
                            new Text("PAGARÉ")
                        )
                    );

                    body.Append(title);
                    // Empty paragraph used as a spacer between the title and the body.
                    body.Append(new Paragraph(new Run(new Text(""))));

                    // Texto del pagaré (sin negrita, tamaño 12, justificado)
                    var lineas = textoPagare.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    foreach (var lineaTexto in lineas)
                    {
                        Paragraph p = new Paragraph();

                        p.Append(
                            new ParagraphProperties(
                                new Justification { Val = JustificationValues.Both }  // 🔹 Justificado real
                            )
                        );

                        Run run = new Run();

                        run.Append(
                            new RunProperties(
                                new RunFonts 
                                { 
                                    Ascii = "Times New Roman" ,
                                    HighAnsi = "Times New Roman"
                                },
                                new FontSize { Val = "24" }                       // 12 pt
                            ),
                            new DocumentFormat.OpenXml.Wordprocessing.Text(lineaTexto ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve }
                        );

                        p.Append(run);
                        body.Append(p);
                    }

                    mainPart.Document.Append(body);
                    mainPart.Document.Save();
                }

                // Abrir archivo con app externa
                await Launcher.Default.OpenAsync(new OpenFileRequest
                {
                    File = new ReadOnlyFile(filePath)
                });
            }
            catch (Exception ex)
            {
                // Errors here are shown with the exception message instead of going through
                // ManejoErrores.
                await Shell.Current.DisplayAlertAsync("Error", "No se pudo generar el pagaré Word: " + ex.Message, "Ok");
            }
        }
        [RelayCommand]
        async Task GenerarPagarePdf(PrestamoModel prestamo)
        {
            try
            {
                // Same early exits and heading removal as GenerarPagareWord, so both formats
                // render the same text.
                if (prestamo is null) return;

                var plantilla = await ObtenerPlantillaPagareActual();
                if (string.IsNullOrWhiteSpace(plantilla))
                {
                    await Shell.Current.DisplayAlertAsync(AppResources.Pagaré ?? "", AppResources.NoHayPlantillaConfigurada ?? "", "Ok");
                    return;
                }

                var textoPagare = GenerarTextoPagare(prestamo, plantilla);
                if (textoPagare.StartsWith("PAGARÉ", StringComparison.OrdinalIgnoreCase))
                    textoPagare = textoPagare.Substring("PAGARÉ".Length).Trim();

                var fileName = $"Pagare_{prestamo.IdPrestamo}.pdf";
                var filePath = Path.Combine(FileSystem.CacheDirectory, fileName);

                using (var document = new Syncfusion.Pdf.PdfDocument())
                {
                    // Margins of 40 points on every side; GetClientSize then returns the area
                    // inside them, and all coordinates below are relative to it.
                    document.PageSettings.Margins.Left = 40;
                    document.PageSettings.Margins.Right = 40;
                    document.PageSettings.Margins.Top = 40;
                    document.PageSettings.Margins.Bottom = 40;

                    var page = document.Pages.Add();
                    var graphics = page.Graphics;
                    var clientSize = page.GetClientSize();

                    // Título "PAGARÉ"
                    var fontTitle = new Syncfusion.Pdf.Graphics.PdfStandardFont(
                        Syncfusion.Pdf.Graphics.PdfFontFamily.TimesRoman,
                        16,
                        Syncfusion.Pdf.Graphics.PdfFontStyle.Bold);

                    var fontBody = new Syncfusion.Pdf.Graphics.PdfStandardFont(
                        Syncfusion.Pdf.Graphics.PdfFontFamily.TimesRoman,
                        12);

                    var format = new Syncfusion.Pdf.Graphics.PdfStringFormat
                    {
                        Alignment = Syncfusion.Pdf.Graphics.PdfTextAlignment.Center
                    };

                    // 🔹 Título centrado
                    graphics.DrawString("PAGARÉ",
                        fontTitle,
                        Syncfusion.Pdf.Graphics.PdfBrushes.Black,
                        new Syncfusion.Drawing.RectangleF(0, 0, clientSize.Width, 30),
                        format);

                    // The body starts at 55, below the title band. lineHeight is used only for
                    // blank lines, and paragraphSpacing is added after each drawn line.
                    float y = 55f;
                    float lineHeight = 14f;
                    float paragraphSpacing = 6f;

                    // 🔹 Procesar cada línea del texto
                    var lineas = textoPagare.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    foreach (var lineaTexto in lineas)
                    {
                        var texto = lineaTexto ?? string.Empty;

                        // Si es línea vacía, solo agregar espacio
                        if (string.IsNullOrWhiteSpace(texto))
                        {
                            y += lineHeight;
                            continue;
                        }

                        var textElement = new Syncfusion.Pdf.Graphics.PdfTextElement(texto, fontBody, Syncfusion.Pdf.Graphics.PdfBrushes.Black)
                        {
                            StringFormat = new Syncfusion.Pdf.Graphics.PdfStringFormat
                            {
                                Alignment = Syncfusion.Pdf.Graphics.PdfTextAlignment.Justify
                            }
                        };

                        // Paginate lets a long line flow onto new pages; Draw returns the page
                        // where it ended and the bounds it used there.
                        var layoutFormat = new Syncfusion.Pdf.Graphics.PdfLayoutFormat
                        {
                            Layout = Syncfusion.Pdf.Graphics.PdfLayoutType.Paginate
                        };

                        // 🔹 Dibujar respetando salto de página
                        var result = textElement.Draw(
                            page,
                            new Syncfusion.Drawing.RectangleF(0, y, clientSize.Width, clientSize.Height - y),
                            layoutFormat);

                        // 🔹 Si cambió de página, actualizar referencias
                        if (result.Page != page)
                        {
                            page = result.Page;
                            graphics = page.Graphics;
                            clientSize = page.GetClientSize();
                        }

                        // 🔹 Actualizar coordenada Y para la siguiente línea
                        y = result.Bounds.Bottom + paragraphSpacing;
                    }

                    // 🔹 Guardar archivo físico
                    using (var file = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        document.Save(file);
                    }
                }

                // 🔹 Abrir PDF con app externa
                await Launcher.Default.OpenAsync(new OpenFileRequest
                {
                    File = new ReadOnlyFile(filePath)
                });
            }
            catch (Exception ex)
            {
                await Shell.Current.DisplayAlertAsync("Error", "No se pudo generar el pagaré PDF: " + ex.Message, "Ok");
            }
        }

        /// <summary>
        /// Fills placeholders in a single Replace chain, replacing every occurrence; placeholders
        /// not listed stay as written. Client data comes from Cliente and company data from
        /// preferences, each defaulting to an empty string.
        /// </summary>
        private string GenerarTextoPagare(PrestamoModel prestamo, string plantilla)
        {
            // Datos del cliente
            string nombre = Cliente.NombreCompletoCliente ?? "";
            string numero_documento = Cliente.NumDocCliente ?? "";
            string direccion = Cliente.DireccionCliente ?? "";
            string telefono = Cliente.NumeroContactoCliente ?? "";
            
            string nombreEmpresa = Preferences.Get("PreNombreEmpresa", "");
            string direccionEmpresa = Preferences.Get("PreDireccionEmpresa", "");
            string telefonolEmpresa = Preferences.Get("PreTelefonoEmpresa", "");

            // Amounts appear twice: formatted with "C0" (current culture currency, no decimals)
            // and, in parentheses, as words from NumeroALetrasHelper.
            var valor_credito_letras = NumeroALetrasHelper.Convertir(prestamo.ValorPrestamo);
            var total_deuda_letras = NumeroALetrasHelper.Convertir(prestamo.TotalPagarPrestamo);

            // Replacements run in order, so a value that contains a later placeholder's text is
            // itself replaced further down the chain.
            return plantilla
                .Replace("{NOMBRE_CLIENTE}", nombre)
                .Replace("{NUMERO_DOCUMENTO_CLIENTE}", numero_documento)
                .Replace("{DIRECCION_CLIENTE}", direccion)
                .Replace("{TELEFONO_CLIENTE}", telefono)
                .Replace("{ID_CREDITO}", $"{prestamo.IdPrestamo}")
                .Replace("{FECHA_CREDITO}", $"{prestamo.FechaPrestamo.ToString("dd-MM-yyyy")}")
                .Replace("{VALOR_CREDITO}", $"{prestamo.ValorPrestamo.ToString("C0")} ({valor_credito_letras})")
                .Replace("{TOTAL_PAGAR}", $"{prestamo.TotalPagarPrestamo.ToString("C0")} ({total_deuda_letras})")
                .Replace("{PORCENTAJE_INTERES}", prestamo.Interes.ToString())
                .Replace("{TIPO_DE_COBRO}", prestamo.TipoCobro??"")
                .Replace("{CANTIDAD_CUOTAS}", prestamo.CantidadCuotasPrestamo.ToString())                
                .Replace("{CUOTA_CREDITO}", $"{prestamo.CuotaPrestamo.ToString("C0")}")                
                .Replace("{PRODUCTO_SERVICIO}", prestamo.ProductoServicio)
                .Replace("{FECHA_VENCIMIENTO}", $"{prestamo.FechaVencimiento.ToString("dd-MM-yyyy")}")
                .Replace("{NOMBRE_EMPRESA}", nombreEmpresa)
                .Replace("{DIRECCION_EMPRESA}", direccionEmpresa)
                .Replace("{TELEFONO_EMPRESA}", telefonolEmpresa)                
                .Replace("{FECHA_ACTUAL}", $"{DateTime.Now.ToString("dd-MM-yyyy")}")
                .Trim();
        }

        /// <summary>
        /// Looks up the template by the client's creator user code. A failed response, a blank
        /// template or any exception all return an empty string, which callers read as no template
        /// configured.
        /// </summary>
        private async Task<string> ObtenerPlantillaPagareActual()
        {
            try
            {
                var res = await _empresaService.ObtenerPlantillaPagare(Cliente.CodigoUsuarioCreador);

                if (res.Success)
                {
                    return string.IsNullOrWhiteSpace(res.Data.PlantillaPagare)
                        ? string.Empty
                        : res.Data.PlantillaPagare;
                }
                else
                {
                    return string.Empty;
                }

            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Uses the client balance carried on the loan (SaldoCliente), not Cliente.Saldo, and sends
        /// only IdCliente and the new Saldo to the service.
        /// </summary>
        private async Task ActualizarSaldoEnCliente(PrestamoModel miPrestamo)
        {
            try
            {

                /*
                 * Ejemplo
                 * 
                 * I) El cliente tiene un saldo actual en 8.228.000
                 * 
                 * II) Tiene 3 préstamos registrado a su Cedula
                 * a) Prestamo 706660 con un saldo de 40000
                 * b) Prestamo 74655 con un saldo de 512000
                 * c) Prestamo 54415 con un saldo de 800000
                 * 
                 * III) Quiero eliminar el prestamo 'c'
                 * 
                 * Por tanto
                 * El nuevo saldo del cliente será = Saldo actual - el saldo del prestamo que voy a eliminar
                 * El nuevo saldo del cliente será = 8.228.000 - 800000
                 * El nuevo saldo del cliente será = 7.428.000
                 */
                decimal nuevoSaldoCliente = miPrestamo.SaldoCliente - miPrestamo.Saldo;

                ClienteModel cliente = new ClienteModel
                {
                    IdCliente = miPrestamo.IdCliente,
                    Saldo = nuevoSaldoCliente
                };

                await _clienteService.ActualizarSaldoEnCliente(cliente);

                // Refrescar el saldo en el cliente que viene en la ventana padre
                Cliente.Saldo = nuevoSaldoCliente;

                WeakReferenceMessenger.Default.Send(new SendClienteMessage(Cliente));
            }
            catch (Exception ex)
            {
                // Errors are shown here and not rethrown, so EliminarPrestamo still shows its
                // success alerts and reloads.
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        private async Task ObtenerPrestamos()
        {
            // A load already in progress makes this return at once; the list is cleared before the
            // request, so it stays empty if loading fails.
            if (IsBusy)
                return;
            if (ListaPrestamos.Any())
                ListaPrestamos.Clear();

            try
            {
                IsBusy = true;


                var respuestaPrestamos = await _prestamoService.ObtenerPrestamosPorIdCliente(Cliente.IdCliente.ToString());

                if (respuestaPrestamos.Success == true)
                {

                    // Data is assumed non-null whenever Success is true.
                    foreach (var item in respuestaPrestamos.Data!)
                    {
                        ListaPrestamos.Add(item);
                    }
                }
                else
                {
                    // An unsuccessful response is treated as no loans for this client, and the
                    // page navigates back one level.
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.No_existen_créditos_registrados_para_este_cliente ?? "", RxAlertType.Success);
                    await Shell.Current.GoToAsync("..");
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);

            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ActualizarSaldoEnCliente()
        {
            try
            {

                var resSaldo = await _clienteService.ObtenerSaldoDelCliente(Cliente.IdCliente.ToString());
                

                // The balance arrives as text and is parsed with the invariant culture, so
                // "7428000.50" becomes 7428000.50; an empty or null string becomes zero.
                Cliente.Saldo = string.IsNullOrEmpty(resSaldo.Data.MiSaldo) ? decimal.Zero : Convert.ToDecimal(resSaldo.Data.MiSaldo, CultureInfo.InvariantCulture);

                await _clienteService.ActualizarSaldoEnCliente(Cliente);

                // Saves the recomputed balance first, then reloads the loans.
                await ObtenerPrestamos();
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Matches by IdPrestamo and copies only Saldo into the listed loan; a loan that is not in
        /// the list is ignored. Nothing here awaits, so the work finishes synchronously.
        /// </summary>
        private async Task OnMessageReceived(PrestamoModel value)
        {
            // Aquí encontramos uno de los créditos de la lista y lo actualizamos
            var prestamoEncontrado = ListaPrestamos.FirstOrDefault(item => item.IdPrestamo == value.IdPrestamo);

            if (prestamoEncontrado is not null)
            {
                prestamoEncontrado.Saldo = value.Saldo;
            }   

            

        }
    }
}
