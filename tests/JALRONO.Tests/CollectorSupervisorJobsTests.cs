/*
 * Drives the app as an owner, a collector and a supervisor would, then checks both the screens and
 * the records the services stored. Each test logs an owner in with Behind, seeds collectors,
 * supervisors, routes, clients, loans and payments directly through the app's services, and then
 * taps, types and answers dialogs through the Host commands. All tests in the "App" collection
 * share one app and one server, so every test uses its own user names to keep its records apart.
 * Answer is called before later commands to clear dialogs that are still open, because "1" and "2"
 * pick a dialog's first or second choice.
 */
using JALRONO.Models;
using JALRONO.Services;
using JALRONO.Views;
using JALRONO.ViewModels;

namespace JALRONO.Tests;

/// <summary>
/// Collectors and supervisors: the owner's lists and forms, deleting, letting one log in on another device, and
/// what a collector and a supervisor made here then see at the login and behind it.
/// </summary>
[Collection("App")]
public class CollectorSupervisorJobsTests(AppFixture app) : AppTests(app)
{
    /// <summary>
    /// Password for records seeded or typed here. It passes the length, uppercase and other
    /// password checks these forms run, which "clave123!" and "Cl1!" do not.
    /// </summary>
    const string Clave = "Clave123!";


    /// <summary>
    /// Unlike Run, which joins every screen, this keeps only the screen shown after the last
    /// command, so assertions see where the sequence ended.
    /// </summary>
    new string RunToLast(params string[] commands)
    {
        string screen = "";
        foreach (var command in commands)
            screen = app.Do(command);
        return screen;
    }


    /// <summary>An owner behind the login, on one of his lists (a menu word); returns his owner code.</summary>
    string Owner(string usuario, string menu)
    {
        // The owner code is the CodigoUsuario that Behind stored, which Behind sets to the
        // account's email.
        string codigo = app.LogInAsJefe(usuario).CodigoUsuario;
        // Clears any dialog raised while the new menu settled, so that the menu command goes to
        // the page.
        Answer();
        app.Do("menu " + menu);
        return codigo;
    }

    /// <summary>
    /// Returns Data without checking Success; where the lookup is expected to fail, callers check
    /// Success themselves.
    /// </summary>
    static CobradorModel Cobrador(string usuario) => Get(new CobradorService().ObtenerCobradorPorUsuario(usuario)).Data;
    /// <summary>
    /// Supervisors are stored under "svr_" plus the typed name, while forms and lists show the bare
    /// name, so lookups here add the prefix.
    /// </summary>
    static SupervisorModel Supervisor(string usuario) => Get(new SupervisorService().ObtenerSupervisorPorUsuario("svr_" + usuario)).Data;

    /// <summary>
    /// Seeds a collector without the form. The single permisos value sets all three permission
    /// flags, with default "N", and the cutoff is a week ahead. The record is read back by user
    /// name so that IdCobrador is filled.
    /// </summary>
    static CobradorModel NuevoCobrador(string codigoJefe, string usuario, string permisos = "N")
    {
        Get(new CobradorService().CrearActualizarCobrador(new CobradorModel
        {
            NombreCobrador = "Cobrador " + usuario, UsuarioApp = usuario, PasswordApp = Behind.Hash(Clave), TieneAcceso = "Y", CodigoJefe = codigoJefe,
            EditaCliente = permisos, EliminaPagosDiaActual = permisos, RegistraGastos = permisos, FechaCreacion = DateTime.Now, FechaCorte = DateTime.Now.AddDays(7)
        }));
        return Cobrador(usuario);
    }

    /// <summary>
    /// Same as NuevoCobrador: the stored name gets the prefix here, and the lookup is given the
    /// bare name.
    /// </summary>
    static SupervisorModel NuevoSupervisor(string codigoJefe, string usuario)
    {
        Get(new SupervisorService().CrearActualizarSupervisor(new SupervisorModel
        {
            NombreSupervisor = "Supervisor " + usuario, UsuarioApp = "svr_" + usuario, PasswordApp = Behind.Hash(Clave), TieneAcceso = "Y",
            CodigoJefe = codigoJefe, FechaCreacion = DateTime.Now, FechaCorte = DateTime.Today.AddDays(7)
        }));
        return Supervisor(usuario);
    }

