/*
 * Builds one owner's data set through the services and then drives the app's screens as a user
 * would, checking the dashboard, the reports hub and each report against figures derived from that
 * data. Every test starts with Owner, which logs in as a manager, clears two stored preferences
 * and creates routes, clients, loans, payments, expenses and an initial cash base dated relative
 * to Hoy. The helpers work on the screen text that app.Do returns. Number finds numbered lines in
 * that text, Tap and Pick act on them, Answer dismisses dialogs, and Report and Export open a
 * report or read back its spreadsheet. Assertions then read the page's view model or the services
 * directly.
 */
using System.Text.RegularExpressions;
using System.Windows.Input;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using JALRONO.ViewModels;
using JALRONO.Views;

namespace JALRONO.Tests;

/// <summary>
/// Dashboard and reports: the owner's start page, the reports hub and every report with its period chips,
/// filters, row actions and Excel export, through the Host against the Server stand-in; then the report rules.
/// </summary>
[Collection("App")]
public class ReportJobsTests(AppFixture app) : AppTests(app)
{
    /// <summary>
    /// Every date in the data set and every expected value is taken relative to this single value,
    /// which all tests share.
    /// </summary>
    static readonly DateTime Hoy = DateTime.Today;

    /// <summary>An owner's book: routes Centro (owner) and Norte (collector Pedro), three clients, a loan each, today's payments and expenses.</summary>
    sealed record Book(string Codigo, int Centro, int Norte, int Cobrador, int Ana, int Luis, int Eva);

    /// <summary>
    /// Ana (Centro): 100,000 + 20 % in 20 daily 6,000s, the last 11 days ago, 30,000 paid today cash. Luis (Norte): 200,000 + 10 % in 11 of
    /// 20,000 from 5 days ago, 40,000 paid today by transfer. Eva (Centro): 50,000 + 20 % in 6 of 10,000 from tomorrow. Expenses today
    /// 15,000 Centro, 5,000 Norte. Owner's initial cash 500,000 40 days ago.
    /// </summary>
    Book Owner(string usuario)
    {
        // Each test passes its own user name, so the codes, the collector login and the "Pedro
        // ..." name are distinct within the shared app collection.
        string codigo = app.LogInAsJefe(usuario).CodigoUsuario;
        // Logging in can leave dialogs open, and they must be dismissed before the next screen
        // command.
        Answer();
        // These preferences outlive a test: the hide-values toggle and the last cash-closing date
        // would otherwise carry over into the next test's dashboard.
        app.Host.Invoke(() => { Preferences.Remove("PreFechaUltimoCierreDeCaja"); Preferences.Remove("PreOcultarTotalClientes"); });
        var cobradores = new CobradorService();
        Get(cobradores.CrearActualizarCobrador(new CobradorModel
        {
            NombreCobrador = "Pedro " + usuario, UsuarioApp = "c" + usuario, PasswordApp = Behind.Hash(), TieneAcceso = "Y", CodigoJefe = codigo,
            EditaCliente = "Y", EliminaPagosDiaActual = "Y", RegistraGastos = "Y", ValorMaximoPrestamo = "1000000", PorcentajeInteres = "20", FechaCreacion = DateTime.Now, FechaCorte = Hoy
        }));
        // The new collector's id is read back by its login, "c" plus the user name, because that
        // id is needed for the Norte route, Luis's loan, his payment and the Norte expense.
        int cob = Get(cobradores.ObtenerCobradorPorUsuario("c" + usuario)).Data.IdCobrador;
        var rutas = new RutaService();
        Get(rutas.CrearActualizarRuta(new RutaModel { NombreRuta = "Centro", CodigoUsuarioCreador = codigo }));
        Get(rutas.CrearActualizarRuta(new RutaModel { NombreRuta = "Norte", CodigoUsuarioCreador = codigo, IdCobrador = cob }));
        var lista = Get(rutas.ObtenerRutasPorCodigoUsuarioCreador(codigo)).Data;
        // Route ids are found by name; Single fails if a route with the same name appears twice.
        int centro = lista.Single(r => r.NombreRuta == "Centro").IdRuta, norte = lista.Single(r => r.NombreRuta == "Norte").IdRuta;
        // Trace for Ana: loan 31 days ago, first installment 30 days ago, 20 installments, so the
        // dates run from 30 to 11 days ago. Her client record is dated 40 days ago and has no
        // collector.
        int ana = Prestamo(codigo, 0, Cliente(codigo, 0, centro, "Ana", "Pérez", "101", -40), 100000, 20, 20, -31, -30);
        // Trace for Luis: 200,000 at 10 % gives 220,000 in 11 installments of 20,000, due from 5
        // days ago to 5 days ahead.
        int luis = Prestamo(codigo, cob, Cliente(codigo, cob, norte, "Luis", "Gómez", "102", -10), 200000, 10, 11, -6, -5);
        // Eva is registered today, which is why the dashboard counts one new client, and her
        // installments start tomorrow, so none of hers is due or late.
        int eva = Prestamo(codigo, 0, Cliente(codigo, 0, centro, "Eva", "Ríos", "103", 0), 50000, 20, 6, 0, 1);
        var pagos = new PagoService();
        // Ana pays 30,000, which covers 5 of her 6,000 installments and leaves a balance of 90,000
        // with 15 installments overdue.
        Get(pagos.CrearActualizarPago(new PagoModel { IdPrestamo = ana, FechaPago = Hoy, TipoPago = "Pago a cuota", ValorPago = 30000, MetodoPago = "Efectivo", CodigoUsuarioCreador = codigo, FechaCreacion = DateTime.Now }));
        // Luis pays 40,000, which covers his first two installments; the three due since then make
        // 60,000 overdue and the balance 180,000.
        Get(pagos.CrearActualizarPago(new PagoModel { IdPrestamo = luis, FechaPago = Hoy, TipoPago = "Pago a cuota", ValorPago = 40000, MetodoPago = "Transferencia", CodigoUsuarioCreador = codigo, IdCobrador = cob, FechaCreacion = DateTime.Now }));
        var gastos = new GastoService();
        Get(gastos.CrearActualizarGasto(new GastoModel { FechaGasto = Hoy, ValorGasto = 15000, DetalleGasto = "Gasolina", CodigoUsuarioCreador = codigo, IdRuta = centro }));
        Get(gastos.CrearActualizarGasto(new GastoModel { FechaGasto = Hoy, ValorGasto = 5000, DetalleGasto = "Almuerzo", CodigoUsuarioCreador = codigo, IdCobrador = cob, IdRuta = norte }));
        // The base is dated 40 days back, before every loan, so it is inside the owner's cash from
        // the start.
        Get(new BaseService().CrearBase(new BaseModel { ValorBase = 500000, FechaBase = Hoy.AddDays(-40), TipoBase = "INICIAL", CodigoUsuarioCreador = codigo }));
        return new Book(codigo, centro, norte, cob, ana, luis, eva);
    }

