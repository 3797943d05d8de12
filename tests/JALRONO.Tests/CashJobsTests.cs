/*
 * Drives the app's expense, cash-administration, movement-history and cash-closing screens as a
 * user would, then reads the stored records back through the app's own services to check what was
 * saved. Each test logs in as a fresh owner with its own user name, so its owner code and every
 * record it makes stay apart from other tests in the shared "App" collection. Helpers seed routes,
 * collectors, bases, expenses and movements directly through the services, run view-model commands
 * on the UI thread, and read figures off the rendered screen text. The same-day closing gate is
 * refreshed through LoginViewModel's own reading of the last closing, so tests call Relogin after
 * any closing changes.
 */
using System.Reflection;
using System.Windows.Input;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Services;
using JALRONO.ViewModels;

namespace JALRONO.Tests;

/// <summary>
/// Expenses and cash: expenses, the initial cash, entries and exits, the movement history and the cash closing,
/// through the app's screens against the Server stand-in; then the rules they rest on (the same-day gate, permissions).
/// </summary>
[Collection("App")]
public class CashJobsTests(AppFixture app) : AppTests(app)
{
    /// <summary>
    /// Taken once for the class, so every test compares stored dates against the same day.
    /// </summary>
    static readonly DateTime Hoy = DateTime.Today;
    /// <summary>
    /// Matches the date text the Host shows for a DatePicker, so it can be both typed into one and
    /// searched for on screen.
    /// </summary>
    static string Dia(DateTime d) => d.ToString("yyyy-MM-dd");