    /// <summary>
    /// An id of 0 leaves that role unassigned, and a route with IdCobrador 0 belongs to the owner.
    /// The new route is taken to be the last entry in the owner's list.
    /// </summary>
    static RutaModel NuevaRuta(string codigoJefe, int idCobrador, int idSupervisor = 0)
    {
        var rutas = new RutaService();
        Get(rutas.CrearActualizarRuta(new RutaModel { NombreRuta = "Ruta " + codigoJefe, CodigoUsuarioCreador = codigoJefe, IdCobrador = idCobrador, IdSupervisor = idSupervisor }));
        return Get(rutas.ObtenerRutasPorCodigoUsuarioCreador(codigoJefe)).Data.Last();
    }

    /// <summary>The login screen as the app's "back to login" paths open it, terms accepted; logs in and returns what it said.</summary>
    string LogIn(string usuario, string clave, string rol)
    {
        // Set before the login page is built, so the page finds the terms already accepted.
        app.Host.Invoke(() => Preferences.Set("TerminosAceptados", true));
        // Replaces the Shell with a fresh login page, the same way the app's "back to login" paths
        // do.
        app.Open(() => new NavigationPage(new LoginView(new LoginViewModel())));
        Answer();
        RunToLast($"type [Usuario] {usuario}", $"type [Contraseña] {clave}", $"pick Selecciona {rol}");
        // Returns the screen after the tap together with any dialog texts, so callers can check
        // refusals such as a licence already in use.
        return app.Do("tap Iniciar") + Answer();
    }

    // ---- Collectors ----

    [Fact]
    public void Owner_lists_and_creates_a_collector_with_access_permissions_and_limits()
    {
        string codigo = Owner("cscobjefe1", "cobradores");
        // The first dialog on an empty list is the notice that there are no collectors yet.
        Assert.Contains("Aún no tienes cobradores creados", Answer());
        // The numbers pick form controls by position. The values come back at 439: commission 10,
        // maximum loan 500000, interest 20. The two ticks turn on client editing and expenses, and
        // payment deletion stays off.
        RunToLast("tap Nuevo", "type 3 Pedro Pérez", "type 5 3001234567", "type 7 cspedro1", "type 9 " + Clave,
            "type 11 10", "type 13 500000", "type 15 20", "tick 19", "tick 23");
        Assert.Contains("Cobrador registrado correctamente.", app.Do("tap Guardar") + Answer());

        string lista = app.Do("");
        Assert.Contains("(ListaCobradoresView)", lista);
        Assert.Contains("Pedro Pérez", lista);
        Assert.Contains("Usuario: cspedro1", lista);
        var c = Cobrador("cspedro1");
        Assert.Equal((codigo, "Y", "Y", "N", "Y"), (c.CodigoJefe, c.TieneAcceso, c.EditaCliente, c.EliminaPagosDiaActual, c.RegistraGastos));
        Assert.Equal((10, "500000", "20", "3001234567"), (c.PorcentajeComision, c.ValorMaximoPrestamo, c.PorcentajeInteres, c.NumeroContactoCobrador));
        // The form sets the cutoff to one week from today.
        Assert.Equal(DateTime.Today.AddDays(7), c.FechaCorte.Date);
    }

    [Fact]
    public void Owner_edits_a_collector_with_a_new_password_and_permissions()
    {
        string codigo = app.LogInAsJefe("cscobjefe2").CodigoUsuario;
        // Seeded with the default "N" permissions and access "Y", so each tick below flips a known
        // state.
        var antes = NuevoCobrador(codigo, "cspedro2");
        Answer();
        app.Do("menu cobradores");
        string form = app.Do("tap cspedro2");
        Assert.Contains("Actualizar cobrador (CobradorView)", form);
        Assert.Contains("Entry: cspedro2", form);
        // Tick 17 turns access off (Y to N) and tick 21 turns payment deletion on (N to Y).
        // Expenses stays N.
        RunToLast("type 3 Pedro Pablo", "type 9 Clave456!", "tick 17", "tick 21");
        Assert.Contains("Cobrador actualizado correctamente.", app.Do("tap Guardar") + Answer());

        Assert.Contains("Pedro Pablo", app.Do(""));
        var c = Cobrador("cspedro2");
        Assert.Equal((antes.IdCobrador, "N", "Y", "N"), (c.IdCobrador, c.TieneAcceso, c.EliminaPagosDiaActual, c.RegistraGastos));
        // The same IdCobrador proves the record was updated, not duplicated, and logging in with
        // the new hash proves the password changed.
        Assert.True(Get(new CobradorService().ObtenerCobrador(new CobradorModel { UsuarioApp = "cspedro2", PasswordApp = Behind.Hash("Clave456!") })).Success);
    }