    /// <summary>
    /// The contact number is "57300" followed by the document, so Ana's is 57300101 and Luis's
    /// 57300102, which are the numbers the WhatsApp and dialer assertions look for.
    /// </summary>
    static int Cliente(string codigo, int cob, int ruta, string nombre, string apellido, string doc, int diasRegistro) =>
        Get(new ClienteService().CrearActualizarCliente(new ClienteModel
        {
            NombresCliente = nombre, ApellidosCliente = apellido, NumDocCliente = doc, NumeroContactoCliente = "57300" + doc, DireccionCliente = "Calle " + doc,
            IdRuta = ruta, CodigoUsuarioCreador = codigo, IdCobrador = cob, FechaRegistroCliente = Hoy.AddDays(diasRegistro)
        })).Data.IdCliente;

    /// <summary>
    /// Creates a daily loan with its schedule and returns the loan id. The schedule is stored
    /// separately, so both calls are needed before any report can see installments.
    /// </summary>
    static int Prestamo(string codigo, int cob, int cliente, decimal valor, decimal interes, int cuotas, int diasPrestamo, int diasPrimerCobro)
    {
        // Example: 100,000 at 20 gives 100,000 × 1.2 = 120,000. The installment is that total
        // divided by the count, and the balance starts at the full total.
        decimal total = valor * (1 + interes / 100);
        // The day offsets run from diasPrimerCobro up to diasPrimerCobro + cuotas − 1, one
        // installment per day; the last date becomes FechaVencimiento.
        var fechas = Enumerable.Range(diasPrimerCobro, cuotas).Select(d => Hoy.AddDays(d)).ToList();
        int id = Get(new PrestamoService().CrearActualizarPrestamo(new PrestamoModel
        {
            IdCliente = cliente, ModalidadPrestamo = "Cobro diario", TipoCobro = "Diario", FechaPrestamo = Hoy.AddDays(diasPrestamo), ValorPrestamo = valor, Interes = interes,
            CantidadCuotasPrestamo = cuotas, CuotaPrestamo = total / cuotas, TotalPagarPrestamo = total, Saldo = total, CodigoUsuarioCreador = codigo, IdCobrador = cob,
            FechaVencimiento = fechas[^1]
        })).Data.IdPrestamo;
        // The schedule is sent as one comma-joined string of yyyy-MM-dd dates.
        Get(new FechasPagoService().CrearFechasPago(new FechasPagoModel { IdPrestamo = id, Fechas = string.Join(",", fechas.Select(d => d.ToString("yyyy-MM-dd"))) }));
        return id;
    }

    /// <summary>Answers every open dialog with its first choice; returns what they said.</summary>
    string Answer(string choice = "1")
    {
        // The collected text holds each dialog's question followed by the screen returned after
        // answering it, so callers can assert on both.
        string said = "";
        // The loop keeps going while the Host reports a pending question. It ends only when an
        // answer closes the last dialog; a dialog that keeps reappearing would keep it running.
        while (app.Host.Question is { } question)
        {
            said += question.Text + "\n";
            said += app.Do(choice);
        }
        return said;
    }