    /// <summary>What the login does for the closing gate: PreFechaUltimoCierreDeCaja read again from the user's own box.</summary>
    DateTime Relogin()
    {
        // The private login step is run through reflection on the UI thread, and the Task it
        // returns is waited on before the preference is read.
        app.Host.Invoke(() =>
        {
            // Removed first so that a date left by an earlier test or login cannot survive; if the
            // login step stores nothing, the read below falls back to DateTime.MinValue, which the
            // tests take as no closing on record.
            Preferences.Remove("PreFechaUltimoCierreDeCaja");
            return (Task)typeof(LoginViewModel).GetMethod("ObtenerUltimoCierreDeCaja", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new LoginViewModel(), null)!;
        }).GetAwaiter().GetResult();
        return app.Host.Invoke(() => Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue));
    }

    /// <summary>An owner behind the login, with the closing gate as his login reads it; returns his owner code.</summary>
    string Owner(string usuario)
    {
        string codigo = app.LogInAsJefe(usuario).CodigoUsuario;
        // Logging in and building the menu can raise dialogs; they are dismissed before the gate
        // is read.
        Answer();
        Relogin();
        return codigo;
    }

    static RutaModel Ruta(string codigo, int idCobrador = 0, int idSupervisor = 0)
    {
        var rutas = new RutaService();
        // The route's collector and supervisor default to 0, meaning none.
        Get(rutas.CrearActualizarRuta(new RutaModel { NombreRuta = "Ruta " + codigo, CodigoUsuarioCreador = codigo, IdCobrador = idCobrador, IdSupervisor = idSupervisor }));
        // The route just made is taken as the last one listed for this owner code; each test's
        // owner has its own code, so the list holds only that test's routes.
        return Get(rutas.ObtenerRutasPorCodigoUsuarioCreador(codigo)).Data.Last();
    }

    static CobradorModel Cobrador(string codigo, string usuario, string registraGastos = "Y")
    {
        Get(new CobradorService().CrearActualizarCobrador(new CobradorModel
        {
            NombreCobrador = "Cobrador " + usuario, UsuarioApp = usuario, PasswordApp = Behind.Hash(), TieneAcceso = "Y", CodigoJefe = codigo,
            EditaCliente = "Y", EliminaPagosDiaActual = "Y", RegistraGastos = registraGastos, FechaCreacion = DateTime.Now, FechaCorte = Hoy.AddDays(7)
        }));
        // The collector is read back by its app user name to get the IdCobrador the service
        // assigned.
        return Get(new CobradorService().ObtenerCobradorPorUsuario(usuario)).Data;
    }

    /// <summary>
    /// An IdCobrador of 0 makes the base the owner's own; TipoBase is "INICIAL" unless a closing
    /// ("CIERRE") is asked for.
    /// </summary>
    static void Base(string codigo, int idCobrador, decimal valor, DateTime fecha, string tipo = "INICIAL") =>
        Get(new BaseService().CrearBase(new BaseModel { ValorBase = valor, FechaBase = fecha, TipoBase = tipo, CodigoUsuarioCreador = codigo, IdCobrador = idCobrador }));
    /// <summary>
    /// An empty list stands in for a response with no data, so callers can count or take Single
    /// without a null check.
    /// </summary>
    static List<BaseModel> Bases(string codigo) => Get(new BaseService().ObtenerBasesPorCodigoUsuarioCreador(codigo)).Data ?? [];
    static void Gasto(string codigo, int idCobrador, decimal valor, string detalle, DateTime fecha, int idRuta = 0) =>
        Get(new GastoService().CrearActualizarGasto(new GastoModel { ValorGasto = valor, DetalleGasto = detalle, FechaGasto = fecha, CodigoUsuarioCreador = codigo, IdCobrador = idCobrador, IdRuta = idRuta }));
    /// <summary>
    /// The date window is wide enough to take in every expense the tests make, whatever their day.
    /// </summary>
    static List<GastoModel> Gastos(string codigo) => Get(new GastoService().ObtenerGastosPorFechasYCodigoUsuarioCreador(codigo, "20000101", "20991231")).Data ?? [];
    static BaseResponse Movimiento(string codigo, int idCobrador, string tipo, decimal valor, string nota, DateTime fecha) =>
        Get(new MovimientoCajaService().CrearMovimientoCaja(new MovimientoCajaModel { Tipo = tipo, Valor = valor, Nota = nota, Fecha = fecha, CodigoUsuarioCreador = codigo, IdCobrador = idCobrador }));
    /// <summary>
    /// Closes through the service as the owner role would, over the days from desde to hasta; the
    /// response carries the refusal code when a closing already exists.
    /// </summary>
    static BaseResponse<CierreGuardadoModel> Cerrar(string codigo, int idCobrador, DateTime desde, DateTime hasta) =>
        Get(new CierreCajaService().CrearBaseV2("Jefe", codigo, idCobrador, desde, hasta));

    /// <summary>Runs a command of a view model on the UI thread, as its button does, and returns the screen.</summary>
    string Exec<TViewModel>(TViewModel vm, Func<TViewModel, ICommand> command, object? parameter = null)
    {
        // Execute runs on the UI thread as a button tap would; the empty command that follows
        // returns the screen the command left behind.
        app.Host.Invoke(() => command(vm).Execute(parameter));
        return app.Do("");
    }
    /// <summary>
    /// The view model bound to the page Shell is showing now, so a command acts on the same
    /// instance the screen displays.
    /// </summary>
    TViewModel Current<TViewModel>() => app.Host.Invoke(() => (TViewModel)Shell.Current.CurrentPage.BindingContext);
    /// <summary>
    /// A fresh instance from the app's service container, bound to no page; used to reach a
    /// command's gate without navigating to its screen.
    /// </summary>
    TViewModel New<TViewModel>() where TViewModel : notnull => app.Host.Invoke(() => app.Host.MauiContext.Services.GetRequiredService<TViewModel>());
    string Go(string route)
    {
        // The navigation is started on the UI thread and the following empty command shows the
        // page it lands on.
        app.Host.Invoke(() => Shell.Current.GoToAsync(route));
        return app.Do("");
    }

    /// <summary>The figure shown under a caption of the closing screen.</summary>
    static string Figura(string screen, string caption)
    {
        // Run concatenates several screens, so the last line holding the caption is taken, which
        // belongs to the newest screen.
        var lines = screen.Split('\n');
        int i = Array.FindLastIndex(lines, l => l.Contains(caption));
        // The figure is the text after "Label: " on the line below the caption; for a screen with
        // "Total gastos" followed by "Label: $ 3.000,00" this returns "$ 3.000,00".
        return lines[i + 1][(lines[i + 1].IndexOf("Label: ") + 7)..];
    }

    // ---- Expenses ----

    [Fact]
    public void Owner_creates_an_expense_on_a_route_and_edits_it_from_the_expense_list()
    {
        string codigo = Owner("cajgasto1");
        var ruta = Ruta(codigo);
        app.Do("menu rutas");
        // The route is passed as the command parameter, as the list's button on that row would
        // pass it.
        string form = Exec(Current<ListaRutasViewModel>(), vm => vm.IrAGastoViewCommand, ruta);
        Assert.Contains("Nuevo gasto (GastoView)", form);
        Assert.Contains("Ruta: Ruta " + codigo, form);
        // Saving with no value raises a validation dialog rather than storing anything.
        Assert.Contains("Debes ingresar el valor del gasto.", app.Do("tap Guardar") + Answer());
        Assert.Contains("(ListaRutasView)", Run("type [Valor] 15000", "type [Descripción] Gasolina", "tap Guardar"));
        var gasto = Assert.Single(Gastos(codigo));
        // The owner's expense is stored with IdCobrador 0, dated today, and tied to the route it
        // was opened from.
        Assert.Equal((15000m, "Gasolina", Hoy, 0, ruta.IdRuta), (gasto.ValorGasto, gasto.DetalleGasto, gasto.FechaGasto, gasto.IdCobrador, gasto.IdRuta));

        Assert.Contains("Gasolina", Go("ListaGastosView"));
        Assert.Contains("Actualizar gasto (GastoView)", Run("tap Editar", "type [Valor] 17500"));
        Assert.Contains("¿Realmente deseas modificar los datos del gasto?", app.Do("tap Guardar"));
        // Choosing "1" accepts the confirmation and returns to the expense list.
        Assert.Contains("(ListaGastosView)", app.Do("1"));
        // The list shows amounts with dots for thousands and a comma for decimals, so 17500
        // appears as 17.500,00.
        Assert.Contains("17.500,00", app.Do(""));
        gasto = Assert.Single(Gastos(codigo));
        // The form edits the date, value and description; the expense keeps its route and owner.
        Assert.Equal((17500m, ruta.IdRuta, 0), (gasto.ValorGasto, gasto.IdRuta, gasto.IdCobrador));
    }

    [Fact]
    public void Owner_lists_expenses_by_dates_and_person()
    {
        string codigo = Owner("cajgasto2");
        var c = Cobrador(codigo, "cajgcob2");
        // The collector's expense is dated three days back, outside the range the list starts
        // with, so the first query below finds nothing.
        Gasto(codigo, c.IdCobrador, 8000, "Almuerzo cobrador", Hoy.AddDays(-3));
        Gasto(codigo, 0, 3000, "Papelería jefe", Hoy);
        // Consulting before a person is chosen raises a dialog.
        Assert.Contains("Debes seleccionar una persona de la lista para consultar sus gastos.", Go("ListaGastosView") + Answer());
        Assert.Contains("El cobrador seleccionado no tiene gastos registrados en el rango de fechas seleccionado.",
            Run("pick [Seleccione Cobrador cajgcob2", "tap Consultar") + Answer());
        // Moving the start date to five days back brings the collector's expense into the range.
        string lista = Run($"type DatePicker: {Dia(Hoy.AddDays(-5))}", "tap Consultar");
        Assert.Contains("Almuerzo cobrador", lista);
        Assert.DoesNotContain("Papelería jefe", lista);
        // Choosing the administrator lists only expenses with IdCobrador 0, so the collector's one
        // drops out.
        app.Do("pick [Seleccione Administrador");
        lista = app.Do("tap Consultar");
        Assert.Contains("Papelería jefe", lista);
        Assert.DoesNotContain("Almuerzo cobrador", lista);
        Assert.Contains("Registros en lista 1", lista);
    }

    [Fact]
    public void Owner_deletes_an_expense_from_the_list()
    {
        string codigo = Owner("cajgasto3");
        Gasto(codigo, 0, 3000, "Tinta", Hoy);
        Go("ListaGastosView");
        Assert.Contains("¿Seguro deseas eliminar este gasto?", app.Do("tap Eliminar"));
        // The second choice declines the deletion, and the expense is still stored.
        app.Do("2");
        Assert.Single(Gastos(codigo));
        app.Do("tap Eliminar");
        Assert.Contains("Registros en lista 0", app.Do("1"));
        Assert.Empty(Gastos(codigo));
    }

    // ---- Cash administration ----

    [Fact]
    public void Owner_registers_the_initial_cash_for_himself_and_for_a_collector()
    {
        string codigo = Owner("cajcaja1");
        var c = Cobrador(codigo, "cajccob1");
        // Opening the screen raises a dialog asking for a person before any cash can be shown.
        Assert.Contains("Debes seleccionar una persona de la lista.", app.Do("menu Administración") + Answer());
        Assert.Contains("El jefe aún no tiene caja registrada.", app.Do("pick options: Administrador") + Answer());
        // Registering with no value is refused with a validation message.
        Assert.Contains("Debes ingresar el valor de la caja de Administrador", app.Do("tap Registrar caja") + Answer());
        Assert.Contains("La caja de Administrador fué registrada satisfactoriamente", Run("type [Valor] 100000", "tap Registrar caja") + Answer());
        Assert.Contains("El cobrador aún no tiene caja registrada.", app.Do("pick options: Cobrador cajccob1") + Answer());
        Assert.Contains("La caja inicial del cobrador Cobrador cajccob1 fué registrada satisfactoriamente", Run("type [Valor] 50000", "tap Registrar caja") + Answer());
        string screen = app.Do("");
        // After the collector's initial cash is saved the screen shows his closings history and
        // the button to delete that cash.
        Assert.Contains("Historial de cierres de caja de Cobrador cajccob1", screen);
        Assert.Contains("Eliminar la caja inicial de Cobrador cajccob1", screen);

        var bases = Bases(codigo);
        // Ordered by IdCobrador so the owner's base (0) comes first, whatever order the service
        // returns.
        Assert.Equal(new[] { (0, 100000m), (c.IdCobrador, 50000m) }, bases.Select(b => (b.IdCobrador, b.ValorBase)).OrderBy(b => b.Item1));
        Assert.All(bases, b => Assert.Equal(("INICIAL", Hoy), (b.TipoBase, b.FechaBase)));
        var movs = Get(new MovimientoCajaService().ObtenerMovimientosCajaPorCodigoUsuarioCreador(codigo)).Data;
        // Each initial cash registered from the screen also writes an entry movement noted "Caja
        // inicial", one per person here.
        Assert.Equal(2, movs.Count(m => m.Tipo == "ENTRADA" && m.Nota == "Caja inicial"));
    }

    [Fact]
    public void Closings_history_shows_each_persons_bases_and_the_collector_sees_his_own()
    {
        string codigo = Owner("cajhist1");
        var c = Cobrador(codigo, "cajhcob1");
        Base(codigo, 0, 70000, Hoy.AddDays(-4));
        Base(codigo, c.IdCobrador, 50000, Hoy.AddDays(-3));
        Base(codigo, c.IdCobrador, 46000, Hoy.AddDays(-2), "CIERRE");
        app.Do("menu Administración");
        Answer();
        string jefe = app.Do("pick options: Administrador");
        Assert.Contains("70.000,00", jefe);
        // The owner's view lists only his own bases, not the collector's closing.
        Assert.DoesNotContain("46.000,00", jefe);
        Assert.Contains("Eliminar la caja inicial del jefe", jefe);
        string cobrador = app.Do("pick options: Cobrador cajhcob1");
        Assert.Contains("Historial de cierres de caja de Cobrador cajhcob1", cobrador);
        // The collector's newer closing (two days back) is listed above his older initial cash, so
        // the list runs newest first.
        Assert.True(cobrador.IndexOf("46.000,00") < cobrador.IndexOf("50.000,00"), cobrador);
        Assert.Contains("Eliminar último cierre de caja de Cobrador cajhcob1", cobrador);

        // Logging in as that collector replaces the owner's session in the Preferences.
        app.LogInAsCobrador(codigo, "cajhcob1");
        Answer();
        string propio = app.Do("menu HISTORIAL") + Answer();
        Assert.Contains("Historial de cierres de caja", propio);
        Assert.Contains("CIERRE", propio);
        Assert.Contains("50.000,00", propio);
        // The collector's own history offers no delete buttons.
        Assert.DoesNotContain("Eliminar", propio);
    }

    [Fact]
    public void Owner_deletes_the_last_closing_and_then_the_initial_cash()
    {
        string codigo = Owner("cajborra1");
        Base(codigo, 0, 90000, Hoy.AddDays(-2));
        // A closing over the last two days turns the owner's initial cash into a closing record.
        Assert.True(Cerrar(codigo, 0, Hoy.AddDays(-2), Hoy.AddDays(-1)).Success);
        // The newest base belongs to a collector the owner no longer has: it is not the owner's to delete.
        Base(codigo, 99, 30000, Hoy);
        app.Do("menu Administración");
        Assert.Contains("¿Realmente deseas eliminar el último cierre de caja de Admin?", app.Do("tap Eliminar"));
        Assert.Contains("se eliminó correctamente.", app.Do("1") + Answer());
        // Deleting the owner's last closing leaves his initial cash and the other collector's,
        // both "INICIAL".
        Assert.Equal(new[] { "INICIAL", "INICIAL" }, Bases(codigo).Select(b => b.TipoBase));
        Assert.Contains("¿Realmente deseas eliminar la caja inicial de Admin?", app.Do("tap Eliminar"));
        Assert.Contains("La caja inicial de Admin se eliminó correctamente.", app.Do("1") + Answer());
        // Only the base of collector 99 remains, since the owner deleted just his own.
        Assert.Equal(99, Assert.Single(Bases(codigo)).IdCobrador);
        // With no cash left the owner's screen offers the registration form again.
        Assert.Contains("Registrar caja (Dinero en mano)", app.Do(""));
    }

    [Fact]
    public void Owner_registers_a_cash_entry_and_a_cash_exit_and_sees_them_in_the_history()
    {
        string codigo = Owner("cajmov1");
        Base(codigo, 0, 100000, Hoy);
        app.Do("menu Administración");
        // Tapping with no value raises a validation dialog.
        Assert.Contains("Debes ingresar el valor para registrar la entrada de dinero en la caja de Admin", app.Do("tap entrada") + Answer());
        string said = Run("type [Valor] 20000", "type [Nota Préstamo socio", "tap entrada");
        Assert.Contains("Movimiento de caja registrado correctamente\n\nPuedes ver este valor reflejado en el cierre de caja.", said);
        // The dialog shows the message text, not the response object's type name.
        Assert.DoesNotContain("BaseResponse", said);
        // The dialog's first choice opens the movement history.
        string historial = app.Do("1");
        Assert.Contains("Historial de movimientos de caja (ListaMovimientosCajaView)", historial);
        Assert.Contains("20.000,00", historial);
        Assert.Contains("Préstamo socio", historial);
        // "back" returns to the cash screen before the exit is entered.
        Run("back", "type [Valor] 5000", "type [Nota Arriendo");
        Assert.Contains("Registrar salida de dinero", app.Do("tap salida"));
        historial = app.Do("1");
        // The exit is newer, so it is listed above the entry.
        Assert.True(historial.IndexOf("SALIDA") < historial.IndexOf("ENTRADA"), historial);
        var movs = Get(new MovimientoCajaService().ObtenerMovimientosCajaPorCodigoUsuarioCreador(codigo)).Data;
        // The service returns movements in the same newest-first order the history shows.
        Assert.Equal(new[] { ("SALIDA", 5000m, "Arriendo"), ("ENTRADA", 20000m, "Préstamo socio") }, movs.Select(m => (m.Tipo!, m.Valor, m.Nota!)));
    }

    [Fact]
    public void Movement_history_lists_and_deletes_a_movement()
    {
        string codigo = Owner("cajmov2");
        app.Do("menu Administración");
        Assert.Contains("No se encontraron registros de movimientos de caja", app.Do("tap historial"));
        // Dismissing the empty-history dialog stays on the cash screen.
        Assert.Contains("(AdministracionDeCajaView)", app.Do("1"));
        Movimiento(codigo, 0, "ENTRADA", 7000, "Aporte", Hoy);
        Movimiento(codigo, 0, "SALIDA", 2000, "Taxi", Hoy);
        string lista = app.Do("tap historial");
        Assert.Contains("Registros en lista 2", lista);
        // "tap Eliminar" acts on the first row, which is the newer "Taxi" movement, and the
        // confirmation warns that deleting it leaves the current cash as it is.
        Assert.Contains("no afecta la caja actual", app.Do("tap Eliminar"));
        lista = app.Do("1");
        Assert.Contains("Registros en lista 1", lista);
        Assert.DoesNotContain("Taxi", lista);
        Assert.Equal("Aporte", Assert.Single(Get(new MovimientoCajaService().ObtenerMovimientosCajaPorCodigoUsuarioCreador(codigo)).Data).Nota);
    }

    // ---- Cash closing ----

    [Fact]
    public void Owner_computes_the_days_totals_for_himself_and_for_a_collector()
    {
        string codigo = Owner("cajtot1");
        var c = Cobrador(codigo, "cajtcob1");
        // Gives the owner a route before the closing screen is opened.
        Ruta(codigo);
        Base(codigo, 0, 100000, Hoy);
        Base(codigo, c.IdCobrador, 50000, Hoy);
        Gasto(codigo, 0, 3000, "Papel", Hoy);
        Gasto(codigo, c.IdCobrador, 4000, "Gasolina", Hoy);
        Movimiento(codigo, 0, "ENTRADA", 20000, "Aporte", Hoy);
        app.Do("menu Cierre");
        Assert.Contains("Debes seleccionar una persona de la lista.", app.Do("tap Calcular") + Answer());
        string jefe = Run("pick options: Administrador", "tap Calcular");
        // The owner's figures: 100000 initial cash, minus 3000 in expenses, plus 20000 in entries,
        // gives 117000 to hold.
        Assert.Equal(("$ 3.000,00", "$ 20.000,00", "$ 117.000,00"), (Figura(jefe, "Total gastos"), Figura(jefe, "Total entradas"), Figura(jefe, "DEBES TENER")));
        Assert.Contains("TU CAJA INICIAL ES", jefe);
        string cobrador = Run("pick options: Cobrador cajtcob1", "tap Calcular");
        // The collector's figures use only his own records: 50000 minus 4000, with the owner's
        // entry not counted, gives 46000.
        Assert.Equal(("$ 4.000,00", "$ 0,00", "$ 46.000,00"), (Figura(cobrador, "Total gastos"), Figura(cobrador, "Total entradas"), Figura(cobrador, "DEBES TENER")));
        Assert.Contains("CERRAR CAJA", cobrador);
    }

    [Fact]
    public void Owner_closes_his_cash_and_a_second_closing_the_same_day_is_refused()
    {
        string codigo = Owner("cajcierre1");
        Base(codigo, 0, 100000, Hoy);
        Movimiento(codigo, 0, "SALIDA", 5000, "Taxi", Hoy);
        // The owner's own figure is shown as soon as the screen opens: 100000 minus the 5000 exit
        // is 95000.
        Assert.Contains("$ 95.000,00", app.Do("menu Cierre"));
        Assert.Contains("¿Realmente deseas cerrar caja?", app.Do("tap CERRAR"));
        Assert.Contains($"Cierre de caja del {Hoy:dd-MM-yyyy} realizado correctamente", app.Do("1") + Answer());
        // Bases are listed newest first, so the first is the closing just made.
        var cierre = Bases(codigo).First();
        Assert.Equal(("CIERRE", Hoy, 95000m), (cierre.TipoBase, cierre.FechaBase, cierre.ValorBase));
        // Closing his own cash stores today as the gate date at once, without a new login.
        Assert.Equal(Hoy, app.Host.Invoke(() => Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue)));
        string screen = app.Do("");
        Assert.Contains("TU ÚLTIMO CIERRE DE CAJA", screen);
        Assert.DoesNotContain("CERRAR CAJA", screen);

        // A second closing the same day: the screen's own check, then the server's code.
        Assert.Contains("Ya se realizó un cierre de caja en una fecha anterior", Exec(Current<CierreCajaViewModel>(), vm => vm.CerrarCajaCommand) + Answer());
        // The server refuses a second closing for the same day, names the next day it expects, and
        // stores no third base.
        var again = Cerrar(codigo, 0, Hoy, Hoy);
        Assert.False(again.Success);
        Assert.Equal(("CIERRE_YA_EXISTE", Hoy.AddDays(1)), (again.Data.Codigo, again.Data.FechaEsperada));
        Assert.Equal(2, Bases(codigo).Count);
    }

    [Fact]
    public void Collector_computes_his_totals_and_closes_his_cash()
    {
        string codigo = Owner("cajcierre2");
        var c = app.LogInAsCobrador(codigo, "cajccob2");
        Answer();
        // Without an initial cash the collector's closing screen tells him to ask his boss for
        // one.
        Assert.Contains("tu jefe debe registrarte la caja inicial", app.Do("menu Cierre") + Answer());
        Base(codigo, c.IdCobrador, 50000, Hoy);
        Gasto(codigo, c.IdCobrador, 4000, "Gasolina", Hoy);
        // The collector's session is refreshed so his closing gate is read again from his own
        // records.
        Relogin();
        // Going to the history and back to the closing screen opens it anew; Figura reads the last
        // screen shown.
        string screen = Run("menu HISTORIAL", "menu Cierre");
        Assert.Equal("$ 46.000,00", Figura(screen, "DEBES TENER"));
        app.Do("tap CERRAR");
        Assert.Contains("realizado correctamente", app.Do("1") + Answer());
        var cierre = Bases(codigo).First();
        // The closing is stored under the collector's IdCobrador.
        Assert.Equal((c.IdCobrador, "CIERRE", 46000m), (cierre.IdCobrador, cierre.TipoBase, cierre.ValorBase));
        // After closing, the collector's own gate reads today.
        Assert.Equal(Hoy, Relogin());
    }

    // ---- Rules ----

    [Fact]
    public void After_the_days_closing_expenses_loans_payments_and_movements_are_refused_until_it_is_deleted()
    {
        string codigo = Owner("cajregla3");
        var ruta = Ruta(codigo);
        Base(codigo, 0, 10000, Hoy);
        // The day is closed through the service, and Relogin brings the gate into the app's
        // Preferences.
        Assert.True(Cerrar(codigo, 0, Hoy, Hoy).Success);
        Assert.Equal(Hoy, Relogin());
        const string cerrado = "Ya se realizó el cierre de caja del día de hoy";
        // Each command below is run on a fresh view model, so only the same-day gate stands
        // between it and its form.
        Assert.Contains(cerrado, Exec(New<ListaRutasViewModel>(), vm => vm.IrAGastoViewCommand, ruta) + Answer());
        Assert.Contains(cerrado, Exec(New<ListaPrestamosViewModel>(), vm => vm.IrANuevoPrestamoCommand) + Answer());
        Assert.Contains(cerrado, Exec(New<PagoViewModel>(), vm => vm.CrearPagoCommand) + Answer());
        var caja = New<AdministracionDeCajaViewModel>();
        // The screen's opening command is awaited first so the view model holds its loaded state
        // before the entry is tried.
        app.Host.Invoke(() => caja.ComandoInicialCommand.ExecuteAsync(null)).GetAwaiter().GetResult();
        // A value is set so the refusal comes from the closing gate and not from an empty-value
        // check.
        app.Host.Invoke(() => caja.Valor = "500");
        Assert.Contains("no puedes registrar entradas ni salidas de dinero", Exec(caja, vm => vm.RegistrarEntradaDeCajaCommand) + Answer());

        // Deleting the closing in "Administración de caja", then logging in again, lifts it.
        app.Do("menu Administración");
        // Deletes the owner's last closing from the cash screen and accepts the confirmation.
        Run("tap Eliminar", "1");
        Answer();
        // With the closing gone the login stores no gate date, so the read falls back to
        // DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, Relogin());
        Assert.Contains("Nuevo gasto (GastoView)", Exec(New<ListaRutasViewModel>(), vm => vm.IrAGastoViewCommand, ruta));
    }

    [Fact]
    public void A_boss_closing_a_collectors_cash_keeps_his_own_day_open()
    {
        string codigo = Owner("cajregla4");
        var c = Cobrador(codigo, "cajrcob4");
        var ruta = Ruta(codigo, c.IdCobrador);
        Base(codigo, c.IdCobrador, 50000, Hoy);
        app.Do("menu Cierre");
        Run("pick options: Cobrador cajrcob4", "tap Calcular", "tap CERRAR");
        Assert.Contains("realizado correctamente", app.Do("1") + Answer());
        // Closing a collector's cash leaves the owner's own gate unset.
        Assert.Equal(DateTime.MinValue, app.Host.Invoke(() => Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue)));
        Assert.Contains("Nuevo gasto (GastoView)", Exec(New<ListaRutasViewModel>(), vm => vm.IrAGastoViewCommand, ruta));
        // The collector finds his own day closed when he logs in.
        app.LogInAsCobrador(codigo, "cajrcob4");
        Answer();
        // The collector's own login reads the closing his boss made today.
        Assert.Equal(Hoy, Relogin());
    }

    [Fact]
    public void Supervisors_only_read_and_collectors_need_the_expense_permission_and_keep_todays_date()
    {
        string codigo = Owner("cajregla5");
        var sinPermiso = Cobrador(codigo, "cajrcob5n", "N");
        var ruta = Ruta(codigo, sinPermiso.IdCobrador);
        // The supervisor is made through the app's service under this owner, then read back by
        // user name for its id.
        Get(new SupervisorService().CrearActualizarSupervisor(new SupervisorModel
        {
            NombreSupervisor = "Supervisor caj", UsuarioApp = "svr_cajrsup5", PasswordApp = Behind.Hash(), TieneAcceso = "Y", CodigoJefe = codigo, FechaCorte = Hoy.AddDays(7)
        }));
        var s = Get(new SupervisorService().ObtenerSupervisorPorUsuario("svr_cajrsup5")).Data;
        app.Host.Invoke(() =>
        {
            // The Preferences are set as a supervisor login would leave them, with the
            // supervisor's id stored as the user id.
            Preferences.Set("PreCodUsuarioLogueado", codigo);
            Preferences.Set("PreIdUsuario", s.IdSupervisor);
            Preferences.Set("PreRolLogueado", "Supervisor");
            // The supervisor's menu is built with LoginViewModel's own code, the view model's role
            // set to "Supervisor".
            typeof(LoginViewModel).GetMethod("CrearMenuDinamicoRolSupervisor", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new LoginViewModel { Rol = "Supervisor" }, null);
        });
        Answer();
        const string sinAcceso = "No tienes permiso para usar esta funcionalidad.";
        var caja = New<AdministracionDeCajaViewModel>();
        // Every one of these cash commands must refuse a supervisor with the same permission
        // message.
        foreach (var command in new Func<AdministracionDeCajaViewModel, ICommand>[] { vm => vm.GuardarBaseCommand, vm => vm.RegistrarEntradaDeCajaCommand, vm => vm.RegistrarSalidaDeCajaCommand, vm => vm.EliminarUltimoCierreDeCajaCommand, vm => vm.IrAHistorialDeMovimientosCommand })
            Assert.Contains(sinAcceso, Exec(caja, command) + Answer());
        Assert.Contains(sinAcceso, Exec(New<CierreCajaViewModel>(), vm => vm.CerrarCajaCommand) + Answer());
        Assert.Contains(sinAcceso, Exec(New<ListaMovimientosCajaViewModel>(), vm => vm.EliminarMovimientoCajaCommand, new MovimientoCajaModel()) + Answer());
        Assert.Contains(sinAcceso, Exec(New<ListaGastosViewModel>(), vm => vm.EliminarGastoCommand, new GastoModel()) + Answer());
        Assert.Contains(sinAcceso, Exec(New<ListaRutasViewModel>(), vm => vm.IrAGastoViewCommand, ruta) + Answer());

        // The collector logs in without the expense permission.
        app.LogInAsCobrador(codigo, "cajrcob5n", registraGastos: "N");
        Answer();
        Relogin();
        Assert.Contains("Para poder registrar gastos, debes solicitar al administrador que te habilite el permiso.",
            Exec(New<ListaRutasViewModel>(), vm => vm.IrAGastoViewCommand, ruta) + Answer());
        // The permission is granted straight in the Preferences, with no new login, to open the
        // form.
        app.Host.Invoke(() => Preferences.Set("PreRegistraGastos", "Y"));
        string form = Exec(New<ListaRutasViewModel>(), vm => vm.IrAGastoViewCommand, ruta);
        // A collector's form shows today's date, disabled, and no route line.
        Assert.Contains($"DatePicker: {Dia(Hoy)} (disabled)", form);
        Assert.DoesNotContain("Ruta:", form);
        // Typing another date leaves the picker disabled.
        Assert.Contains("(disabled)", app.Do($"type DatePicker: {Dia(Hoy.AddDays(-2))}"));
        Assert.Contains("(ListaRutasView)", Run("type [Valor] 2500", "type [Descripción] Almuerzo", "tap Guardar"));
        var gasto = Assert.Single(Gastos(codigo));
        // The stored expense keeps today's date and carries the collector's id and the route's id.
        Assert.Equal((Hoy, sinPermiso.IdCobrador, ruta.IdRuta), (gasto.FechaGasto, gasto.IdCobrador, gasto.IdRuta));
    }
}