    [Fact]
    public void Collector_form_refuses_missing_fields_a_weak_password_and_a_user_name_already_taken()
    {
        string codigo = Owner("cscobjefe3", "cobradores");
        Answer();
        // Seeded after the list opened, under another owner's code.
        NuevoCobrador("otro-cs@example.com", "csajeno3");
        NuevoCobrador(codigo, "cspropio3");
        app.Do("tap Nuevo");
        // The checks run in order: name, user, length of at least 5 ("csab" has 4), password, then
        // password strength.
        Assert.Contains("Debes ingresar el nombre del cobrador", app.Do("tap Guardar") + Answer());
        Assert.Contains("Debes ingresar el usuario para el cobrador", RunToLast("type 3 Repetido", "tap Guardar") + Answer());
        Assert.Contains("mínimo 5 caracteres", RunToLast("type 7 csab", "tap Guardar") + Answer());
        Assert.Contains("Debes ingresar una contraseña", RunToLast("type 7 csnuevo3", "tap Guardar") + Answer());
        Assert.Contains("Por lo menos una letra mayúscula", RunToLast("type 9 clave123!", "tap Guardar") + Answer());
        // A name held by another owner's collector: the form refuses it and stays open.
        Assert.Contains("no está permitido", RunToLast("type 7 CSAJENO3", "type 9 " + Clave, "tap Guardar") + Answer());
        // An uppercase spelling of another owner's collector name is still refused, so that check
        // does not depend on case.
        Assert.Contains("(CobradorView)", app.Do(""));
        // A name held by one of his own collectors: the server refuses it, and the form stays open.
        Assert.Contains("ya existe", RunToLast("type 7 cspropio3", "tap Guardar") + Answer());
        Assert.Contains("(CobradorView)", app.Do(""));

        var suyos = Get(new CobradorService().ObtenerCobradoresPorCodigoJefe(codigo)).Data;
        // Only his own collector is stored, and the refused attempts created nothing.
        Assert.Equal(["cspropio3"], suyos.Select(c => c.UsuarioApp));
        // The other owner's collector is left unchanged.
        Assert.Equal("otro-cs@example.com", Cobrador("csajeno3").CodigoJefe);
    }

    [Fact]
    public void Deleting_a_collector_is_refused_while_a_route_is_assigned()
    {
        string codigo = app.LogInAsJefe("cscobjefe4").CodigoUsuario;
        var c = NuevoCobrador(codigo, "cspedro4");
        var ruta = NuevaRuta(codigo, c.IdCobrador);
        Answer();
        app.Do("menu cobradores");
        Assert.Contains("¿Realmente deseas eliminar el cobrador Cobrador cspedro4", app.Do("tap Eliminar"));
        // Choosing "2" declines the confirmation, so nothing is sent. The following "1" confirms,
        // and the server refuses because a route is still assigned.
        app.Do("2");
        Assert.Contains("asociar su ruta a otro cobrador o al jefe", RunToLast("tap Eliminar", "1") + Answer());
        Assert.NotNull(Cobrador("cspedro4"));

        // The route goes to the owner, as the message asks: now the collector goes.
        ruta.IdCobrador = 0;
        // Saves the route with IdCobrador 0, so it passes to the owner.
        Get(new RutaService().CrearActualizarRuta(ruta));
        Assert.Contains("Cobrador eliminado correctamente.", RunToLast("tap Eliminar", "1") + Answer());
        Assert.DoesNotContain("cspedro4", app.Do(""));
        // The lookup by user name now fails, so the record is gone from the server and not only
        // from the list.
        Assert.False(Get(new CobradorService().ObtenerCobradorPorUsuario("cspedro4")).Success);
    }