    /// <summary>The Shell's current page; beneath a loading popup's modal page (the popup stand-in), the page it covers.</summary>
    Page Current() => app.Host.Invoke(() => Shell.Current.CurrentPage is { BindingContext: null } popup && popup.GetType().Name == "PopupPage"
        ? Shell.Current.Navigation.NavigationStack.Last(p => p is not null) : Shell.Current.CurrentPage);
    /// <summary>
    /// Reads the binding context on the Host's thread and casts it; a different page type throws
    /// InvalidCastException here.
    /// </summary>
    T Vm<T>() => (T)app.Host.Invoke(() => Current().BindingContext);

    /// <summary>Taps the <paramref name="nth"/> element (-1: the last) whose line on the current screen holds <paramref name="text"/>.</summary>
    string Tap(string text, int nth = 0) => app.Do("tap " + Number(text, nth));
    /// <summary>
    /// Pick matches lines that start with the picker text rather than lines that contain it, so
    /// "Picker" does not also hit a line that merely mentions a picker.
    /// </summary>
    string Pick(string picker, string option) => app.Do($"pick {Number(picker, 0, true)} {option}");

    /// <summary>
    /// Returns the element number of a "N. text" line in the current screen dump, read by sending
    /// an empty command.
    /// </summary>
    int Number(string text, int nth = 0, bool starts = false)
    {
        // The regex takes the leading number and the rest of the line. Lines without that numbered
        // form are ignored.
        var numbers = app.Do("").Split('\n').Select(l => Regex.Match(l, @"^\s*(\d+)\. (.*)$"))
            .Where(m => m.Success && (starts ? m.Groups[2].Value.TrimStart().StartsWith(text) : m.Groups[2].Value.Contains(text)))
            .Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // The assertion names the missing text. An nth past the end of the matches still throws
        // when the list is indexed.
        Assert.True(numbers.Count > 0, $"no '{text}' on the screen");
        // Negative nth picks the last match, as Export("ImageButton: ", -1) does for the bottom
        // export button.
        return nth < 0 ? numbers[^1] : numbers[nth];
    }

    /// <summary>Opens a report from the hub of the Reportes menu, as a tap on its entry does.</summary>
    T Report<T>(Func<ReportesViewModel, ICommand> entry)
    {
        // The hub's view model is read after the menu opens it, and the command is then run on the
        // Host's thread, the same call a tap on the entry makes.
        app.Do("menu Reportes");
        var hub = (ReportesViewModel)Current().BindingContext;
        app.Host.Invoke(() => entry(hub).Execute(null));
        // The empty command returns the screen after navigation, so the view model read next
        // belongs to the report page.
        app.Do("");
        return Vm<T>();
    }

    /// <summary>Exports with the screen's export button: the alert gives the path in the Host's Cache folder; the sheet's rows as text.</summary>
    List<string[]> Export(string button, int nth = 0)
    {
        string said = Tap(button, nth);
        // The file name is taken from the confirmation text after "Cache/" and joined to the
        // Host's cache folder.
        var path = Path.Combine(app.Host.CacheDirectory, Regex.Match(said, @"Cache/(\S+\.xlsx)").Groups[1].Value);
        // The export button opens a confirmation dialog, which is checked here before Answer
        // dismisses it.
        Assert.Contains("¡Confirmación!", said);
        Answer();
        using var book = new ClosedXML.Excel.XLWorkbook(path);
        // Only the first worksheet's used range is read, and each cell is turned into its
        // formatted string, so amounts are compared as text such as "90000".
        return book.Worksheet(1).RangeUsed()!.Rows().Select(r => r.Cells().Select(c => c.GetFormattedString()).ToArray()).ToList();
    }

    // ── Dashboard ────────────────────────────────────────────────────────────

