/*
 * Drives the app's route and client screens by sending text commands through app.Do and reading
 * back each screen as text, in which every element is numbered. The helpers either find elements
 * on that text by label, kind or hint, or create and check routes, clients, loans and payments by
 * calling the app's services directly and blocking on them. Each test logs in as a new owner code,
 * so its data is kept apart from the other tests in the "App" collection. Tests that change shared
 * Preferences or environment variables put them back in a finally block. Open dialogs are answered
 * before and after every test.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using JALRONO.Models;
using JALRONO.Services;
using JALRONO.ViewModels;
using SkiaSharp;

namespace JALRONO.Tests;

/// <summary>Routes (ListaRutasView, RutaView) and clients (ListaClientesView, ClienteView) through the Host, against the Server stand-in.</summary>
[Collection("App")]
public class RouteClientJobsTests(AppFixture app) : IDisposable
{
    /// <summary>Dialogs left open by a failed test are answered, before and after each test, so that each begins on a page.</summary>
    readonly int settled = Settle(app);
    /// <summary>
    /// Runs Settle again after the test body. A test that fails while an alert is open therefore
    /// does not leave that alert in front of the next test in the collection.
    /// </summary>
    public void Dispose() => Settle(app);

    /// <summary>
    /// Answers each open question with choice "1", at most five times, and stops as soon as
    /// Host.Question is null. It returns 0 only so that it can initialise the readonly field above.
    /// xUnit builds a new instance for each test, so this also runs before each test body.
    /// </summary>
    static int Settle(AppFixture app)
    {
        for (int i = 0; i < 5 && app.Host.Question is not null; i++)
            app.Do("1");
        return 0;
    }

    /// <summary>
    /// The services are shared by all tests. They set up and read server data directly, without
    /// going through any screen.
    /// </summary>
    static readonly RutaService Rutas = new();
    static readonly ClienteService Clientes = new();
    static readonly PrestamoService Prestamos = new();
    /// <summary>
    /// Fetches photo URLs directly, so a test can check the bytes the server serves or get a
    /// NotFound status after a deletion.
    /// </summary>
    static readonly HttpClient Http = new();

    // ---- helpers: the screen, and data made through the app's own services ----

    /// <summary>
    /// The number of the first element of the screen (after the line holding <paramref name="after"/>) whose text is
    /// <paramref name="text"/> ("Button: Saldo"), whose kind is text ("Image: …", "Item 2 of 3:") or, for "[hint]", whose hint it is.
    /// </summary>
    static int At(string screen, string text, string? after = null)
    {
        // If after is given but no line contains it, FindIndex returns -1, the loop does not run,
        // and the method throws. Otherwise the scan starts at that line. For example, "  12.
        // Button: Saldo" yields 12 for text "Saldo" through EndsWith(": Saldo"). "3. Item 2 of 3:"
        // matches "Item 2 of 3" through StartsWith. A bracketed "[Buscar]" matches through
        // Contains. The first line that matches wins.
        var lines = screen.Split('\n');
        for (int i = after == null ? 0 : Array.FindIndex(lines, l => l.Contains(after)); i >= 0 && i < lines.Length; i++)
            if (Regex.Match(lines[i], @"^\s*(\d+)\.\s+(.*?)\s*$") is { Success: true } m
                && (text.StartsWith('[') ? m.Groups[2].Value.Contains(text) : m.Groups[2].Value.EndsWith(": " + text) || m.Groups[2].Value.StartsWith(text + ":")))
                return int.Parse(m.Groups[1].Value);
        // The message includes the whole screen, so a failing lookup shows what was actually
        // displayed.
        throw new Xunit.Sdk.XunitException($"no '{text}' after '{after}' on the screen:\n{screen}");
    }

    /// <summary>
    /// The element number comes from the screen string passed in, not from the current one. Tests
    /// therefore reuse an earlier screen only while its numbering still holds. The result is the
    /// screen after the tap.
    /// </summary>
    string Tap(string screen, string text, string? after = null) => app.Do($"tap {At(screen, text, after)}");
    string Type(string screen, string hint, string text) => app.Do($"type {At(screen, $"[{hint}]")} {text}");

    /// <summary>Answers the alert on the screen (its first choice unless told) and returns the next screen.</summary>
    string Answer(string screen, string expected, string choice = "1")
    {
        Assert.Contains(expected, screen);
        return app.Do(choice);
    }

    /// <summary>
    /// Creates the route and then reads it back by creator code and name to get its id. Single
    /// throws if that code already has two routes with this name.
    /// </summary>
    static RutaModel Route(string code, string name, int idCobrador = 0, int idSupervisor = 0)
    {
        Rutas.CrearActualizarRuta(new RutaModel { NombreRuta = name, CodigoUsuarioCreador = code, IdCobrador = idCobrador, IdSupervisor = idSupervisor }).Sync();
        return Rutas.ObtenerRutasPorCodigoUsuarioCreador(code).Sync().Data.Single(r => r.NombreRuta == name);
    }

    static ClienteModel Client(string code, int idRuta, string nombre, int posicion, string apellido = "Ruiz")
    {
        // The address and phone are derived from the position: position 3 gives "Calle 3" and a
        // contact number ending in 3. IdCliente is taken from the server's reply, so later calls
        // can refer to the client.
        var cliente = new ClienteModel
        {
            NombresCliente = nombre, ApellidosCliente = apellido, DireccionCliente = "Calle " + posicion, NumeroContactoCliente = "57300000000" + posicion,
            PosicionCliente = posicion, IdRuta = idRuta, CodigoUsuarioCreador = code, FechaRegistroCliente = DateTime.Today
        };
        cliente.IdCliente = Clientes.CrearActualizarCliente(cliente).Sync().Data.IdCliente;
        return cliente;
    }

    /// <summary>An active loan of valor at 20 % with one installment per schedule date; returns its id.</summary>
    static int Loan(string code, int idCliente, decimal valor, params DateTime[] fechas)
    {
        // The total is valor × 1.2: 1000 with two dates gives a total of 1200 and two installments
        // of 600. The loan date is the day before the first date and the due date is the last one.
        // fechas must not be empty, or fechas[0] throws.
        decimal total = valor * 1.2m;
        int id = Prestamos.CrearActualizarPrestamo(new PrestamoModel
        {
            IdCliente = idCliente, ModalidadPrestamo = "Pago a cuotas", FechaPrestamo = fechas[0].AddDays(-1), ValorPrestamo = valor, Interes = 20,
            CantidadCuotasPrestamo = fechas.Length, CuotaPrestamo = total / fechas.Length, TotalPagarPrestamo = total, TipoCobro = "Cobro diario",
            CodigoUsuarioCreador = code, Saldo = total, FechaVencimiento = fechas[^1]
        }).Sync().Data.IdPrestamo;
        // The schedule is sent as a comma-separated list of yyyy-MM-dd dates, one per installment.
        new FechasPagoService().CrearFechasPago(new FechasPagoModel { IdPrestamo = id, Fechas = string.Join(",", fechas.Select(f => f.ToString("yyyy-MM-dd"))) }).Sync();
        return id;
    }

    /// <summary>
    /// Records a cash installment payment. Tests pick its date, today or earlier, to decide whether
    /// the client counts as paid today.
    /// </summary>
    static void Pay(string code, int idPrestamo, decimal valor, DateTime fecha) => new PagoService().CrearActualizarPago(new PagoModel
    {
        IdPrestamo = idPrestamo, FechaPago = fecha, TipoPago = "Pago a cuota", ValorPago = valor, MetodoPago = "Efectivo", CodigoUsuarioCreador = code, FechaCreacion = DateTime.Now
    }).Sync();

    static ClienteModel Stored(string code, int idCliente) =>
        Clientes.ObtenerClientesPorCodigoUsuarioCreador(code).Sync().Data?.FirstOrDefault(c => c.IdCliente == idCliente)!;

    static int NewCobrador(string code, string user, string editaCliente = "Y")
    {
        var cobradores = new CobradorService();
        cobradores.CrearActualizarCobrador(new CobradorModel { NombreCobrador = "Cobrador " + user, UsuarioApp = user, PasswordApp = Behind.Hash(), TieneAcceso = "Y", CodigoJefe = code, EditaCliente = editaCliente, FechaCreacion = DateTime.Now, FechaCorte = DateTime.Today }).Sync();
        return cobradores.ObtenerCobradorPorUsuario(user).Sync().Data.IdCobrador;
    }

    /// <summary>
    /// The supervisor's app user gets a "svr_" prefix. LogInAsSupervisor must use the same prefix.
    /// </summary>
    static int NewSupervisor(string code, string user)
    {
        var supervisores = new SupervisorService();
        supervisores.CrearActualizarSupervisor(new SupervisorModel { NombreSupervisor = "Supervisor " + user, UsuarioApp = "svr_" + user, PasswordApp = Behind.Hash(), TieneAcceso = "Y", CodigoJefe = code, FechaCreacion = DateTime.Now, FechaCorte = DateTime.Today }).Sync();
        return supervisores.ObtenerSupervisorPorUsuario("svr_" + user).Sync().Data.IdSupervisor;
    }

    /// <summary>A supervisor logged in as LoginViewModel leaves one (its menu code checks Rol), on the MIS RUTAS page.</summary>
    string LogInAsSupervisor(string code, int idSupervisor, string user)
    {
        // Sets the Preferences a supervisor login writes, then builds the supervisor menu by
        // calling the private method through reflection on the Host's thread. If that method is
        // renamed, GetMethod returns null and the call throws here. The empty command returns the
        // screen that results.
        app.Host.Invoke(() =>
        {
            Preferences.Set("PreUsuarioLogueado", "svr_" + user);
            Preferences.Set("PreCodUsuarioLogueado", code);
            Preferences.Set("PreIdUsuario", idSupervisor);
            Preferences.Set("PreRolLogueado", "Supervisor");
            var login = new LoginViewModel { Rol = "Supervisor" };
            typeof(LoginViewModel).GetMethod("CrearMenuDinamicoRolSupervisor", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(login, null);
        });
        return app.Do("");
    }

    /// <summary>The route's client list, opened from MIS RUTAS with the filters at "Todos".</summary>
    string OpenClients()
    {
        ShowAll();
        return Tap(Routes(), "Ver clientes");
    }

    /// <summary>MIS RUTAS, after going back to the first page of the current menu item.</summary>
    string Routes()
    {
        // The stack count is read on the Host's thread, and "back" is sent until only the root
        // page is left. Only then is the menu item opened, so the screen is the route list itself.
        while (app.Host.Invoke(() => Shell.Current.Navigation.NavigationStack.Count) > 1)
            app.Do("back");
        return app.Do("menu Mis rutas");
    }

    void ShowAll() => app.Host.Invoke(() =>
    {
        Preferences.Set("PreFiltroTodosClientes", true);
        foreach (var key in new[] { "PreFiltroPaganHoyClientes", "PreFiltroOcultarPagadosHoyClientes", "PreFiltroSinSaldoClientes" })
            Preferences.Set(key, false);
    });

    /// <summary>
    /// Each list item is a header "Item n of m:", possibly followed by "(selected)", then one line,
    /// then a numbered Label line whose text is captured. The names keep their order on the screen.
    /// </summary>
    static string[] Names(string screen) => Regex.Matches(screen, @"Item \d+ of \d+:(?: \(selected\))?\n.*\n\s*\d+\.\s+Label: (.+)\n").Select(m => m.Groups[1].Value).ToArray();

    // ---- routes ----

    [Fact]
    public void Owner_creates_a_route_with_its_collector_and_supervisor_searches_it_and_a_free_licence_stops_at_one()
    {
        // The owner has no routes yet, so the first visit to Mis rutas shows the empty-list alert,
        // which is then dismissed.
        string code = app.LogInAsJefe("rcrutas").CodigoUsuario;
        NewCobrador(code, "rcrutascob");
        NewSupervisor(code, "rcrutassup");
        var screen = Answer(app.Do("menu Mis rutas"), "Aún no tienes rutas registradas");
        screen = Tap(screen, "Nueva ruta");
        // Saving without a name shows an error and leaves the form in place, so the numbering of
        // the form screen stays valid for the lines below.
        screen = Answer(Tap(screen, "Guardar"), "Debes ingresar el nombre de la ruta");
        // The form starts again each time it appears: its pickers are filled anew, not appended to.
        app.Host.Invoke(() => ((ViewModels.RutaViewModel)Shell.Current.CurrentPage.BindingContext).ComandoInicialCommand.Execute(null));
        // After the initial command runs a second time, the collector still appears exactly once.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(app.Do(""), "Cobrador rcrutascob"));
        Type(screen, "Nombre de la ruta", "Ruta Centro");
        // The pick command selects an option of the picker, by element number and option text.
        app.Do($"pick {At(screen, "[Cobrador]")} Cobrador rcrutascob");
        app.Do($"pick {At(screen, "[Supervisor]")} Supervisor rcrutassup");
        screen = Answer(Tap(screen, "Guardar"), "Ruta registrada correctamente");
        foreach (var shown in new[] { "Ruta Centro", "Cobrador: Cobrador rcrutascob", "Supervisor: Supervisor rcrutassup", "Clientes: 0" })
            Assert.Contains(shown, screen);
        var ruta = Rutas.ObtenerRutasPorCodigoUsuarioCreador(code).Sync().Data.Single();
        // Nonzero ids show that both picker choices reached the server.
        Assert.True(ruta.IdCobrador > 0 && ruta.IdSupervisor > 0);

        // The search ignores case: "norte" matches nothing and "CENT" finds "Ruta Centro".
        Assert.Contains("Registros en lista 0", Type(screen, "Buscar", "norte"));
        Assert.Contains("Registros en lista 1", Type(screen, "Buscar", "CENT"));
        // With one route already saved, the free licence refuses a second one.
        Answer(Tap(screen, "Nueva ruta"), "permite registrar solamente una ruta");
    }

    [Fact]
    public void Owner_edits_a_route_and_deletes_it_only_once_it_has_no_clients()
    {
        string code = app.LogInAsJefe("rceditruta").CodigoUsuario;
        int cob = NewCobrador(code, "rceditrutacob");
        var ruta = Route(code, "Ruta Vieja");
        var cliente = Client(code, ruta.IdRuta, "Lola", 1);
        var screen = Tap(app.Do("menu Mis rutas"), "Editar");
        Assert.Contains("Actualizar ruta", screen);
        Type(screen, "Nombre de la ruta", "Ruta Nueva");
        app.Do($"pick {At(screen, "[Cobrador]")} Cobrador rceditrutacob");
        // Saving asks for confirmation first, and the success alert comes after it.
        screen = Answer(Answer(Tap(screen, "Guardar cambios"), "Realmente deseas modificar"), "Ruta actualizada correctamente");
        Assert.Contains("Cobrador: Cobrador rceditrutacob", screen);
        Assert.Equal(("Ruta Nueva", cob), Rutas.ObtenerRutasPorCodigoUsuarioCreador(code).Sync().Data.Select(r => (r.NombreRuta, r.IdCobrador)).Single());

        // Deletion is refused while the route has a client, and the route stays on the list.
        screen = Answer(Answer(Tap(screen, "Eliminar"), "Seguro deseas eliminar esta ruta"), "no debe tener clientes");
        Assert.Contains("Ruta Nueva", screen);
        // The client is removed through the service. The owner then logs in again, so the route
        // screen is reloaded from the server before the second deletion attempt.
        Clientes.EliminarClientePrestamosYPagos(cliente).Sync();
        app.LogInAsJefe("rceditruta");
        screen = Tap(app.Do("menu Mis rutas"), "Editar");
        screen = Answer(Answer(Tap(screen, "Eliminar"), "Seguro deseas eliminar esta ruta"), "Ruta eliminada correctamente");
        // Once the last route is gone, the service returns null Data rather than an empty list.
        Assert.Null(Rutas.ObtenerRutasPorCodigoUsuarioCreador(code).Sync().Data);
        Assert.Contains("Registros en lista 0", screen);
    }

    [Fact]
    public void Route_shows_its_balance_opens_its_reports_and_an_expense_form()
    {
        string code = app.LogInAsJefe("rcsaldoruta").CodigoUsuario;
        var ruta = Route(code, "Ruta Saldo");
        // The loan of 1000 has a total of 1200. After the payment of 200 the route balance is
        // 1000, shown in currency format with the current culture.
        int prestamo = Loan(code, Client(code, ruta.IdRuta, "Mia", 1).IdCliente, 1000, DateTime.Today.AddDays(1), DateTime.Today.AddDays(2));
        Pay(code, prestamo, 200, DateTime.Today.AddDays(-1));
        var screen = app.Do("menu Mis rutas");
        Answer(Tap(screen, "Saldo"), "Saldo total por cobrar en esta ruta: " + 1000m.ToString("C2"));
        var report = Tap(screen, "Cuotas atrasadas");
        Assert.Contains("(RptCuotasAtrasadasView)", report);
        Assert.Contains("Picker [Seleccione una ruta]: Ruta Saldo", report);
        // Going back from the first report and opening "Créditos vencidos" shows a picker with the
        // route already selected.
        Assert.Contains("Picker: Ruta Saldo", Tap(app.Do("back"), "Créditos vencidos"));
        var gasto = Tap(app.Do("back"), "Nuevo gasto");
        Assert.Contains("(GastoView)", gasto);
        Assert.Contains("Ruta: Ruta Saldo", gasto);
        app.Do("back");
    }

    [Fact]
    public void Collector_sees_only_his_route_and_a_supervisor_is_refused_where_the_code_says_so()
    {
        string code = app.LogInAsJefe("rcroles").CodigoUsuario;
        int cob = NewCobrador(code, "rcrolescob");
        int sup = NewSupervisor(code, "rcrolessup");
        var ruta = Route(code, "Ruta Roles", cob, sup);
        Client(code, ruta.IdRuta, "Rita", 1);

        app.LogInAsCobrador(code, "rcrolescob");
        var screen = app.Do("");
        // The collector lands on MI RUTA, showing only his route and no Editar button.
        Assert.Contains("MI RUTA", screen);
        Assert.Contains("Ruta Roles", screen);
        Assert.DoesNotContain("Button: Editar", screen);
        Assert.Contains("Rita Ruiz", Tap(screen, "Ver clientes"));

        screen = LogInAsSupervisor(code, sup, "rcrolessup");
        Assert.Contains("MIS RUTAS", screen);
        // The same screen string is reused for every action, because each refusal alert leaves the
        // route list unchanged.
        foreach (var action in new[] { "Editar", "Eliminar", "Nuevo cliente", "Nuevo gasto" })
            Answer(Tap(screen, action), "¡Acceso Restringido!");
        screen = Tap(screen, "Ver clientes");
        // For a supervisor, "Editar cliente" under "Más opciones" is refused as well.
        Answer(Answer(Tap(screen, "Más opciones"), "Editar cliente"), "¡Acceso Restringido!");
    }

    [Fact]
    public void Adding_a_client_keeps_the_free_limit_of_clients_a_route()
    {
        string code = app.LogInAsJefe("rclimite").CodigoUsuario;
        // The limit is read from the app's Preferences. With a limit of 5, four clients are
        // created, the form still opens, a fifth is added, and after a fresh login "Nuevo cliente"
        // is refused.
        int limite = app.Host.Invoke(() => Preferences.Get("PreLimiteClientesGratis", 0));
        Assert.True(limite > 0);
        var ruta = Route(code, "Ruta Llena");
        for (int i = 1; i < limite; i++)
            Client(code, ruta.IdRuta, "C" + i, i);
        var form = Tap(app.Do("menu Mis rutas"), "Nuevo cliente");
        Assert.Contains("Nuevo cliente en Ruta Llena", form);
        Client(code, ruta.IdRuta, "C" + limite, limite);
        app.LogInAsJefe("rclimite");
        Answer(Tap(Routes(), "Nuevo cliente"), "límite de clientes de la licencia gratuita");
    }

    // ---- clients ----

    [Fact]
    public void Owner_creates_a_client_in_the_route_and_edits_it()
    {
        string code = app.LogInAsJefe("rcnuevocli").CodigoUsuario;
        var ruta = Route(code, "Ruta Alta");
        Client(code, ruta.IdRuta, "Primero", 1);
        var form = Tap(app.Do("menu Mis rutas"), "Nuevo cliente");
        // An empty form is rejected with the missing-name error before anything is saved.
        form = Answer(Tap(form, "Guardar"), "Debes ingresar el nombre del cliente");
        Type(form, "Nombre", "Nora");
        Type(form, "Apellidos", "Vega");
        Type(form, "Dirección", "Carrera 9");
        Type(form, "Número de contacto", "573009990000");
        var loan = Answer(Tap(form, "Guardar"), "Cliente registrado correctamente");
        Assert.Contains("Cliente: Nora Vega", loan);
        var nora = Clientes.ObtenerClientesPorIdRuta(ruta.IdRuta.ToString()).Sync().Data.Single(c => c.NombresCliente == "Nora");
        // The new client is placed after "Primero", at position 2.
        Assert.Equal((2, code, "Carrera 9"), (nora.PosicionCliente, nora.CodigoUsuarioCreador, nora.DireccionCliente));

        var screen = OpenClients();
        form = Answer(Tap(screen, "Más opciones", "Nora Vega"), "Editar cliente");
        Assert.Contains("Entry [Dirección]: Carrera 9", form);
        Assert.Contains("Picker: Ruta Alta", form);
        Type(form, "Nota (Opcional)", "Paga en la tarde");
        Type(form, "Posición en ruta", "7");
        // With two clients, position 7 is out of the range 1 to 2 and is refused.
        form = Answer(Tap(form, "Guardar cambios"), "no puede ser menor a 1 ni mayor a 2");
        Type(form, "Posición en ruta", "1");
        screen = Answer(Tap(form, "Guardar cambios"), "fueron actualizados correctamente");
        // Once Nora is set to position 1, she is listed before "Primero Ruiz".
        Assert.Equal(new[] { "Nora Vega", "Primero Ruiz" }, Names(screen));
        var stored = Stored(code, nora.IdCliente);
        Assert.Equal(("Paga en la tarde", 1), (stored.Nota, stored.PosicionCliente));
    }

    [Fact]
    public void A_new_client_is_refused_past_the_route_cap_and_a_collector_without_permission_cannot_edit()
    {
        string code = app.LogInAsJefe("rctope").CodigoUsuario;
        var ruta = Route(code, "Ruta Tope", NewCobrador(code, "rctopecob", editaCliente: "N"));
        Client(code, ruta.IdRuta, "Uno", 1);
        // The route cap is a string preference shared with other tests. It is saved here and
        // restored in finally, even if an assertion fails.
        string tope = app.Host.Invoke(() => Preferences.Get("PreMaximoClientesPorRuta", "0"));
        try
        {
            app.Host.Invoke(() => Preferences.Set("PreMaximoClientesPorRuta", "1"));
            var form = Tap(app.Do("menu Mis rutas"), "Nuevo cliente");
            Type(form, "Nombre", "Dos");
            Type(form, "Apellidos", "Paz");
            Type(form, "Dirección", "Calle 2");
            Type(form, "Número de contacto", "573001");
            Answer(Tap(form, "Guardar"), "No se permiten más clientes para esta ruta");
            // The refused client was not stored, so the route still has only "Uno".
            Assert.Single(Clientes.ObtenerClientesPorIdRuta(ruta.IdRuta.ToString()).Sync().Data);
            app.Do("back");
        }
        finally { app.Host.Invoke(() => Preferences.Set("PreMaximoClientesPorRuta", tope)); }

        app.LogInAsCobrador(code, "rctopecob");
        // The collector was created with EditaCliente "N", so his request to edit is answered with
        // the permission message.
        Answer(Answer(Tap(Tap(app.Do(""), "Ver clientes"), "Más opciones"), "Editar cliente"), "debes solicitar a tu jefe que te habilite el permiso");
    }

    [Fact]
    public void Client_list_filters_all_pay_today_hide_paid_today_and_hide_without_balance()
    {
        string code = app.LogInAsJefe("rcfiltros").CodigoUsuario;
        var ruta = Route(code, "Ruta Filtros");
        var hoy = DateTime.Today;
        // "Debe" has an unpaid installment due today. "Pago" has its first installment due
        // tomorrow and a payment made today. "Nada" has no loan and so no balance.
        Loan(code, Client(code, ruta.IdRuta, "Debe", 1).IdCliente, 500, hoy, hoy.AddDays(1));
        Pay(code, Loan(code, Client(code, ruta.IdRuta, "Pago", 2).IdCliente, 500, hoy.AddDays(1), hoy.AddDays(2)), 100, hoy);
        Client(code, ruta.IdRuta, "Nada", 3);
        string[] debe = { "Debe Ruiz" }, todos = { "Debe Ruiz", "Pago Ruiz", "Nada Ruiz" };
        try
        {
            var screen = OpenClients();
            Assert.Equal(todos, Names(screen));
            // "Pagan hoy" is a toggle: the first tap shows only Debe, and the second tap shows
            // everyone again.
            Assert.Equal(debe, Names(screen = Tap(screen, "Pagan hoy")));
            Assert.Equal(todos, Names(screen = Tap(screen, "Pagan hoy")));
            Assert.Equal(new[] { "Debe Ruiz", "Nada Ruiz" }, Names(screen = Tap(screen, "Ocultar pagados hoy")));
            // The two hide filters combine. Hiding clients paid today removes Pago, and hiding
            // clients without balance also removes Nada.
            Assert.Equal(debe, Names(screen = Tap(screen, "Ocultar sin saldo")));
            Assert.True(app.Host.Invoke(() => Preferences.Get("PreFiltroOcultarPagadosHoyClientes", false) && Preferences.Get("PreFiltroSinSaldoClientes", false)));
            // Turning off "Ocultar pagados hoy" brings Pago back, while Nada stays hidden by the
            // filter on balance.
            Assert.Equal(new[] { "Debe Ruiz", "Pago Ruiz" }, Names(screen = Tap(screen, "Ocultar pagados hoy")));
            Assert.Equal(todos, Names(Tap(screen, "Todos")));
        }
        finally { ShowAll(); }
    }

    [Fact]
    public void Search_finds_clients_in_the_route_and_says_when_none_matches()
    {
        string code = app.LogInAsJefe("rcbuscar").CodigoUsuario;
        var ruta = Route(code, "Ruta Buscar");
        Client(code, ruta.IdRuta, "Bruno", 1, "Diaz");
        Client(code, ruta.IdRuta, "Alba", 2, "Brunet");
        Client(code, ruta.IdRuta, "Carlos", 3);
        var screen = OpenClients();
        // "bru" matches Bruno by first name and Alba Brunet by surname, ignoring case. Carlos does
        // not match.
        Assert.Equal(new[] { "Bruno Diaz", "Alba Brunet" }, Names(Type(screen, "Buscar cliente", "bru")));
        Answer(Type(screen, "Buscar cliente", "zzz"), "No se encontró el cliente que intentas buscar");
        Assert.Equal(3, Names(Type(screen, "Buscar cliente", "")).Length);
    }

    [Fact]
    public void Dragging_a_client_onto_another_saves_the_new_order_of_the_route()
    {
        string code = app.LogInAsJefe("rcorden").CodigoUsuario;
        var ruta = Route(code, "Ruta Orden");
        var ids = new[] { "Ana", "Beto", "Ciro" }.Select((n, i) => Client(code, ruta.IdRuta, n, i + 1).IdCliente).ToArray();
        var screen = OpenClients();
        // Dragging item 3 onto item 1 moves Ciro to the front.
        screen = app.Do($"drag {At(screen, "Item 3 of 3")} {At(screen, "Item 1 of 3")}");
        Assert.Equal(new[] { "Ciro Ruiz", "Ana Ruiz", "Beto Ruiz" }, Names(screen));
        // The positions are stored as Ana 2, Beto 3, Ciro 1. Reopening the list gives the same
        // order, which shows it was saved.
        Assert.Equal(new[] { 2, 3, 1 }, ids.Select(id => Stored(code, id).PosicionCliente));
        Assert.Equal(Names(screen), Names(OpenClients()));
        // The client now first is edited at its position 1.
        screen = Answer(Tap(Answer(Tap(screen, "Más opciones"), "Editar cliente"), "Guardar cambios"), "fueron actualizados correctamente");
        Assert.Equal(new[] { "Ciro Ruiz", "Ana Ruiz", "Beto Ruiz" }, Names(screen));
        Assert.Equal(1, Stored(code, ids[2]).PosicionCliente);
    }

    [Fact]
    public void Client_location_is_saved_from_the_phone_and_asked_again_before_replacing_it()
    {
        string code = app.LogInAsJefe("rcgps").CodigoUsuario;
        int id = Client(code, Route(code, "Ruta GPS").IdRuta, "Geo", 1).IdCliente;
        try
        {
            // The Host reports this variable as the phone's location. The alert formats the
            // latitude with a comma.
            Environment.SetEnvironmentVariable("JALRONO_HOST_LOCATION", "4.6097,-74.0817");
            var screen = OpenClients();
            Answer(Tap(screen, "Ubicación"), "Latitud: 4,6097");
            var stored = Stored(code, id);
            Assert.Equal((4.6097, -74.0817), (stored.Latitud, stored.Longitud));
            Assert.DoesNotContain("?", stored.ImagenCliente);
            Environment.SetEnvironmentVariable("JALRONO_HOST_LOCATION", "4.7,-74.1");
            // Choice "2" on the replace question keeps the stored coordinate.
            Answer(Tap(screen, "Ubicación"), "El cliente ya tiene una coordenada marcada", "2");
            Assert.Equal(4.6097, Stored(code, id).Latitud);
            // A location the server does not store is reported, and the list keeps the stored one.
            Clientes.EliminarClientePrestamosYPagos(new ClienteModel { IdCliente = id }).Sync();
            Answer(Answer(Tap(screen, "Ubicación"), "El cliente ya tiene una coordenada marcada"), "El cliente no existe");
            // The list's own model still holds the old latitude after the server reports the
            // client missing.
            Assert.Equal(4.6097, app.Host.Invoke(() => ((ListaClientesViewModel)Shell.Current.CurrentPage.BindingContext).ListaClientes.Single().Latitud));
        }
        finally { Environment.SetEnvironmentVariable("JALRONO_HOST_LOCATION", null); }
    }

    [Fact]
    public void Client_is_called_and_gets_the_statement_by_whatsapp_as_text_and_as_png()
    {
        string code = app.LogInAsJefe("rcwhats").CodigoUsuario;
        var ruta = Route(code, "Ruta Whats");
        var cliente = Client(code, ruta.IdRuta, "Wendy", 1);
        // The total is 1200. After the payment of 600, the value 600 is both the payment and the
        // remaining balance, and it appears in the unescaped text.
        Pay(code, Loan(code, cliente.IdCliente, 1000, DateTime.Today.AddDays(-2), DateTime.Today.AddDays(5)), 600, DateTime.Today.AddDays(-1));
        Client(code, ruta.IdRuta, "Sin", 2, "Credito");
        var screen = OpenClients();
        Assert.Contains("[PhoneDialer] call " + cliente.NumeroContactoCliente, Tap(screen, "Llamar"));
        string texto = Answer(Tap(screen, "WhatsApp"), "Enviar estado de cuenta (Texto)");
        Assert.Contains($"[Launcher] open https://api.whatsapp.com/send?phone={cliente.NumeroContactoCliente}&text=", texto);
        Assert.Contains("Wendy Ruiz", texto);
        Assert.Contains(600m.ToString("C2"), Uri.UnescapeDataString(texto));
        // Choice "2" writes a PNG statement and opens wa.me with the text. Choice "3" opens only
        // the chat.
        string imagen = Answer(Tap(screen, "WhatsApp"), "Enviar estado de cuenta (Imagen)", "2");
        string png = Regex.Match(imagen, @"\[Launcher\] open file (.+estado_cuenta_rx\.png)").Groups[1].Value;
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(png)[..4]);
        Assert.Contains($"[Launcher] open https://wa.me/{cliente.NumeroContactoCliente}?text=", imagen);
        Assert.Contains("[Launcher] open https://wa.me/" + cliente.NumeroContactoCliente, Answer(Tap(screen, "WhatsApp"), "Escribir mensaje", "3"));
        // A client without a loan is refused a statement.
        Answer(Answer(Tap(screen, "WhatsApp", "Sin Credito"), "Enviar estado de cuenta (Texto)"), "El cliente no tiene crédito activo");
    }

    [Fact]
    public void Balances_are_verified_one_at_a_time_and_all_at_once_from_loans_and_payments()
    {
        string code = app.LogInAsJefe("rcsaldos").CodigoUsuario;
        var ruta = Route(code, "Ruta Saldos");
        var uno = Client(code, ruta.IdRuta, "Uno", 1);
        var dos = Client(code, ruta.IdRuta, "Dos", 2);
        // Uno owes 1200 − 300.50 = 899.50, and Dos owes 600 − 100.25 = 499.75.
        int prestamo = Loan(code, uno.IdCliente, 1000, DateTime.Today.AddDays(1));
        Pay(code, prestamo, 300.50m, DateTime.Today.AddDays(-1));
        Pay(code, Loan(code, dos.IdCliente, 500, DateTime.Today.AddDays(1)), 100.25m, DateTime.Today.AddDays(-1));
        // The stored loan balance is set to 1 and both clients' balances to 7. Any correct result
        // must therefore come from recomputing loans and payments.
        var stale = Prestamos.ObtenerPrestamoPorId(prestamo.ToString()).Sync().Data;
        stale.Saldo = 1;
        Prestamos.CrearActualizarPrestamo(stale).Sync();
        foreach (var c in new[] { uno, dos })
            Clientes.ActualizarSaldoEnCliente(new ClienteModel { IdCliente = c.IdCliente, Saldo = 7 }).Sync();
        var screen = OpenClients();
        screen = Tap(screen, "Verificar saldo", "Uno Ruiz");
        Assert.Contains("Saldo: " + 899.50m.ToString("N2"), screen);
        // Verifying one client updates only that client: Dos still has 7.
        Assert.Equal((899.50m, 7m), (Stored(code, uno.IdCliente).Saldo, Stored(code, dos.IdCliente).Saldo));
        // Tapping the RefreshView verifies every client of the list, and its refreshing state ends
        // before the screen is returned.
        screen = Tap(screen, "RefreshView");
        Assert.DoesNotContain("(refreshing)", screen);
        Assert.Equal((899.50m, 499.75m), (Stored(code, uno.IdCliente).Saldo, Stored(code, dos.IdCliente).Saldo));
        Assert.Contains("Saldo: " + 499.75m.ToString("N2"), screen);
    }

    [Fact]
    public void Client_photo_is_uploaded_served_viewed_and_deleted()
    {
        string code = app.LogInAsJefe("rcfoto").CodigoUsuario;
        int id = Client(code, Route(code, "Ruta Foto").IdRuta, "Foto", 1).IdCliente;
        string file = Path.Combine(AppFixture.Folder, "rcfoto.png");
        using (var bmp = new SKBitmap(80, 40))
        {
            bmp.Erase(SKColors.Teal);
            // An 80×40 PNG is written to a file, which is later given as the picked photo.
            File.WriteAllBytes(file, SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        string url = App.BaseUrl + $"archivos/Clientes/{id}.jpg";
        var screen = OpenClients();
        Assert.Contains("MediaPicker: pick a photo", Answer(Tap(screen, "Image", "Item 1 of 1"), "Elegir de la galería", "2"));
        // After choice "2" opens the gallery picker, the file path is sent as the answer to it.
        screen = app.Do(file);
        // The image URI carries a "?t=" query after the photo URL.
        Assert.Contains($"Image: Uri: {url}?t=", screen);
        Assert.StartsWith(url, Stored(code, id).ImagenCliente);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, Http.GetByteArrayAsync(url).Sync()[..2]);

        Assert.Contains("(VerImagenView)", Answer(Tap(screen, "Image", "Item 1 of 1"), "Ver imagen", "3"));
        screen = app.Do("back");
        // Choice "4" asks for confirmation before deleting. Afterwards the stored image returns to
        // iconocliente.png and the URL gives NotFound.
        screen = Answer(Answer(Answer(Tap(screen, "Image", "Item 1 of 1"), "Eliminar imagen", "4"), "deseas eliminar la imagen"), "La imagen del cliente ha sido eliminada");
        Assert.Contains("iconocliente.png", Stored(code, id).ImagenCliente);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, Http.GetAsync(url).Sync().StatusCode);
        // Deleting again is refused, because the image is now the default one.
        Answer(Answer(Tap(screen, "Image", "Item 1 of 1"), "Eliminar imagen", "4"), "No se puede eliminar la imagen predeterminada");
    }

    [Fact]
    public void Owner_deletes_a_client_with_its_loans_payments_and_photo_after_his_password()
    {
        string code = app.LogInAsJefe("rcborrar").CodigoUsuario;
        var ruta = Route(code, "Ruta Borrar");
        var hoy = Client(code, ruta.IdRuta, "Hoy", 1);
        var ayer = Client(code, ruta.IdRuta, "Ayer", 2);
        Pay(code, Loan(code, hoy.IdCliente, 100, DateTime.Today), 10, DateTime.Today);
        int prestamo = Loan(code, ayer.IdCliente, 100, DateTime.Today);
        Pay(code, prestamo, 10, DateTime.Today.AddDays(-1));
        using (var bmp = new SKBitmap(10, 10))
            Clientes.UploadImageAsync(SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Jpeg, 80).ToArray(), ayer.IdCliente.ToString()).Sync();
        string foto = App.BaseUrl + $"archivos/Clientes/{ayer.IdCliente}.jpg";
        var screen = OpenClients();
        // A payment dated today blocks the deletion before any password is asked.
        Answer(Answer(Tap(screen, "Más opciones", "Hoy Ruiz"), "Eliminar cliente", "3"), "tiene pagos registrados el día de hoy");
        // A wrong password is reported, and nothing is deleted.
        screen = Answer(Answer(Tap(screen, "Más opciones", "Ayer Ruiz"), "Eliminar cliente", "3"), "ingresa tu contraseña", "otra");
        screen = Answer(screen, "La contraseña no es correcta");
        // The right password, Behind.Clave, deletes the client. The alert counts one loan and one
        // payment, and the photo is removed as well.
        screen = Answer(Answer(Answer(Tap(screen, "Más opciones", "Ayer Ruiz"), "Eliminar cliente", "3"), "ingresa tu contraseña", Behind.Clave), "1 crédito(s) y 1 pago(s)");
        Assert.Equal(new[] { "Hoy Ruiz" }, Names(screen));
        Assert.Null(Stored(code, ayer.IdCliente));
        Assert.Null(Prestamos.ObtenerPrestamoPorId(prestamo.ToString()).Sync().Data);
        Assert.Null(new PagoService().ObtenerPagosPorIdPrestamo(prestamo.ToString()).Sync().Data);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, Http.GetAsync(foto).Sync().StatusCode);
        Assert.NotNull(Stored(code, hoy.IdCliente));
    }

    [Fact]
    public void Rating_a_client_and_seeing_it_on_the_map_are_coming_soon()
    {
        string code = app.LogInAsJefe("rcpronto").CodigoUsuario;
        Client(code, Route(code, "Ruta Pronto").IdRuta, "Pia", 1);
        var screen = OpenClients();
        // Rating a client is only announced as coming soon, as is the map on PC.
        Answer(Answer(Tap(screen, "Más opciones"), "Calificar cliente", "2"), "disponible próximamente");
        Answer(Tap(screen, "Mapa"), "disponible próximamente para PC");
    }
}

/// <summary>The services' calls, waited for (the tests drive the app from one thread, with no context to deadlock on).</summary>
file static class TaskSync
{
    /// <summary>
    /// Blocks until the task ends. GetAwaiter().GetResult() rethrows the task's own exception, not
    /// one wrapped in an AggregateException.
    /// </summary>
    public static T Sync<T>(this Task<T> task) => task.GetAwaiter().GetResult();
}