    [Fact]
    public void Owner_lets_a_collector_log_in_on_another_device()
    {
        string codigo = app.LogInAsJefe("cscobjefe5").CodigoUsuario;
        var c = NuevoCobrador(codigo, "cspedro5");
        // Pretends the collector is already bound to another phone by writing Device through the
        // service.
        c.Device = "telefono-anterior";
        Get(new CobradorService().ActualizarDeviceIdCobrador(c));
        Assert.Equal("telefono-anterior", Cobrador("cspedro5").Device);
        Answer();
        app.Do("menu cobradores");

        Assert.Contains("Ahora el cobrador puede acceder en un dispositivo distinto al actual", app.Do("tap Cambiar") + Answer());
        // Tapping Cambiar clears the stored device to an empty string, which frees the next login
        // device.
        Assert.Equal("", Cobrador("cspedro5").Device);
    }

    // ---- Supervisors ----

    [Fact]
    public void Owner_lists_and_creates_a_supervisor_stored_with_the_svr_prefix()
    {
        string codigo = Owner("cssupjefe1", "supervisores");
        Assert.Contains("Aún no tienes supervisores creados", Answer());
        RunToLast("tap Nuevo", "type 3 Sara Soto", "type 5 cssara1", "type 7 " + Clave);
        Assert.Contains("Supervisor registrado correctamente.", app.Do("tap Guardar") + Answer());

        string lista = app.Do("");
        Assert.Contains("(ListaSupervisoresView)", lista);
        Assert.Contains("Sara Soto", lista);
        Assert.Contains("Usuario: cssara1", lista);
        var s = Supervisor("cssara1");
        // The bare name typed in the form is stored with the prefix, and the cutoff is exactly a
        // week from today.
        Assert.Equal(("svr_cssara1", codigo, "Y", DateTime.Today.AddDays(7)), (s.UsuarioApp, s.CodigoJefe, s.TieneAcceso, s.FechaCorte));
    }

    [Fact]
    public void Owner_edits_a_supervisor_keeping_one_prefix()
    {
        string codigo = app.LogInAsJefe("cssupjefe2").CodigoUsuario;
        var antes = NuevoSupervisor(codigo, "cssara2");
        Answer();
        app.Do("menu supervisores");
        string form = app.Do("tap cssara2");
        Assert.Contains("Actualizar supervisor (SupervisorView)", form);
        // The newline makes the entry end at the bare name, so no prefix or suffix is shown.
        Assert.Contains("Entry: cssara2\n", form);
        // Tick 9 turns access off.
        RunToLast("type 3 Sara Sofía", "type 7 Clave456!", "tick 9");
        Assert.Contains("Supervisor actualizado correctamente.", app.Do("tap Guardar") + Answer());

        Assert.Contains("Sara Sofía", app.Do(""));
        var s = Supervisor("cssara2");
        // The same id and a single "svr_" prefix show that saving the bare name again did not
        // stack prefixes.
        Assert.Equal((antes.IdSupervisor, "svr_cssara2", "N"), (s.IdSupervisor, s.UsuarioApp, s.TieneAcceso));
        Assert.True(Get(new SupervisorService().ObtenerSupervisor(new SupervisorModel { UsuarioApp = "svr_cssara2", PasswordApp = Behind.Hash("Clave456!") })).Success);
    }

    [Fact]
    public void Supervisor_form_refuses_missing_fields_a_weak_password_and_a_user_name_already_taken()
    {
        string codigo = Owner("cssupjefe3", "supervisores");
        Answer();
        NuevoSupervisor("otro-cs@example.com", "csajena3");
        app.Do("tap Nuevo");
        Assert.Contains("Debes ingresar el nombre del supervisor", app.Do("tap Guardar") + Answer());
        Assert.Contains("Debes ingresar el usuario para el supervisor", RunToLast("type 3 Repetida", "tap Guardar") + Answer());
        Assert.Contains("mínimo 5 caracteres", RunToLast("type 5 csab", "tap Guardar") + Answer());
        Assert.Contains("Debes ingresar una contraseña", RunToLast("type 5 csajena3", "tap Guardar") + Answer());
        // A password shorter than 8 characters is refused here. The collector test reaches the
        // uppercase check instead.
        Assert.Contains("Por lo menos 8 caracteres", RunToLast("type 7 Cl1!", "tap Guardar") + Answer());
        Assert.Contains("no está permitido", RunToLast("type 7 " + Clave, "tap Guardar") + Answer());
        Assert.Contains("(SupervisorView)", app.Do(""));
        // No supervisor was stored for this owner, so his list comes back without Success.
        Assert.False(Get(new SupervisorService().ObtenerSupervisoresPorCodigoJefe(codigo)).Success);
        // A name held by another of his own supervisors is refused too.
        NuevoSupervisor(codigo, "cspropia3");
        // Unlike the collector form, where the server answers "ya existe", a name held by his own
        // supervisor gets the same refusal as another owner's.
        Assert.Contains("no está permitido", RunToLast("type 5 cspropia3", "tap Guardar") + Answer());
        Assert.Contains("(SupervisorView)", app.Do(""));
    }

