/*
 * Drives the app's loan and payment screens end to end and checks each outcome twice: on the
 * rendered screen text and in the data read back through the services. Each test starts with
 * Owner, which logs an owner in, resets the closing and day-skipping preferences, creates a route
 * with one client and opens that route's client list. Later steps go through Exec, NuevoCredito
 * and screen commands (app.Do, Run), and popups are read with Answer. The static helpers then
 * re-read the stored loan, its payment dates, its payments and the client. Saldo also asserts that
 * the stored client balance equals the one the service computes, so any drift between the two
 * fails the test at the point of change.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Input;
using DocumentFormat.OpenXml.Packaging;
using JALRONO.Host;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using JALRONO.ViewModels;
using UglyToad.PdfPig;

namespace JALRONO.Tests;

/// <summary>
/// Loans, payment dates and payments: from the client list of a route, through the loan form, the loan and
/// payment lists, the payment screen and its popups, against the Server stand-in; then the rules they rest on.
/// </summary>
[Collection("App")]
public class LoanPaymentJobsTests(AppFixture app) : AppTests(app)
{



    /// <summary>An owner behind the login with one route and one client, on the route's client list; no closing, default day options.</summary>
    (string Codigo, RutaModel Ruta, ClienteModel Cliente) Owner(string usuario)
    {
        // CodigoUsuario is the creator code that the route, the client and the loans below are
        // stamped with. Answer takes what the login leaves on screen before setup goes on.
        string codigo = app.LogInAsJefe(usuario).CodigoUsuario;
        Answer();
        // Preferences are changed on the host's thread. Removing these keys means each test starts
        // with no cash closing and with the default day options, whatever an earlier test in the
        // shared "App" collection stored.
        app.Host.Invoke(() =>
        {
            foreach (var key in new[] { "PreFechaUltimoCierreDeCaja", "PreOmitirSabadosCreditoDiario", "PreOmitirDomingosCreditoDiario", "PreOmitirFestivosCreditoDiario",
                "PreModalidadInteresCreditoNuevo", "PreMostrarEmpresaEnEstadoCuenta" })
                Preferences.Remove(key);
            // Late interest at 10 %: the payment test expects $ 12.000,00 of late interest on a
            // 120.000 balance, and $ 11.600,00 once the balance is 116.000.
            Preferences.Set("PrePorcentajeInteresPorAtraso", "10");
            // With this printer name, printing writes a file whose path the screen output reports
            // after "[Printer]". Archivo then reads that path back.
            Preferences.Set("PreNombreImpresora", HostPrinter.PrinterName);
        });
        var rutas = new RutaService();
        // The route is read back and the last one is taken as the one just created, so that its
        // IdRuta is known.
        Get(rutas.CrearActualizarRuta(new RutaModel { NombreRuta = "Centro", CodigoUsuarioCreador = codigo }));
        var ruta = Get(rutas.ObtenerRutasPorCodigoUsuarioCreador(codigo)).Data.Last();
        // The contact number given here is the one the WhatsApp and SMS assertions later expect in
        // their links.
        Get(new ClienteService().CrearActualizarCliente(new ClienteModel
        {
            NumDocCliente = "1020", NombresCliente = "Ana", ApellidosCliente = "Pérez", DireccionCliente = "Calle 1", NumeroContactoCliente = "573001234567",
            IdRuta = ruta.IdRuta, CodigoUsuarioCreador = codigo, FechaRegistroCliente = DateTime.Now
        }));
        Clientes(ruta);
        // The client is read back from the service so the returned model carries the IdCliente
        // assigned on save.
        return (codigo, ruta, Cliente(ruta));
    }

    /// <summary>
    /// Every route built by Owner has exactly one client, so element 0 is that client. Each call
    /// reads it again, which means the stored balance is always current.
    /// </summary>
    static ClienteModel Cliente(RutaModel ruta) => Get(new ClienteService().ObtenerClientesPorIdRuta(ruta.IdRuta.ToString())).Data[0];

    /// <summary>The route's client list, as the route list opens it.</summary>
    void Clientes(RutaModel ruta)
    {
        // The refresh flag is set before navigating. The navigation task is discarded, and the
        // app.Do("") that follows lets it finish and render.
        app.Host.Invoke(() =>
        {
            Preferences.Set("PreRefrescarListaClientes", true);
            _ = Shell.Current.GoToAsync("ListaClientesView", new Dictionary<string, object> { ["miRuta"] = ruta });
        });
        app.Do("");
        Answer();
    }

    /// <summary>Runs a command of the current page's view model, as its button does, and returns the screen.</summary>
    string Exec<TViewModel>(Func<TViewModel, ICommand> command, object? parameter)
    {
        // The cast throws InvalidCastException if the current page's view model is not TViewModel.
        // A wrong screen therefore fails at this point rather than at a later assertion.
        app.Host.Invoke(() => command((TViewModel)Shell.Current.CurrentPage.BindingContext).Execute(parameter));
        return app.Do("");
    }

    /// <summary>
    /// Takes the client's last loan, which is the one the test created most recently.
    /// </summary>
    static PrestamoModel Prestamo(ClienteModel cliente) => Get(new PrestamoService().ObtenerPrestamosPorIdCliente(cliente.IdCliente.ToString())).Data.Last();
    /// <summary>
    /// Payment dates are stored as one comma-separated string. The string is parsed with the
    /// invariant culture, and the null-forgiving operator makes a missing schedule throw.
    /// </summary>
    static List<DateTime> Fechas(int idPrestamo) =>
        Get(new FechasPagoService().ObtenerFechasPagoPorIdPrestamo(idPrestamo)).Data.Fechas!.Split(',').Select(f => DateTime.Parse(f, CultureInfo.InvariantCulture)).ToList();
    /// <summary>
    /// A null result (no payments) becomes an empty list, so Assert.Empty works after deletions.
    /// </summary>
    static List<PagoModel> Pagos(int idPrestamo) => Get(new PagoService().ObtenerPagosPorIdPrestamo(idPrestamo.ToString())).Data ?? [];
    static List<DateTime> Dias(params string[] dias) => dias.Select(d => DateTime.Parse(d, CultureInfo.InvariantCulture)).ToList();

    /// <summary>The client's stored balance equals what obtenerSaldoDelCliente computes; returns it.</summary>
    static decimal Saldo(RutaModel ruta)
    {
        var cliente = Cliente(ruta);
        // MiSaldo comes back as text and is parsed with the invariant culture before it is
        // compared with the stored Saldo.
        decimal calculado = decimal.Parse(Get(new ClienteService().ObtenerSaldoDelCliente(cliente.IdCliente.ToString())).Data.MiSaldo, CultureInfo.InvariantCulture);
        Assert.Equal(calculado, cliente.Saldo);
        return calculado;
    }

    /// <summary>From the client list, a new loan through the loan form; ends on the loan's payment screen.</summary>
    string NuevoCredito(ClienteModel cliente, string tipo, string valor, string interes, string cuotas, DateTime? fecha = null)
    {
        // The form is opened with the client as parameter. The optional start date is typed before
        // the other fields.
        Exec<ListaClientesViewModel>(vm => vm.IrAPrestamoViewCommand, cliente);
        if (fecha is { } f)
            app.Do($"type DatePicker: {f:yyyy-MM-dd}");
        Run($"pick [Tipo {tipo}", $"type [Valor {valor}", $"type [Cantidad {cuotas}", $"type [Interés {interes}");
        // Returns the save message, the popup text and the screen after navigation, joined, so
        // callers can assert on the payment screen they land on.
        return app.Do("tap Guardar") + Answer() + app.Do("");
    }

    static string PdfText(string path)
    {
        using var doc = PdfDocument.Open(path);
        // Words are joined with spaces within a page and pages with newlines. Assertions therefore
        // match phrases whatever the PDF's layout.
        return string.Join("\n", doc.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    /// <summary>
    /// After the tag, the lazy match takes the first token that starts with "/" and ends in an
    /// extension. For "[Share] … /a/b.pdf" it returns "/a/b.pdf". With no match it returns an empty
    /// string.
    /// </summary>
    static string Archivo(string said, string tag) => Regex.Match(said, Regex.Escape(tag) + @".*?(/\S+\.\w+)").Groups[1].Value;

    // ---- Loans ----

    [Fact]
    public void Owner_creates_a_daily_loan_skipping_sundays_holidays_and_a_chosen_day_and_lands_on_its_payment_screen()
    {
        var (codigo, ruta, cliente) = Owner("lploan1");
        Exec<ListaClientesViewModel>(vm => vm.IrAPrestamoViewCommand, cliente);
        // 2027-12-05 is a Sunday, so the schedule starts on Monday the 6th.
        Run("type DatePicker: 2027-12-05", "pick [Tipo Cobro diario", "type [Cantidad 10", "type [Interés 20");
        // Saving with no loan value is refused before anything is stored.
        Assert.Contains(AppResources.Debes_ingresar_el_valor_del_crédito, app.Do("tap Guardar") + Answer());

        // Switch 27 is the one that removes 08/12 from the schedule. The holiday test below shows
        // that date among the skipped days after the same switch.
        Assert.Contains("27. Switch: on", Run("type [Valor 100000", "tick 27"));
        string popup = app.Do("tap específicos");
        Assert.Contains("martes 07/12/2027", popup);
        // Item 7 of the specific-days popup is ticked, which excludes Tuesday 07/12.
        Run("tick 7", "tap Guardar");
        Assert.Contains("Se omiten los domingos", app.Do("tap omitidos"));
        app.Do("tap Cerrar");

        // Only this second save stores the loan. The earlier taps only changed the form.
        string said = app.Do("tap Guardar") + Answer();
        Assert.Contains(AppResources.Crédito_registrado_correctamente, said);
        string pago = app.Do("");
        Assert.Contains("(PagoView)", pago);
        // "0,00 de 10" is installments paid out of installments due.
        Assert.Contains("0,00 de 10", pago);

        var p = Prestamo(cliente);
        // Worked numbers: 100000 at 20 % gives 120000 in total, and 120000 / 10 gives an
        // installment of 12000. IdCobrador 0 marks a loan that the owner created.
        Assert.Equal((120000m, 12000m, 100000m, codigo, 0), (p.TotalPagarPrestamo, p.CuotaPrestamo, p.ValorCapital, p.CodigoUsuarioCreador, p.IdCobrador));
        // Trace from the 6th: 7 (chosen) and 8 (switch 27) are skipped, and so is Sunday the 12th.
        // Saturday the 11th stays, so ten dates end on the 18th.
        var esperadas = Dias("2027-12-06", "2027-12-09", "2027-12-10", "2027-12-11", "2027-12-13", "2027-12-14", "2027-12-15", "2027-12-16", "2027-12-17", "2027-12-18");
        Assert.Equal(esperadas, Fechas(p.IdPrestamo));
        Assert.Equal(esperadas[^1], p.FechaVencimiento.Date);
        Assert.Equal(120000m, Saldo(ruta));
    }

    [Fact]
    public void Collector_lends_at_his_fixed_interest_only_up_to_his_maximum()
    {
        var (codigo, ruta, cliente) = Owner("lploan2");
        // Logging in as a collector of this owner changes who acts. Clientes then reopens the list
        // under that login.
        var cobrador = app.LogInAsCobrador(codigo, "lpcob2");
        Clientes(ruta);
        Exec<ListaClientesViewModel>(vm => vm.IrAPrestamoViewCommand, cliente);
        string form = app.Do("");
        // The interest field shows the collector's fixed 20 and cannot be edited.
        Assert.Contains("Entry [Interés]: 20 (disabled)", form);
        Run("pick [Tipo Cobro quincenal", "type [Valor 1500000", "type [Cantidad 6");
        Assert.Contains(AppResources.El_valor_del_crédito_supera_el_máximo_permitido_por_tu_jefe_, app.Do("tap Guardar") + Answer());
        // After the refusal, no loan exists for the client (Data is null).
        Assert.Null(Get(new PrestamoService().ObtenerPrestamosPorIdCliente(cliente.IdCliente.ToString())).Data);

        app.Do("type [Valor 300000");
        Assert.Contains("(PagoView)", app.Do("tap Guardar") + Answer() + app.Do(""));
        var p = Prestamo(cliente);
        // Worked numbers: 300000 at 20 % gives 360000, and 360000 / 6 gives 60000. The loan keeps
        // the owner as creator and records the collector's id.
        Assert.Equal((codigo, cobrador.IdCobrador, 20m, 60000m), (p.CodigoUsuarioCreador, p.IdCobrador, p.Interes, p.CuotaPrestamo));
        var fechas = Fechas(p.IdPrestamo);
        // Every 15 days from today: today+15, today+30, and so on up to today+90.
        Assert.Equal(Enumerable.Range(1, 6).Select(i => DateTime.Today.AddDays(15 * i)), fechas);
        Assert.Equal(360000m, Saldo(ruta));
    }

    [Fact]
    public void Owner_lists_a_clients_loans_sees_their_dates_and_edits_one_with_monthly_interest()
    {
        var (_, ruta, cliente) = Owner("lploan3");
        Exec<ListaClientesViewModel>(vm => vm.IrAListaPrestamosViewCommand, cliente);
        // With no loans, the list is not opened and a message is shown instead.
        Assert.Contains(AppResources.No_existen_créditos_registrados_para_este_cliente, Answer());

        Clientes(ruta);
        NuevoCredito(cliente, "Cobro semanal", "100000", "10", "8");
        Clientes(ruta);
        string lista = Exec<ListaClientesViewModel>(vm => vm.IrAListaPrestamosViewCommand, cliente);
        // Weekly loan: 100000 at 10 % gives 110000, and 110000 / 8 gives 13.750,00. The last date
        // is today+56 (8 × 7).
        Assert.Contains("8 cuotas de 13.750,00", lista);
        Assert.Contains("Saldo: 110.000,00", lista);
        app.Do("tap Fechas");
        Assert.Contains($"{DateTime.Today.AddDays(56):yyyy-MM-dd}", Answer());
        // The fast-payment button on this list only answers "En desarrollo".
        app.Do("tap rápido");
        Assert.Contains("En desarrollo", Answer());

        Assert.Contains("Actualizar crédito (PrestamoView)", app.Do("tap Actualizar"));
        // Switching to monthly interest with 12 installments stores a total of 130000. The 12
        // weekly dates end at today+84 (12 × 7).
        Run("pick [Modalidad Interés mensual", "type [Cantidad 12");
        Assert.Contains(AppResources.Se_actualizó_el_crédito__fechas_de_pago_y_saldo_del_cliente, app.Do("tap cambios") + Answer());
        var p = Prestamo(cliente);
        Assert.Equal(("mensual", 130000m, 12), (p.ModalidadInteres, p.TotalPagarPrestamo, Fechas(p.IdPrestamo).Count));
        Assert.Equal(DateTime.Today.AddDays(84), p.FechaVencimiento.Date);
        Assert.Contains("Saldo: 130.000,00", app.Do(""));
        Assert.Equal(130000m, Saldo(ruta));
    }

    [Fact]
    public void A_loan_with_payments_today_cannot_be_deleted_and_without_them_goes_with_its_payments()
    {
        var (_, ruta, cliente) = Owner("lploan4");
        NuevoCredito(cliente, "Cobro semanal", "100000", "10", "8");
        app.Do("tap Registrar");
        Clientes(ruta);
        Exec<ListaClientesViewModel>(vm => vm.IrAListaPrestamosViewCommand, cliente);
        app.Do("tap Actualizar");
        // A payment dated today blocks deleting the loan from its form. The balance stays at
        // 110000 − 13750 = 96250.
        Assert.Contains(AppResources.mensajeVerificaPagosHoyPorIdCredito, app.Do("tap Eliminar") + Answer());
        Assert.Equal(96250m, Saldo(ruta));

        var p = Prestamo(cliente);
        var pago = Pagos(p.IdPrestamo)[0];
        // Moving the payment's date to yesterday through the service lifts that block. The next
        // delete then takes the loan and its one payment.
        Get(new PagoService().ActualizarPagoV2(new PagoModel { IdPago = pago.IdPago, IdPrestamo = p.IdPrestamo, FechaPago = DateTime.Today.AddDays(-1), TipoPago = pago.TipoPago, ValorPago = pago.ValorPago }));
        Assert.Contains("Se eliminó el crédito y 1 pago(s) asociados", app.Do("tap Eliminar") + Answer());
        Assert.Empty(Pagos(p.IdPrestamo));
        Assert.Equal(0m, Saldo(ruta));

        // The list's own delete: the loan, then its payments, then the client's balance.
        Clientes(ruta);
        NuevoCredito(cliente, "Cobro semanal", "50000", "10", "4");
        app.Do("tap Registrar");
        Clientes(ruta);
        Exec<ListaClientesViewModel>(vm => vm.IrAListaPrestamosViewCommand, cliente);
        string said = app.Do("tap Eliminar") + Answer();
        Assert.Contains("Se eliminaron 1 pago(s) del crédito", said);
        Assert.Equal(0m, Saldo(ruta));
    }

    [Fact]
    public void Holidays_saturdays_and_chosen_days_on_an_existing_daily_loan_compute_its_schedule_again()
    {
        var (_, ruta, cliente) = Owner("lploan5");
        NuevoCredito(cliente, "Cobro diario", "100000", "20", "10", new DateTime(2027, 12, 5));
        int id = Prestamo(cliente).IdPrestamo;
        // Default options skip only Sundays: the 12th is missing and Saturday the 11th stays.
        Assert.Equal(Dias("2027-12-06", "2027-12-07", "2027-12-08", "2027-12-09", "2027-12-10", "2027-12-11", "2027-12-13", "2027-12-14", "2027-12-15", "2027-12-16"), Fechas(id));

        Clientes(ruta);
        Exec<ListaClientesViewModel>(vm => vm.IrAListaPrestamosViewCommand, cliente);
        app.Do("tap Actualizar");
        // Switch 23 plus saving removes every Saturday from the schedule.
        Run("tick 23", "tap cambios");
        Answer();
        Assert.DoesNotContain(Fechas(id), d => d.DayOfWeek == DayOfWeek.Saturday);

        app.Do("tap Actualizar");
        // Ticking the holiday switch recomputes and stores the schedule at once, without tapping
        // save.
        app.Do("tick 27");
        // Trace: the 8th (holiday), Saturdays the 11th and 18th, and Sundays are skipped, so the
        // tenth date moves out to the 20th.
        Assert.Equal(Dias("2027-12-06", "2027-12-07", "2027-12-09", "2027-12-10", "2027-12-13", "2027-12-14", "2027-12-15", "2027-12-16", "2027-12-17", "2027-12-20"), Fechas(id));
        Run("tap específicos", "tick 7", "tap Guardar");
        // Also excluding the 7th pushes one more date out, to Tuesday the 21st, and the due date
        // follows the last date.
        var conExcepcion = Dias("2027-12-06", "2027-12-09", "2027-12-10", "2027-12-13", "2027-12-14", "2027-12-15", "2027-12-16", "2027-12-17", "2027-12-20", "2027-12-21");
        Assert.Equal(conExcepcion, Fechas(id));
        Assert.Equal(conExcepcion[^1], Prestamo(cliente).FechaVencimiento.Date);
        string omitidos = app.Do("tap omitidos");
        foreach (var dia in new[] { "Se omiten los sábados", "Se omiten los domingos", "08/12/2027", "07/12/2027" })
            Assert.Contains(dia, omitidos);
        app.Do("tap Cerrar");

        // Ticking item 7 again removes the exclusion, and the schedule returns to the ten dates
        // ending on the 20th.
        Run("tap específicos", "tick 7", "tap Guardar");
        Assert.Equal(Dias("2027-12-06", "2027-12-07", "2027-12-09", "2027-12-10", "2027-12-13", "2027-12-14", "2027-12-15", "2027-12-16", "2027-12-17", "2027-12-20"), Fechas(id));
    }

    [Fact]
    public void Loan_quote_prints_shares_and_opens_as_pdf_once_the_form_is_complete()
    {
        var (_, _, cliente) = Owner("lpquote");
        Exec<ListaClientesViewModel>(vm => vm.IrAPrestamoViewCommand, cliente);
        Run("pick [Tipo Cobro mensual", "pick [Modalidad Interés mensual");
        // The print button is hidden while the form is incomplete. The command is therefore run
        // directly to see its refusal message.
        Assert.DoesNotContain("Imprimir", app.Do(""));
        app.Host.Invoke(() => ((PrestamoViewModel)Shell.Current.CurrentPage.BindingContext).ImprimirCotizacionCommand.Execute(null));
        Assert.Contains(AppResources.Completa_los_datos_del_crédito_antes_de_imprimir_la_cotización_, app.Do("") + Answer());

        Run("type [Valor 1000000", "type [Interés 5", "type [Cantidad 3");
        // The second date is built as AddMonths(1) twice rather than AddMonths(2). Near a month's
        // end the two can differ: Jan 31 → Feb 28 → Mar 28, against Mar 31.
        string tercera = DateTime.Today.AddMonths(1).AddMonths(2).ToString("dd/MM/yyyy");
        string segunda = DateTime.Today.AddMonths(1).AddMonths(1).ToString("dd/MM/yyyy");
        Assert.DoesNotContain(segunda, app.Do(""));
        // Each tap on the plan toggles the payment plan: the first tap shows the dates and the
        // second hides them.
        Assert.Contains(segunda, app.Do("tap plan"));
        Assert.DoesNotContain(segunda, app.Do("tap plan"));
        string said = app.Do("tap Imprimir");
        string ticket = File.ReadAllText(Archivo(said, "[Printer]"));
        // Worked numbers: 1.000.000 at 5 % for 3 months gives 1.150.000. The share in the PDF is
        // 1.150.000 / 3 = 383.333,33.
        foreach (var linea in new[] { "COTIZACION DE CREDITO", "Sr(a) Ana Pérez", "Total a pagar: $ 1.150.000,00", "3. " + tercera })
            Assert.Contains(linea, ticket);

        string pdf = PdfText(Archivo(app.Do("tap Compartir"), "[Share]"));
        Assert.Contains("Pérez", pdf);
        Assert.Contains("$ 383.333,33", pdf);
        Assert.EndsWith(".pdf", Archivo(app.Do("tap PDF"), "[Launcher] open file"));
    }

    [Fact]
    public void Promissory_note_comes_from_the_stored_template_as_pdf_and_word()
    {
        var (codigo, ruta, cliente) = Owner("lppagare");
        NuevoCredito(cliente, "Cobro semanal", "100000", "10", "8");
        Clientes(ruta);
        Exec<ListaClientesViewModel>(vm => vm.IrAListaPrestamosViewCommand, cliente);
        // With no stored template, the promissory note cannot be built.
        Assert.Contains(AppResources.NoHayPlantillaConfigurada, app.Do("tap Pagaré") + Answer());

        // The template's placeholders are filled from the client and the loan. In the Word file,
        // the interest appears as "10,0" and the installment as "$ 13.750".
        Get(new EmpresaService().ActualizarPlantillaPagare(codigo, "PAGARÉ\nYo, {NOMBRE_CLIENTE}, con documento {NUMERO_DOCUMENTO_CLIENTE}, pagaré el crédito {ID_CREDITO} en {CANTIDAD_CUOTAS} cuotas al {PORCENTAJE_INTERES} % de {CUOTA_CREDITO}."));
        int id = Prestamo(cliente).IdPrestamo;
        string pdf = PdfText(Archivo(app.Do("tap PDF"), "[Launcher] open file"));
        foreach (var parte in new[] { "PAGARÉ", "Ana Pérez", "1020", $"crédito {id}", "$ 13.750" })
            Assert.Contains(parte, pdf);
        string word = Archivo(app.Do("tap Word"), "[Launcher] open file");
        Assert.EndsWith($"Pagare_{id}.docx", word);
        using var doc = WordprocessingDocument.Open(word, false);
        Assert.Contains($"Yo, Ana Pérez, con documento 1020, pagaré el crédito {id}", doc.MainDocumentPart!.Document.Body!.InnerText);
        Assert.Contains($"crédito {id} en 8 cuotas al 10,0 % de $ 13.750.", doc.MainDocumentPart!.Document.Body!.InnerText);
    }

    // ---- Payments ----

    [Fact]
    public void Payment_screen_shows_arrears_and_late_interest_and_takes_an_installment_and_a_late_interest_payment()
    {
        var (_, ruta, cliente) = Owner("lppay1");
        // A daily loan that started 40 days ago has passed all 30 of its dates, so the screen
        // shows arrears. The installment is 120000 / 30 = 4000, and the $ 12.000,00 line is 10 %
        // late interest on 120000.
        string pago = NuevoCredito(cliente, "Cobro diario", "100000", "20", "30", DateTime.Today.AddDays(-40));
        Assert.Contains("30,00 = $ 120.000,00", pago);
        Assert.Contains("$ 12.000,00", pago);

        // The default amount is one installment, which leaves 29 installments and 116.000. Late
        // interest drops to 11.600.
        string despues = app.Do("tap Registrar");
        Assert.Contains("29,00 = $ 116.000,00", despues);
        Assert.Contains("$ 11.600,00", despues);
        Assert.Equal(116000m, Saldo(ruta));

        // Switch 29 turns the payment into a late-interest payment and fills in the current late
        // interest.
        Assert.Contains("Entry [Valor del pago]: 11600", app.Do("tick 29"));
        app.Do("tap Registrar");
        var mora = Pagos(Prestamo(cliente).IdPrestamo)[0];
        Assert.Equal(("InteresMora", 11600m, "Pago de interés de mora"), (mora.TipoPago, mora.ValorPago, mora.NotaPago));
        // A late-interest payment is recorded, but it leaves both the loan and client balances at
        // 116000.
        Assert.Equal(116000m, Prestamo(cliente).Saldo);
        Assert.Equal(116000m, Saldo(ruta));
        // The statement image reads the late-interest payment's date back as the phone shows it.
        string imagen = app.Do("tap (imagen)");
        Assert.Matches(@"\[Launcher\] open file \S+estado_cuenta_rx\.png", imagen);
        Assert.Contains("[Launcher] open https://wa.me/", imagen);
    }

    [Fact]
    public void Fast_pay_from_the_client_list_pays_the_active_loan_and_sends_the_statement()
    {
        var (_, ruta, cliente) = Owner("lpfast");
        NuevoCredito(cliente, "Cobro semanal", "100000", "10", "8");
        Clientes(ruta);
        // Fast pay takes the client's active loan and proposes one installment, 13750.00.
        string popup = Exec<ListaClientesViewModel>(vm => vm.FastPayCommand, Cliente(ruta));
        Assert.Contains("Entry [Valor del pago]: 13750.00", popup);
        Run("type [Valor 20000.50", "tap Aceptar");
        // Host.Question holds the pending choice. Answering "1" picks its first option, the text
        // statement.
        Assert.Contains("Enviar estado de cuenta (Texto)", app.Host.Question!.Text);
        string said = app.Do("1");
        Assert.Contains("[Launcher] open https://api.whatsapp.com/send?phone=573001234567", said);
        // The message is URL-encoded in the link. Unescaped, it shows 110000 − 20000.50 =
        // 89999.50.
        Assert.Contains("$ 89.999,50", Uri.UnescapeDataString(said));
        Assert.Equal(89999.50m, Saldo(ruta));
        Assert.Equal(89999.50m, Prestamo(cliente).Saldo);
    }

    [Fact]
    public void Fast_pay_statement_of_a_monthly_interest_loan_takes_the_balance_from_its_stored_total()
    {
        var (_, ruta, cliente) = Owner("lpfastmes");
        Exec<ListaClientesViewModel>(vm => vm.IrAPrestamoViewCommand, cliente);
        Run("pick [Tipo Cobro mensual", "pick [Modalidad Interés mensual", "type [Valor 200000", "type [Cantidad 3", "type [Interés 5", "tap Guardar");
        Answer();
        Clientes(ruta);
        Exec<ListaClientesViewModel>(vm => vm.FastPayCommand, Cliente(ruta));
        Run("type [Valor 100000", "tap Aceptar");
        // Worked numbers: 200000 at 5 % monthly over 3 months gives 230000. Less the 100000
        // payment, that leaves 130.000.
        Assert.Contains("Su nuevo saldo es $ 130.000,00", Uri.UnescapeDataString(app.Do("1")));
        Assert.Equal(130000m, Prestamo(cliente).Saldo);
    }

    [Fact]
    public void Payments_list_edits_deletes_and_shares_keeping_loan_and_client_balances()
    {
        var (_, ruta, cliente) = Owner("lppay2");
        NuevoCredito(cliente, "Cobro semanal", "100000", "10", "8");
        // Two installment payments of 13750 each are registered.
        Run("tap Registrar", "tap Registrar");
        Clientes(ruta);
        Exec<ListaClientesViewModel>(vm => vm.IrAListaPrestamosViewCommand, cliente);
        string lista = app.Do("tap pagos");
        Assert.Contains("Registros en lista 2", lista);

        Assert.Contains("Entry [Valor]: 13750", app.Do("tap Editar"));
        Run("type [Valor] 10000", "tick Transferencia");
        string said = app.Do("tap cambios");
        Assert.Contains("(ListaPagosView)", said);
        // Editing the first payment to 10000 gives 110000 − 10000 − 13750 = 86.250. The loan and
        // client balances are checked together.
        Assert.Contains("Saldo actual: 86.250,00", said);
        var p = Prestamo(cliente);
        Assert.Equal(("Transferencia", 10000m), (Pagos(p.IdPrestamo)[0].MetodoPago, Pagos(p.IdPrestamo)[0].ValorPago));
        Assert.Equal((86250m, 86250m), (p.Saldo, Saldo(ruta)));

        string report = PdfText(Archivo(app.Do("tap Compartir"), "[Share]"));
        Assert.Contains("10.000,00", report);
        Assert.Contains("13.750,00", report);

        // Eliminar targets the edited payment. After confirming with "1", the balance is 110000 −
        // 13750 = 96250.
        app.Do("tap Eliminar");
        Assert.Contains("Registros en lista 1", app.Do("1"));
        Assert.Equal((96250m, 96250m), (Prestamo(cliente).Saldo, Saldo(ruta)));
        Assert.Single(Pagos(p.IdPrestamo));
    }

    [Fact]
    public void Statement_goes_by_whatsapp_as_text_and_image_by_sms_and_as_a_printed_ticket()
    {
        var (_, _, cliente) = Owner("lpstmt");
        NuevoCredito(cliente, "Cobro semanal", "100000", "10", "8");
        app.Do("tap Registrar");
        string texto = app.Do("tap (texto)");
        Assert.Contains("[Launcher] open https://api.whatsapp.com/send?phone=573001234567&text=", texto);
        Assert.Contains("Cuotas pagadas 1,00 de 8", Uri.UnescapeDataString(texto));
        string imagen = app.Do("tap (imagen)");
        var png = File.ReadAllBytes(Regex.Match(imagen, @"\[Launcher\] open file (\S+\.png)").Groups[1].Value);
        // The first four bytes are the PNG file signature, which shows the statement image was
        // actually written.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.Contains("[Launcher] open https://wa.me/573001234567?text=", imagen);
        Assert.Contains("[Sms] to 573001234567: Sr(a) usuario(a), el estado de cuenta de su crédito No.", app.Do("tap SMS"));
        string ticket = File.ReadAllText(Archivo(app.Do("tap ticket"), "[Printer]"));
        Assert.Contains("ESTADO DE CUENTA", ticket);
        Assert.Contains("Su nuevo saldo es $ 96.250,00.", ticket);

        // Clearing the printer name makes the ticket ask for a printer. The next Owner sets the
        // name again.
        app.Host.Invoke(() => Preferences.Set("PreNombreImpresora", ""));
        Assert.Contains("seleccionar una impresora", app.Do("tap ticket") + Answer());
    }

    // ---- Rules ----

    [Fact]
    public void A_payment_above_the_balance_is_refused_and_one_that_settles_the_loan_ends_it_and_clears_the_client_balance()
    {
        var (_, ruta, cliente) = Owner("lprule1");
        // Two monthly installments: 100000 at 10 % gives 110000 to pay.
        NuevoCredito(cliente, "Cobro mensual", "100000", "10", "2");
        Run("type [Valor 110001");
        // One unit above the balance is refused, and no payment is stored.
        Assert.Contains("El valor del pago no puede ser mayor al saldo total del crédito", app.Do("tap Registrar") + Answer());
        Assert.Empty(Pagos(Prestamo(cliente).IdPrestamo));

        string said = Run("type [Valor 110000", "tap Registrar");
        Assert.Contains("Saldo pendiente", said);
        var p = Prestamo(cliente);
        // A payment of exactly the balance settles the loan. The balance becomes 0, EstadoPrestamo
        // becomes 1, and the settlement date is today.
        Assert.Equal((0m, 1, DateTime.Today), (p.Saldo, p.EstadoPrestamo, p.FechaLiquidacion?.Date));
        Assert.Equal(0m, Saldo(ruta));
        Clientes(ruta);
        Assert.Contains(AppResources.El_cliente_no_tiene_crédito_activo, Exec<ListaClientesViewModel>(vm => vm.FastPayCommand, Cliente(ruta)) + Answer());
    }

    [Fact]
    public void The_days_cash_closing_blocks_new_loans_payments_and_changes_to_payments()
    {
        var (_, ruta, cliente) = Owner("lprule2");
        NuevoCredito(cliente, "Cobro semanal", "100000", "10", "8");
        app.Do("tap Registrar");
        // A closing time of now marks today's cash as closed. The finally block removes it so
        // later tests in the shared fixture are not blocked.
        app.Host.Invoke(() => Preferences.Set("PreFechaUltimoCierreDeCaja", DateTime.Now));
        try
        {
            Assert.Contains("Ya se realizó el cierre de caja del día de hoy", app.Do("tap Registrar") + Answer());
            // The refused payment left only the first payment stored.
            Assert.Single(Pagos(Prestamo(cliente).IdPrestamo));

            Clientes(ruta);
            Exec<ListaClientesViewModel>(vm => vm.IrAPrestamoViewCommand, cliente);
            Assert.Contains(AppResources.Ya_se_realizó_cierre_admin, Answer());
            Exec<ListaClientesViewModel>(vm => vm.IrAListaPrestamosViewCommand, cliente);
            Assert.Contains(AppResources.Ya_se_realizó_cierre_admin, app.Do("tap Nuevo") + Answer());
            app.Do("tap pagos");
            Assert.Contains(AppResources.Ya_se_realizó_cierre_admin, app.Do("tap Editar") + Answer());
            Assert.Contains(AppResources.Ya_se_realizó_cierre_admin, app.Do("tap Eliminar") + Answer());
            Assert.Single(Pagos(Prestamo(cliente).IdPrestamo));
            Assert.Equal(96250m, Saldo(ruta));
        }
        finally
        {
            app.Host.Invoke(() => Preferences.Remove("PreFechaUltimoCierreDeCaja"));
        }
    }

    [Fact]
    public void A_collector_deletes_only_todays_payments_and_only_with_the_permission_and_a_supervisor_neither_lends_nor_collects()
    {
        var (codigo, ruta, cliente) = Owner("lprule3");
        NuevoCredito(cliente, "Cobro semanal", "100000", "10", "8");
        // One payment is dated today and another yesterday, through the payment screen's date
        // picker.
        Run("tap Registrar", "type DatePicker: " + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), "tap Registrar");
        int id = Prestamo(cliente).IdPrestamo;
        Assert.Equal(DateTime.Today.AddDays(-1), Pagos(id)[0].FechaPago.Date);

        void Lista()
        {
            Clientes(ruta);
            Exec<ListaClientesViewModel>(vm => vm.IrAListaPrestamosViewCommand, cliente);
            app.Do("tap pagos");
        }
        app.LogInAsCobrador(codigo, "lpcob3n", eliminaPagos: "N");
        Lista();
        // A collector without the delete permission is refused before any date check is made.
        Assert.Contains(AppResources.Para_poder_eliminar_pagos__debes_solicitar_al_administrador_que_te_habilite_el_permiso, app.Do("tap Eliminar") + Answer());

        app.LogInAsCobrador(codigo, "lpcob3y", eliminaPagos: "Y");
        Lista();
        // The first listed payment is yesterday's, so even with the permission it cannot be
        // deleted. Element 1 of ListaPagos is today's payment.
        Assert.Contains(AppResources.Solo_puedes_eliminar_pagos_del_día_de_hoy, app.Do("tap Eliminar") + Answer());
        var hoy = app.Host.Invoke(() => ((ListaPagosViewModel)Shell.Current.CurrentPage.BindingContext).ListaPagos[1]);
        Exec<ListaPagosViewModel>(vm => vm.EliminarPagoV2Command, hoy);
        Assert.Contains("Registros en lista 1", app.Do("1"));
        Assert.Single(Pagos(id));
        Assert.Equal(96250m, Saldo(ruta));

        // The role is set directly in preferences, with no login. Deleting payments, opening a new
        // loan and fast pay are all refused, and the one remaining payment stays.
        app.Host.Invoke(() => Preferences.Set("PreRolLogueado", "Supervisor"));
        Assert.Contains(AppResources.No_tienes_permiso_para_usar_esta_funcionalidad, Exec<ListaPagosViewModel>(vm => vm.EliminarPagoV2Command, Pagos(id)[0]) + Answer());
        Clientes(ruta);
        Assert.Contains(AppResources.No_tienes_permiso_para_usar_esta_funcionalidad, Exec<ListaClientesViewModel>(vm => vm.IrAPrestamoViewCommand, cliente) + Answer());
        Assert.Contains(AppResources.No_tienes_permiso_para_usar_esta_funcionalidad, Exec<ListaClientesViewModel>(vm => vm.FastPayCommand, Cliente(ruta)) + Answer());
        Assert.Single(Pagos(id));
    }
}