    [Fact]
    public void Dashboard_shows_the_figures_of_all_routes_or_one_and_hides_them()
    {
        var book = Owner("rpdash");
        app.Do("menu Mis rutas");
        app.Do("menu DASHBOARD");
        var vm = Vm<DashboardViewModel>();
        // The picker lists the routes after an all-routes entry, in creation order.
        Assert.Contains("options: Todas las rutas | Centro | Norte", app.Do(""));
        Pick("Picker", "Todas las rutas");
        // Collected 70,000 is both payments. Only Luis's installment of 20,000 falls due today,
        // because Ana's ended 11 days ago and Eva's start tomorrow.
        Assert.Equal((3, 3, 70000d, 20000d, 1d), (vm.TotalClientes, vm.ClientesConSaldo, vm.ValorCobrado, vm.ValorTotalACobrar, vm.Progress));
        // 288,636.36 matches each balance divided by one plus its loan's rate: 75,000 + 163,636.36
        // + 50,000. The interest is the remaining 41,363.64.
        Assert.Equal((330000m, 288636.36m, 41363.64m), (vm.SaldoTotal, vm.CapitalEnCirculacion, vm.InteresEnCirculacion));
        // Cash: 500,000 − loans 150,000 + payments 30,000 − expenses 15,000 of the owner's box; the collector has no base yet.
        Assert.Equal((365000m, 150000m, 695000m), (vm.DineroEnCaja, vm.CapitalAtrasado, vm.BalanceGeneral));
        // Interest collected matches the interest share of each payment: 30,000 × 20/120 = 5,000
        // and 40,000 × 10/110 = 3,636.36. The profit is 8,636.36 − 20,000.
        Assert.Equal((8636.36m, 20000m, -11363.64m), (vm.InteresesCobrados, vm.Gastos, vm.UtilidadNeta));
        Assert.Equal("Nuevos hoy 1", vm.ClientesNuevosHoy[0].Nombre);

        string screen = Pick("Picker", "Centro");
        Assert.Contains("Label: 365.000,00", screen);
        // Centro holds Ana and Eva, 90,000 + 60,000 = 150,000. Nothing is due there today, and
        // only the 15,000 Centro expense counts.
        Assert.Equal((2, 30000d, 0d, 150000m, 90000m, 5000m, 15000m), (vm.TotalClientes, vm.ValorCobrado, vm.ValorTotalACobrar, vm.SaldoTotal, vm.CapitalAtrasado, vm.InteresesCobrados, vm.Gastos));

        // Hiding the values both blanks the figures and stores the choice in
        // PreOcultarTotalClientes, which Owner clears for later tests.
        screen = Tap("Ocultar valores");
        Assert.Contains("Button: Mostrar valores", screen);
        Assert.DoesNotContain("365.000,00", screen);
        Assert.True(app.Host.Invoke(() => Preferences.Get("PreOcultarTotalClientes", false)));
        Assert.Contains("365.000,00", Tap("Mostrar valores"));

        // The element right after the Cartera label opens a dialog explaining how the balance is
        // made up.
        Assert.Contains("Balance general = saldo total por cobrar + dinero en caja", app.Do($"tap {Number("Label: Cartera") + 1}"));
        Answer();
        // Back on the dashboard the routes are read again, not added twice.
        app.Do("menu Mis rutas");
        // The closing parenthesis checks that Norte ends the option list, so reopening the
        // dashboard did not append the routes a second time.
        Assert.Contains("options: Todas las rutas | Centro | Norte)", app.Do("menu DASHBOARD"));
        // One route's collected total keeps its cents.
        Get(new PagoService().CrearActualizarPago(new PagoModel { IdPrestamo = book.Ana, FechaPago = Hoy, TipoPago = "Pago a cuota", ValorPago = 0.50m, MetodoPago = "Efectivo", CodigoUsuarioCreador = book.Codigo, FechaCreacion = DateTime.Now }));
        // A 0.50 payment on Ana's loan must appear as 30.000,50 for Centro.
        Assert.Contains("Label: 30.000,50", Pick("Picker", "Centro"));
    }

    [Fact]
    public void Dashboard_browses_the_monthly_profitability_back_and_forth_but_not_past_this_month()
    {
        Owner("rpmes");
        app.Do("menu Mis rutas");
        app.Do("menu DASHBOARD");
        var vm = Vm<DashboardViewModel>();
        Pick("Picker", "Norte");
        Assert.Equal((3636.36m, 5000m), (vm.InteresesCobrados, vm.Gastos));
        // The first day of the previous month: AddDays(1 − Day) gives the first of this month, and
        // one month is then subtracted.
        var previo = Hoy.AddDays(1 - Hoy.Day).AddMonths(-1);
        Tap("Button: ‹");
        // Nothing was created last month, so both figures are zero, and moving forward is allowed
        // again.
        Assert.Equal((previo, 0m, 0m, true), (vm.MesReferencia, vm.InteresesCobrados, vm.Gastos, vm.PuedeAvanzarMes));
        // The trend holds six months and ends at the month being viewed.
        Assert.Equal(6, vm.TendenciaRentabilidad.Count);
        Assert.Equal(previo.ToString("yyyy-MM"), vm.TendenciaRentabilidad[^1].Mes);
        Tap("Button: ›");
        Assert.Equal((3636.36m, false), (vm.InteresesCobrados, vm.PuedeAvanzarMes));
        Assert.Equal(Hoy.ToString("yyyy-MM"), vm.TendenciaRentabilidad[^1].Mes);
        // −1,363.64 is Norte's interest of 3,636.36 minus its 5,000 expense.
        Assert.Equal(-1363.64, vm.TendenciaRentabilidad[^1].UtilidadNeta, 2);
        // The next-month command is run directly, past the button, to check that it does not move
        // beyond the current month.
        app.Host.Invoke(() => vm.MesSiguienteCommand.Execute(null));
        app.Do("");
        Assert.Equal(Hoy.AddDays(1 - Hoy.Day), vm.MesReferencia);
    }

    // ── Hub ──────────────────────────────────────────────────────────────────