    [Fact]
    public void Deleting_a_supervisor_is_refused_while_he_watches_a_route()
    {
        string codigo = app.LogInAsJefe("cssupjefe4").CodigoUsuario;
        var s = NuevoSupervisor(codigo, "cssara4");
        var ruta = NuevaRuta(codigo, 0, s.IdSupervisor);
        Answer();
        app.Do("menu supervisores");
        Assert.Contains("¿Realmente deseas eliminar el supervisor Supervisor cssara4", app.Do("tap Eliminar"));
        app.Do("2");
        // The route still names him as its supervisor, so confirming with "1" is refused.
        Assert.Contains("asociar sus rutas a otro supervisor o al jefe", RunToLast("tap Eliminar", "1") + Answer());
        Assert.NotNull(Supervisor("cssara4"));

        ruta.IdSupervisor = 0;
        Get(new RutaService().CrearActualizarRuta(ruta));
        Assert.Contains("Supervisor eliminado correctamente.", RunToLast("tap Eliminar", "1") + Answer());
        Assert.DoesNotContain("cssara4", app.Do(""));
        Assert.False(Get(new SupervisorService().ObtenerSupervisorPorUsuario("svr_cssara4")).Success);
    }

    // ---- What they then see ----

    [Fact]
    public void A_supervisor_made_here_logs_in_on_one_device_until_the_owner_lets_him_change()
    {
        // Same flow as the list test, but the supervisor is then used for real logins.
        Owner("cssupjefe5", "supervisores");
        Answer();
        RunToLast("tap Nuevo", "type 3 Luis Lara", "type 5 csluis5", "type 7 " + Clave, "tap Guardar");
        Answer();
        // He logged in first on another phone.
        var s = Supervisor("csluis5");
        s.Device = "telefono-anterior";
        Get(new SupervisorService().ActualizarDeviceIdSupervisor(s));
        // Login is refused while another device is stored.
        Assert.Contains("¡Licencia en uso!", LogIn("csluis5", Clave, "Supervisor"));

        // LogIn replaced the window page, so this puts the owner's Shell menu back in order to
        // reach Cambiar.
        Behind.BuildMenu(app, "CrearMenuDinamicoRolJefe");
        Answer();
        app.Do("menu supervisores");
        Assert.Contains("Ahora el supervisor puede acceder en un dispositivo distinto al actual", app.Do("tap Cambiar") + Answer());

        LogIn("csluis5", Clave, "Supervisor");
        string menu = app.Do("menu");
        foreach (var item in new[] { "MIS RUTAS", "Reportes", "Cierre de caja", "Administración de caja", "svr_csluis5" })
            Assert.Contains(item, menu);
        Assert.DoesNotContain("Mis cobradores", menu);
        Assert.Equal("Supervisor", app.Host.Invoke(() => Preferences.Get("PreRolLogueado", "")));
        // A successful login stores this run's device id, so the supervisor is now bound to this
        // device.
        Assert.Equal(app.Host.Invoke(() => Preferences.Get("PreDeviceId", "")), Supervisor("csluis5").Device);
    }