    [Fact]
    public void Hub_opens_every_report_and_holds_the_managers_entries_back_from_a_collector()
    {
        var book = Owner("rphub");
        // Each hub command is paired with the page type it must open.
        var reports = new (Func<ReportesViewModel, ICommand> Entry, Type Page)[]
        {
            (h => h.IrAReporteListaCreditosViewCommand, typeof(RptListaCreditosView)), (h => h.IrAReporteListaPagosViewCommand, typeof(RptListaPagosView)),
            (h => h.IrAReporteListaGastosViewCommand, typeof(RptListaGastosView)), (h => h.IrAReporteListaClientesViewCommand, typeof(RptListaClientesView)),
            (h => h.IrAReporteResumenFinancieroViewCommand, typeof(RptResumenFinancieroView)), (h => h.IrAReporteCarteraVencidaViewCommand, typeof(RptCarteraVencidaView)),
            (h => h.IrAReporteBalanceCarteraViewCommand, typeof(RptBalanceCarteraView)), (h => h.IrAReporteCuotasAtrasadasViewCommand, typeof(RptCuotasAtrasadasView)),
        };
        foreach (var (entry, page) in reports)
        {
            // The report is opened untyped because only the page type is checked. Answer then
            // closes any dialog the report shows on load.
            Report<object>(entry);
            Answer();
            Assert.IsType(page, Current());
            app.Do("back");
        }
        string hub = app.Do("menu Reportes");
        Assert.Contains("Resumen financiero", hub);
        // An entry still to come only shows a message and opens no page.
        Tap("Label: Próximamente");
        Assert.Contains(AppResources.Reportes_Proximamente_Mensaje, Answer());

        // After the switch to a collector, the manager's reports are hidden from the hub.
        app.LogInAsCobrador(book.Codigo, "rphubc");
        Answer();
        hub = app.Do("menu Reportes");
        Assert.Contains("Lista detallada de pagos", hub);
        Assert.DoesNotContain("Resumen financiero", hub);
        Assert.DoesNotContain("Clientes con créditos vencidos", hub);
        var vm = (ReportesViewModel)Current().BindingContext;
        // The hidden command is run directly; it must refuse with a message and leave the hub
        // open.
        app.Host.Invoke(() => vm.VerListaClientesConCreditosVencidosCommand.Execute(null));
        Assert.Contains("No tienes permiso", Answer());
        Assert.IsType<ReportesView>(Current());
    }

    [Fact]
    public void Hub_client_lists_take_all_routes_and_list_clients_of_every_route()
    {
        Owner("rplistas");
        Report<object>(h => h.VerListaClientesCuotasAtrasadasCommand);
        var cuotas = Vm<ListaClientesConCuotasAtrasadasViewModel>();
        // Both client lists open on an all-routes entry with id −1.
        Assert.Equal((-1, "Todas las rutas"), (cuotas.Ruta.IdRuta, cuotas.Ruta.NombreRuta));
        Assert.Equal(new[] { "Ana", "Luis" }, cuotas.ListaClientes.Select(c => c.NombresCliente));
        // Overdue installments per client: Ana 15 of 6,000, Luis 3 of 20,000.
        Assert.Equal((15m, 3m), (cuotas.ListaClientes[0].PagosAtrasados, cuotas.ListaClientes[1].PagosAtrasados));
        // The second WhatsApp button belongs to Luis, whose number ends in 102.
        Assert.Contains("[Launcher] open https://wa.me/57300102", Tap("Button: WhatsApp", 1));
        Tap("Button: Pagar");
        Assert.IsType<PagoView>(Current());
        app.Do("back");
        app.Do("back");

        Report<object>(h => h.VerListaClientesConCreditosVencidosCommand);
        var vencidos = Vm<ListaClientesConCreditosVencidosViewModel>();
        Assert.Equal(-1, vencidos.Ruta.IdRuta);
        // Only Ana's loan is past its due date, which was 11 days ago; Luis's runs 5 more days.
        Assert.Equal("Ana", Assert.Single(vencidos.ListaClientes).NombresCliente);
        Assert.Contains("[PhoneDialer] call 57300101", Tap("Button: Llamar"));
        Tap("Button: Lista de créditos");
        Assert.IsType<ListaPrestamosView>(Current());
    }

    // ── Operational lists ────────────────────────────────────────────────────

    [Fact]
    public void Credits_list_by_period_and_collector_exports_and_deletes_a_loan()
    {
        var book = Owner("rpcred");
        var vm = Report<RptListaCreditosViewModel>(h => h.IrAReporteListaCreditosViewCommand);
        // The list opens on today's loans, and only Eva's was made today.
        Assert.Equal(new[] { "Eva" }, vm.ListaRptPrestamos.Select(p => p.NombresCliente));
        Tap("Label: Filtros");
        Tap("Button: Mes");
        // Luis's loan is 6 days old, so it falls in this month only when today is past the 6th.
        // Ana's, 31 days old, never does.
        Assert.Equal(Hoy.Day > 6 ? 2 : 1, vm.ListaRptPrestamos.Count);
        Tap("Label: Filtros");
        Pick("Picker", "Pedro rpcred");
        Tap("Button: Personalizado");
        // The first date picker is the start date. Going back 40 days reaches every loan, and the
        // collector filter then keeps only Luis's.
        app.Do($"type {Number("DatePicker")} {Hoy.AddDays(-40):yyyy-MM-dd}");
        Tap("Button: Buscar");
        Assert.Equal(new[] { book.Luis }, vm.ListaRptPrestamos.Select(p => p.IdPrestamo));
        Assert.Equal(200000m, vm.SumaTotalCreditos);
        var rows = Export("ImageButton");
        // Luis's row gives the collector, the loan id, the client, 40,000 paid and a balance of
        // 180,000.
        Assert.Contains(rows, r => r.Take(5).SequenceEqual(new[] { "Pedro rpcred", book.Luis.ToString(), "Luis Gómez", "40000", "180000" }));
        Assert.DoesNotContain(rows, r => r.Contains("Ana Pérez"));

        Tap("Button: Editar");
        Assert.IsType<PrestamoView>(Current());
        app.Do("back");
        Tap("Button: Eliminar");
        // Deleting the loan also deletes its one payment, and the service then no longer returns
        // the loan.
        Assert.Contains("Se eliminó el crédito y 1 pago(s)", Answer());
        Assert.Empty(vm.ListaRptPrestamos);
        Assert.Null(Get(new PrestamoService().ObtenerPrestamoPorId(book.Luis.ToString())).Data);
    }