    [Fact]
    public void Permissions_given_to_a_collector_gate_client_edit_payment_delete_and_expenses()
    {
        string codigo = Owner("cspermjefe", "cobradores");
        Answer();
        // One collector made in the form, whose permission switches stay off; one given all three.
        RunToLast("tap Nuevo", "type 3 Sin Permisos", "type 7 cssinperm", "type 9 " + Clave, "tap Guardar");
        Answer();
        // "Y" gives this collector all three permissions.
        NuevoCobrador(codigo, "csconperm", "Y");

        // The same checks run once per collector: every permission check must refuse for the first
        // and allow for the second.
        foreach (var (usuario, puede) in new[] { ("cssinperm", false), ("csconperm", true) })
        {
            int idCobrador = Cobrador(usuario).IdCobrador;
            var ruta = NuevaRuta(codigo, idCobrador);
            int idCliente = Get(new ClienteService().CrearActualizarCliente(new ClienteModel
            {
                NombresCliente = "Cliente", ApellidosCliente = usuario, IdRuta = ruta.IdRuta, CodigoUsuarioCreador = codigo, IdCobrador = idCobrador, FechaRegistroCliente = DateTime.Now
            })).Data.IdCliente;
            // A loan of 100000 at 20% gives 120000 to pay, in 4 weekly installments of 30000. One
            // such installment is paid below, so there is a payment to try to delete.
            int idPrestamo = Get(new PrestamoService().CrearActualizarPrestamo(new PrestamoModel
            {
                IdCliente = idCliente, ModalidadPrestamo = "Pago a cuotas", FechaPrestamo = DateTime.Today, ValorPrestamo = 100000, Interes = 20,
                CantidadCuotasPrestamo = 4, CuotaPrestamo = 30000, TotalPagarPrestamo = 120000, Saldo = 120000, TipoCobro = "Cobro semanal",
                CodigoUsuarioCreador = codigo, IdCobrador = idCobrador
            })).Data.IdPrestamo;
            Get(new PagoService().CrearActualizarPago(new PagoModel
            {
                IdPrestamo = idPrestamo, FechaPago = DateTime.Now, TipoPago = "Pago a cuota", ValorPago = 30000, MetodoPago = "Efectivo",
                CodigoUsuarioCreador = codigo, IdCobrador = idCobrador, FechaCreacion = DateTime.Now
            }));

            // Behind the collector's login: the name is taken, so Behind loads the collector the owner stored.
            Assert.Equal(puede ? "Y" : "N", app.LogInAsCobrador(codigo, usuario, "X", "X", "X").RegistraGastos);
            Answer();

            // The expenses screen either shows the permission message or opens GastoView.
            string gasto = app.Do("tap gasto") + Answer();
            Assert.Equal(!puede, gasto.Contains("Para poder registrar gastos"));
            Assert.Equal(puede, gasto.Contains("(GastoView)"));

            // Leaves GastoView when it opened, so the next tap runs from the collector's menu.
            if (puede)
                app.Do("back");
            app.Do("tap Ver");
            var clientes = app.Host.Invoke(() => (ListaClientesViewModel)Shell.Current.CurrentPage.BindingContext);
            // Opens the client's menu through the view model's command, with the single client of
            // this route.
            app.Host.Invoke(() => clientes.AbrirMenuClienteCommand.Execute(clientes.ListaClientes.Single()));
            app.Do("");
            string editar = app.Do("Editar cliente") + Answer();
            Assert.Equal(!puede, editar.Contains("Para poder modificar información del cliente"));
            Assert.Equal(puede, editar.Contains("(ClienteView)"));

            var cliente = clientes.ListaClientes.Single();
            var prestamo = Get(new PrestamoService().ObtenerPrestamoPorId(idPrestamo.ToString())).Data;
            // Opens the payments list with the client and loan as navigation parameters, as a tap
            // on the loan would pass them.
            app.Host.Invoke(() => Shell.Current.GoToAsync("ListaPagosView", true, new Dictionary<string, object> { { "miCliente", cliente }, { "miPrestamo", prestamo } }));
            app.Do("");
            Answer();
            string eliminar = app.Do("tap Eliminar");
            Assert.Equal(!puede, eliminar.Contains("Para poder eliminar pagos"));
            Assert.Equal(puede, eliminar.Contains("Seguro deseas eliminar este pago"));
            // "2" declines the confirmation when it appears. The payments must still exist whether
            // or not the collector had permission.
            app.Do("2");
            Answer();
            Assert.True(Get(new PagoService().ObtenerPagosPorIdPrestamo(idPrestamo.ToString())).Success);
        }
    }
}