    [Fact]
    public void Payments_list_sums_by_method_sends_whatsapp_shows_the_map_exports_and_deletes()
    {
        var book = Owner("rppagos");
        var vm = Report<RptListaPagosViewModel>(h => h.IrAReporteListaPagosViewCommand);
        // Cash is Ana's payment and transfer is Luis's.
        Assert.Equal((30000m, 40000m, 70000m), (vm.Efectivo, vm.Transferencia, vm.SumaTotal));
        Tap("Button: WhatsApp");
        // Option 3 of the WhatsApp dialog opens a plain chat with Luis. For Ana's row, option 1
        // sends her account statement with her 15 overdue installments.
        Assert.Contains("[Launcher] open https://wa.me/57300102", app.Do("3"));
        Tap("Button: WhatsApp", 1);
        string said = app.Do("1");
        Assert.Contains("send?phone=57300101", said);
        Assert.Contains("Ana%2C el estado de cuenta", said);
        Assert.Contains("Cuotas atrasadas 15 ", said);
        Tap("FontImageSource");
        // The map shows one pin for each listed payment.
        Assert.Contains("2 pin(s)", app.Do(""));
        app.Do("back");
        var rows = Export("ImageButton: ", -1);
        Assert.Contains(rows, r => r.Contains("Luis Gómez") && r.Contains("Transferencia") && r.Contains("Pedro rppagos") && r.Contains("Norte"));
        Assert.Contains(rows, r => r.Contains("Total") && r.Contains("70000"));

        Tap("Button: Editar");
        Assert.IsType<EditPagoView>(Current());
        app.Do("back");
        Tap("Button: Eliminar");
        Assert.Contains("Pago eliminado correctamente", Answer());
        // The first delete button removes Luis's transfer, and his loan balance returns from
        // 180,000 to 220,000.
        Assert.Equal((30000m, 0m), (vm.Efectivo, vm.Transferencia));
        Assert.Equal(220000m, Get(new PrestamoService().ObtenerPrestamoPorId(book.Luis.ToString())).Data.Saldo);
    }

    [Fact]
    public void Expenses_list_exports_edits_and_deletes_an_expense()
    {
        var book = Owner("rpgastos");
        var vm = Report<RptListaGastosViewModel>(h => h.IrAReporteListaGastosViewCommand);
        Assert.Equal((2, 20000m), (vm.ListaGastos.Count, vm.SumaTotal));
        var rows = Export("ImageButton");
        // The owner's expense has no collector, so it is listed under Admin.
        Assert.Contains(rows, r => r.Contains("Gasolina") && r.Contains("15000") && r.Contains("Admin") && r.Contains("Centro"));
        Assert.Contains(rows, r => r.Contains("Almuerzo") && r.Contains("Pedro rpgastos") && r.Contains("Norte"));
        Tap("Button: Editar");
        Assert.Contains("Editor [Descripción]: Almuerzo", app.Do(""));
        app.Do("back");
        // The first row is Almuerzo, as the editor showed, so after deletion only Gasolina
        // remains, both on screen and in the service's record for today.
        Tap("Button: Eliminar");
        Assert.Contains("¿Seguro deseas eliminar este gasto?", Answer());
        Assert.Equal("Gasolina", Assert.Single(vm.ListaGastos).DetalleGasto);
        Assert.Contains("Label: $ 15.000,00", app.Do(""));
        Assert.Single(Get(new GastoService().ObtenerGastosPorFechasYCodigoUsuarioCreador(book.Codigo, Hoy.ToString("yyyyMMdd"), Hoy.ToString("yyyyMMdd"))).Data);
    }

    [Fact]
    public void Clients_list_by_route_totals_the_balance_and_exports()
    {
        Owner("rpclientes");
        var vm = Report<RptListaClientesViewModel>(h => h.IrAReporteListaClientesViewCommand);
        Assert.Equal((3, 330000m), (vm.ListaClientes.Count, vm.SumaTotalSaldo));
        // Centro's two clients are Ana with 90,000 and Eva with 60,000.
        Assert.Contains("Registros en lista 2", Pick("Picker", "Centro"));
        Assert.Equal(150000m, vm.SumaTotalSaldo);
        var rows = Export("Button: Exportar");
        Assert.Contains(rows, r => r.Take(6).SequenceEqual(new[] { "Ana Pérez", "101", "Calle 101", "57300101", "Centro", "90000" }));
        Assert.Contains(rows, r => r[0] == "Total" && r.Contains("150000"));
    }

    // ── Managers' reports ────────────────────────────────────────────────────

    [Fact]
    public void Financial_summary_custom_range_waits_for_search_and_a_reversed_range_gives_nothing()
    {
        Owner("rpresumen");
        var vm = Report<RptResumenFinancieroViewModel>(h => h.IrAReporteResumenFinancieroViewCommand);
        // The default period counts what happened today: Eva's 50,000 loan, both payments, both
        // expenses and one new client. Active loans and the balance cover the whole portfolio.
        Assert.Equal((1, 50000m, 2, 30000m, 40000m, 2, 20000m, 3, 330000m, 3, 1), (vm.CantidadCreditos, vm.TotalColocado, vm.CantidadPagos, vm.TotalEfectivo,
            vm.TotalTransferencia, vm.CantidadGastos, vm.TotalGastos, vm.CantidadCreditosActivos, vm.SaldoTotalCartera, vm.TotalClientes, vm.ClientesNuevos));
        Tap("Label: ▼");
        string screen = Tap("Button: Personalizado");
        Assert.Contains("(options: Ver todo | Centro | Norte)", screen);
        // Choosing the custom period only expands the filter; the figures stay as they were until
        // Buscar is tapped.
        Assert.Equal(("Personalizado", true, 1), (vm.Periodo, vm.IsFiltroExpandido, vm.CantidadCreditos));
        Pick("Picker", "Norte");
        app.Do($"type {Number("DatePicker")} {Hoy.AddDays(-10):yyyy-MM-dd}");
        Tap("Button: Buscar");
        // Norte from 10 days back takes in Luis's loan, his 40,000 payment, the 5,000 expense and
        // Luis, who was registered 10 days ago.
        Assert.Equal((1, 200000m, 40000m, 5000m, 1, 180000m), (vm.CantidadCreditos, vm.TotalColocado, vm.TotalRecaudado, vm.TotalGastos, vm.TotalClientes, vm.SaldoTotalCartera));
        var rows = Export("Exportar a Excel");
        Assert.Contains(rows, r => r[0] == "Norte");
        Assert.Contains(rows, r => r[0] == "Cantidad de créditos" && r[1] == "1");

        Tap("Label: ▼");
        // Start date after end date: Buscar returns no movements, while Norte's active loan is
        // still counted.
        app.Host.Invoke(() => { vm.FechaInicial = Hoy.AddDays(1); vm.FechaFinal = Hoy; });
        Tap("Button: Buscar");
        Assert.Equal((0, 0, 0m, 1), (vm.CantidadCreditos, vm.CantidadPagos, vm.TotalGastos, vm.CantidadCreditosActivos));
    }

    [Fact]
    public void Overdue_portfolio_from_a_route_preselects_it_and_acts_on_the_client()
    {
        var book = Owner("rpvencida");
        app.Do("menu Mis rutas");
        // The first button belongs to Centro, the route listed first, so the report opens with
        // Centro selected.
        Tap("Button: Créditos vencidos");
        var vm = Vm<RptCarteraVencidaViewModel>();
        Assert.Equal(book.Centro, vm.RutaSeleccionada.IdRuta);
        var row = Assert.Single(vm.ListaDetalle);
        // Ana's loan ended 11 days ago, which places it in the 1–30 day band.
        Assert.Equal(("Ana Pérez", 11, 90000d), (row.NombreCompletoCliente, row.DiasDeMora, row.SaldoPrestamo));
        Assert.Equal((1, 1, 90000m, 1), (vm.ClientesEnMora, vm.CreditosVencidos, vm.SaldoTotalVencido, vm.Creditos1a30));
        Assert.Contains("Registros en lista 1", app.Do(""));
        Assert.Contains("[Launcher] open https://wa.me/57300101", Tap("Button: WhatsApp"));
        Assert.Contains("[PhoneDialer] call 57300101", Tap("Button: Llamar"));
        Assert.Contains("aún no tiene marcada su coordenada", Tap("Button: Mapa"));
        Answer();
        try
        {
            // The Host reads the device location from this variable; the finally block clears it
            // so other tests get no location.
            Environment.SetEnvironmentVariable("JALRONO_HOST_LOCATION", "4.61,-74.08");
            Assert.Contains("fué almacenada correctamente", Tap("Button: Ubicación actual"));
            Answer();
        }
        finally { Environment.SetEnvironmentVariable("JALRONO_HOST_LOCATION", null); }
        // After the location is stored, the map shows Ana's pin at those coordinates.
        Assert.Contains("pin: Ana Pérez | Calle 101 | 4.61,-74.08", Tap("Button: Mapa"));
        app.Do("back");
        var rows = Export("ImageButton");
        // The exported row gives the name, address, phone, route, loan id, balance and days
        // overdue.
        Assert.Contains(rows, r => r.Take(7).SequenceEqual(new[] { "Ana Pérez", "Calle 101", "57300101", "Centro", book.Ana.ToString(), "90000", "11" }));
        Tap("Button: Lista de créditos");
        Assert.IsType<ListaPrestamosView>(Current());
        Assert.Equal(90000m, Vm<ListaPrestamosViewModel>().Cliente.Saldo);
        app.Do("back");
        // Coming back from the loan list can leave a dialog open, which is dismissed before the
        // route is changed.
        Answer();
        Pick("Picker", "Norte");
        Assert.Empty(vm.ListaDetalle);
    }

    [Fact]
    public void Portfolio_balance_splits_up_to_date_and_at_risk_by_route_and_exports()
    {
        Owner("rpbalance");
        var vm = Report<RptBalanceCarteraViewModel>(h => h.IrAReporteBalanceCarteraViewCommand);
        // At risk are Ana's 90,000 and Luis's 180,000; only Eva's 60,000 is up to date. 270,000 /
        // 330,000 = 81.82 %.
        Assert.Equal((3, 330000m, 1, 60000m, 270000m), (vm.TotalCreditosActivos, vm.SaldoTotalCartera, vm.CreditosAlDia, vm.SaldoAlDia, vm.SaldoEnRiesgo));
        Assert.Equal(81.82, vm.PorcentajeEnRiesgo, 2);
        Pick("Picker", "Centro");
        Assert.Equal((2, 150000m, 90000m), (vm.TotalCreditosActivos, vm.SaldoTotalCartera, vm.SaldoEnRiesgo));
        var rows = Export("Exportar a Excel");
        Assert.Contains(rows, r => r[0] == "Centro");
        Assert.Contains(rows, r => r[0] == "Créditos activos" && r[1] == "2");
    }

    [Fact]
    public void Overdue_installments_from_a_route_open_the_loan_to_pay_and_export()
    {
        var book = Owner("rpcuotas");
        app.Do("menu Mis rutas");
        // The second button belongs to Norte, so the list holds only Luis.
        Tap("Button: Cuotas atrasadas", 1);
        var vm = Vm<RptCuotasAtrasadasViewModel>();
        Assert.Equal(book.Norte, vm.RutaSeleccionada.IdRuta);
        var row = Assert.Single(vm.ListaDetalle);
        // Luis's 40,000 covered the installments of 5 and 4 days ago, so the oldest unpaid one is
        // 3 days old. Ana's 30,000 covered her first five, so her sixth is the oldest, 25 days
        // back.
        Assert.Equal(("Luis Gómez", 3d, 60000d), (row.NombreCompletoCliente, row.CuotasAtrasadas, row.SaldoAtrasado));
        Pick("Picker", "Ver todo");
        // Age buckets by days of arrears: Luis 3 days, Ana 25 days (her 6th installment).
        Assert.Equal((2, 18m, 150000m, 1, 0, 1), (vm.CreditosEnMora, vm.CuotasAtrasadasTotales, vm.SaldoAtrasadoTotal, vm.Creditos1a10, vm.Creditos11a20, vm.Creditos21a30));
        Assert.Contains("[PhoneDialer] call 57300101", Tap("Button: Llamar"));
        var rows = Export("Exportar a Excel");
        Assert.Contains(rows, r => r.Contains("Ana Pérez") && r.Contains("15") && r.Contains("90000"));
        Assert.Contains(rows, r => r[0] == "Total" && r.Contains("150000"));
        Tap("Button: Pagar");
        Assert.IsType<PagoView>(Current());
        // The loading popup shown as the page opened is gone with it: one back returns to the report.
        Assert.Contains("(RptCuotasAtrasadasView)", app.Do("back"));
    }

    // ── Roles and rules ──────────────────────────────────────────────────────

    [Fact]
    public void A_collector_sees_only_his_own_records_and_may_not_export()
    {
        var book = Owner("rprol");
        // The collector returned here is not the Pedro that Owner created, since the logins
        // differ. Taxi is therefore the only expense and there are no payments for him.
        var cob = app.LogInAsCobrador(book.Codigo, "rprolc");
        Answer();
        Get(new GastoService().CrearActualizarGasto(new GastoModel { FechaGasto = Hoy, ValorGasto = 7000, DetalleGasto = "Taxi", CodigoUsuarioCreador = book.Codigo, IdCobrador = cob.IdCobrador, IdRuta = book.Norte }));
        var gastos = Report<RptListaGastosViewModel>(h => h.IrAReporteListaGastosViewCommand);
        Assert.Equal(new[] { "Taxi" }, gastos.ListaGastos.Select(g => g.DetalleGasto));
        // The collector may not export; the button answers with a permission message.
        Assert.Contains("No tienes permiso", Tap("ImageButton"));
        Answer();
        app.Do("back");
        var pagos = Report<RptListaPagosViewModel>(h => h.IrAReporteListaPagosViewCommand);
        Assert.Contains("No se encontraron registros", Answer());
        Assert.Empty(pagos.ListaRptPagos);
        // With no payments listed, the map entry is hidden and its icon is not on the screen.
        Assert.False(pagos.IsVisibleVerEnMapa);
        Assert.DoesNotContain("FontImageSource", app.Do(""));
    }
}
