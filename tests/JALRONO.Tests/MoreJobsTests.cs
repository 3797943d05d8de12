/*
 * Exercises the referral programme, tutorials, community, about and map screens through the app,
 * asserting on screen text, on stored records and on what gets launched. Steps the app offers no
 * screen for, such as a licence being paid or a withdrawal being paid out, are written straight
 * into the in-process server's Db. That Db is reached through the fixture's private static server
 * field and changed inside Store.Tx. Dashboard takes an owner through the terms to the referral
 * dashboard, Registra signs referred users up through UsuarioService, and Cargar reloads the
 * dashboard figures after the store has been changed.
 */
using System.Reflection;
using JALRONO.Models;
using JALRONO.Server;
using JALRONO.Services;
using JALRONO.ViewModels;
using JALRONO.Views;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace JALRONO.Tests;

/// <summary>Referral programme, tutorials, community, about and maps, behind the owner's (or a collector's) login.</summary>
[Collection("App")]
public class MoreJobsTests(AppFixture app)
{
    /// <summary>The in-process server's store: an operator's hand in it (a licence paid, a withdrawal paid out), as the app itself never does.</summary>
    static Db Store => ((WebApplication)typeof(AppFixture).GetField("server", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!)
        .Services.GetRequiredService<Db>();

    /// <summary>
    /// Finds the user by name (First throws if there is none) and sets TipoLicencia to "pago"
    /// inside a transaction. The 0 only gives the transaction delegate a result.
    /// </summary>
    static void PagaLicencia(string usuario) => Store.Tx(() =>
    {
        Store.Update("usuarios", Store.Set("usuarios").First(u => u.S("NombreUsuario") == usuario), new JObject { ["TipoLicencia"] = "pago" });
        return 0;
    });

    /// <summary>
    /// Reads and casts the current page on the host's thread. A different page fails with an
    /// InvalidCastException.
    /// </summary>
    T Page<T>() where T : Page => app.Host.Invoke(() => (T)Shell.Current.CurrentPage);

    /// <summary>An owner who opened Referidos and accepted the terms: the owner, his code and the dashboard screen.</summary>
    (UsuarioModel Jefe, string Codigo, string Screen) Dashboard(string usuario)
    {
        var jefe = app.LogInAsJefe(usuario);
        // The path goes through the intro and the terms page. Item 2 is the terms checkbox, and
        // accepting leads to the dashboard.
        app.Do("menu Referidos");
        app.Do("tap Programa");
        app.Do("tick 2");
        string screen = app.Do("tap Aceptar");
        // The referral code is taken from the dashboard's view model so it can be typed and
        // matched later.
        return (jefe, ((ProgramaReferidosDashboardViewModel)Page<ProgramaReferidosDashboardView>().BindingContext).Codigo, screen);
    }

    /// <summary>Someone who signs up with a referral code, through the app's own registration service.</summary>
    static void Registra(string usuario, string codigoReferido) => new UsuarioService().CrearUsuario(new UsuarioModel
    {
        NombreUsuario = usuario, Email = usuario + "@example.com", Password = Behind.Hash(), PasswordPlano = Behind.Clave, TieneAcceso = "Y",
        Device = "", FechaRegistro = DateTime.Now, CodigoUsuario = usuario + "@example.com", FechaCorte = DateTime.Today, TipoLicencia = "gratis",
        CodigoReferido = codigoReferido
    }).GetAwaiter().GetResult();

    ProgramaReferidosDashboardViewModel Cargar()
    {
        // The view model is resolved from the MAUI container on the host's thread. Awaiting its
        // start command loads the counts, balance and movements from the store.
        var vm = app.Host.Invoke(() => app.Host.MauiContext.Services.GetRequiredService<ProgramaReferidosDashboardViewModel>());
        app.Host.Invoke(() => vm.ComandoInicialCommand.ExecuteAsync(null)).GetAwaiter().GetResult();
        return vm;
    }

    [Fact]
    public void Referral_intro_shows_the_prize_and_the_menu_item_is_new_until_the_first_visit()
    {
        var jefe = app.LogInAsJefe("masintro");
        // The menu marks the item as new until the intro is opened.
        Assert.Contains("Programa de referidos  [Nuevo]", app.Do("menu"));
        Assert.Contains("Gana $20.000 COP por cada referido que pague su licencia.", app.Do("menu Referidos"));
        Assert.DoesNotContain("[Nuevo]", app.Do("menu"));
        // The visit is stored per owner in the RX.MenuReferidos preferences. Because of that, a
        // rebuilt menu still omits the mark.
        Assert.True(app.Host.Invoke(() => Preferences.Get($"Visitado.Jefe.{jefe.IdUsuario}", false, "RX.MenuReferidos")));
        Behind.BuildMenu(app, "CrearMenuDinamicoRolJefe");
        Assert.DoesNotContain("[Nuevo]", app.Do("menu"));
    }

    [Fact]
    public void Referral_terms_must_be_ticked_then_accepting_gives_the_owner_a_code_on_the_dashboard()
    {
        var jefe = app.LogInAsJefe("masterms");
        app.Do("menu Referidos");
        Assert.Contains("(ProgramaReferidosTerminosView)", app.Do("tap Programa"));
        Assert.Contains("Debes aceptar los términos y condiciones para continuar", app.Do("tap Aceptar"));
        // Accepting without ticking the terms stores no referral record for the owner.
        Assert.DoesNotContain(Store.Set("referidos"), r => r.S("IdUsuario") == jefe.IdUsuario);
        app.Do("tick 2");
        string screen = app.Do("tap Aceptar");
        Assert.Contains("(ProgramaReferidosDashboardView)", screen);
        var stored = Store.Set("referidos").Single(r => r.S("IdUsuario") == jefe.IdUsuario);
        Assert.True(stored.B("TerminosAceptados"));
        Assert.Equal("0.1", stored.S("VersionTerminos"));
        // The stored code has six characters drawn from A–Z and 2–9, and the dashboard shows the
        // same code.
        Assert.Matches("^[A-Z2-9]{6}$", stored.S("Codigo"));
        Assert.Contains("Label: " + stored.S("Codigo"), screen);
        // Once accepted, the intro goes straight to the dashboard, and its terms page is read-only.
        app.Do("menu Referidos");
        Assert.Contains("(ProgramaReferidosDashboardView)", app.Do("tap Programa"));
        Assert.Contains("CheckBox: [x] (disabled)", app.Do("tap Términos"));
    }

    [Fact]
    public void Referral_code_typed_at_sign_up_is_checked_and_counts_on_the_owners_dashboard()
    {
        string codigo = Dashboard("masdash").Codigo;
        app.Open(() => new NavigationPage(new RegistroView(new RegistroViewModel())));
        // Fields are typed by their item numbers. The last one, 22, is the referral code.
        foreach (var (n, text) in new[] { (4, "masref"), (7, "Secreta1!"), (11, "Secreta1!"), (15, "masref@example.com"), (19, "masref@example.com"), (22, "NOPE99") })
            app.Do($"type {n} {text}");
        // The code check shows its result only after a pause, so the test waits before reading the
        // screen.
        Thread.Sleep(800);
        Assert.Contains("Código no válido", app.Do(""));
        // The code is typed in lower case and still accepted. It is then stored in the form the
        // dashboard shows.
        app.Do("type 22 " + codigo.ToLowerInvariant());
        Thread.Sleep(800);
        Assert.Contains("Código válido", app.Do(""));
        Assert.Contains("Registro exitoso", app.Do("tap Registrar"));
        app.Do("1");
        Assert.Equal(codigo, Store.Set("usuarios").Single(u => u.S("NombreUsuario") == "masref").S("CodigoReferido"));
        Behind.BuildMenu(app, "CrearMenuDinamicoRolJefe");
        app.Do("menu Referidos");
        string screen = app.Do("tap Programa");
        // The owner's dashboard counts one referral, still pending because no licence has been
        // paid.
        Assert.Matches(@"Label: Referidos\n *\d+\. Label: 1\n *\d+\. Label: Pendientes\n *\d+\. Label: 1\n", screen);
    }

    [Fact]
    public void Referral_dashboard_shares_the_invitation_and_copies_the_code()
    {
        string codigo = Dashboard("masshare").Codigo;
        // The invitation text carries the owner's code.
        Assert.Contains($"[Share] Compartir invitación:  Te invito a usar la app para administrar tus rutas de cobro. Al registrarte, usa mi código de referido: {codigo}", app.Do("tap Compartir"));
        string copied = app.Do("tap Copiar");
        Assert.Contains($"[Clipboard] {codigo}", copied);
        Assert.Contains("Código copiado", copied);
        // Answers the "Código copiado" message.
        app.Do("1");
    }

    [Fact]
    public void Referral_withdrawal_opens_support_on_whatsapp_once_the_balance_reaches_the_minimum()
    {
        var (_, codigo, screen) = Dashboard("masretiro");
        // With a zero balance, the withdrawal button is disabled.
        Assert.Contains("Button: Retirar saldo (disabled)", screen);
        foreach (var n in new[] { "masretiroa", "masretirob", "masretiroc" })
        {
            Registra(n, codigo);
            PagaLicencia(n);
        }
        // Going back and tapping Programa reopens the dashboard, so the three paid licences are
        // counted.
        app.Do("back");
        screen = app.Do("tap Programa");
        // Three paid referrals at 20000 each give $60.000. The balance test below implies a
        // minimum of 50000, so progress is shown as 100%.
        Assert.Contains("Label: $60.000 COP", screen);
        Assert.Contains("100% del saldo mínimo para retirar", screen);
        // Item 13 is the withdrawal button. It opens the support line with the owner's code in the
        // message.
        Assert.Contains($"[Launcher] open https://wa.me/573001112233?text=Hola%2C quiero retirar el saldo de mi programa de referidos. Mi código de referido es {codigo}.",
            app.Do("tap 13"));
        // Without the support line (message 1 not loaded) the app says whom to ask instead.
        string linea = app.Host.Invoke(() => Preferences.Get("PreLineaSoporte", ""));
        // The support line is cleared, then restored in finally so other tests still find it.
        try
        {
            app.Host.Invoke(() => Preferences.Set("PreLineaSoporte", ""));
            Assert.Contains("Para retirar tu saldo, comunícate con el soporte técnico.", app.Do("tap 13"));
            app.Do("1");
        }
        finally { app.Host.Invoke(() => Preferences.Set("PreLineaSoporte", linea)); }
    }

    [Fact]
    public void Referral_balance_is_the_prizes_of_paid_referrals_less_the_withdrawals_paid_out_and_pending_are_the_unpaid()
    {
        var (jefe, codigo, _) = Dashboard("massaldo");
        foreach (var n in new[] { "massaldoa", "massaldob", "massaldoc" })
            Registra(n, codigo);
        Registra("massaldox", "ZZZZZZ");
        // An unknown code is not kept: the user is stored with an empty CodigoReferido and does
        // not count for the owner.
        Assert.Equal("", Store.Set("usuarios").Single(u => u.S("NombreUsuario") == "massaldox").S("CodigoReferido"));
        var vm = Cargar();
        // Three referrals, none paid: all three are pending and the balance is zero.
        Assert.Equal((3, 3, "$0 COP", 0d, false), (vm.TotalReferidos, vm.ReferidosPendientes, vm.SaldoFormateado, vm.ProgresoRetiro, vm.PuedeRetirar));
        Assert.False(vm.HayMovimientos);

        PagaLicencia("massaldoa");
        PagaLicencia("massaldob");
        vm = Cargar();
        // Two paid at 20000 each give $40.000. A progress of 0.8 means the minimum is 50000 (40000
        // / 0.8), so withdrawal is still off.
        Assert.Equal((3, 1, "$40.000 COP", 0.8, false), (vm.TotalReferidos, vm.ReferidosPendientes, vm.SaldoFormateado, vm.ProgresoRetiro, vm.PuedeRetirar));
        Assert.Equal(new[] { "abono", "abono" }, vm.Movimientos.Select(m => m.Tipo));
        Assert.All(vm.Movimientos, m => Assert.Equal(20000, m.Monto));

        // Support paid out 30.000 after a withdrawal request: a stored "redencion" of the owner's record.
        Store.Tx(() =>
        {
            var r = Store.Set("referidos").Single(o => o.S("IdUsuario") == jefe.IdUsuario);
            ((JArray)r["Movimientos"]!).Add(new JObject { ["Tipo"] = "redencion", ["Monto"] = 30000, ["Fecha"] = Json.Fmt(DateTime.Now.AddMinutes(1)) });
            Store.Save("referidos");
            return 0;
        });
        vm = Cargar();
        // 40000 − 30000 leaves $10.000, and 10000 / 50000 gives a progress of 0.2.
        Assert.Equal(("$10.000 COP", 0.2), (vm.SaldoFormateado, vm.ProgresoRetiro));
        Assert.Equal("redencion", vm.Movimientos[0].Tipo);
        Assert.Equal(3, vm.Movimientos.Count);
    }

    [Fact]
    public void Tutorials_load_in_order_filter_as_typed_and_open_the_video()
    {
        app.LogInAsJefe("mastut");
        string screen = app.Do("menu Tutoriales");
        var vm = (TutorialesViewModel)Page<TutorialesView>().BindingContext;
        // The loaded list is already sorted by Orden.
        Assert.Equal(vm.Tutoriales.OrderBy(t => t.Orden).Select(t => t.Id), vm.Tutoriales.Select(t => t.Id));
        Assert.Contains("Item 1 of 6:", screen);
        Assert.True(screen.IndexOf("Crea tu primera ruta") < screen.IndexOf("Cierra la caja del día"));
        // Searching narrows the six tutorials to the one about closing the cash.
        screen = app.Do("type SearchBar caja");
        Assert.Contains("Item 1 of 1:", screen);
        Assert.Contains("Cierra la caja del día", screen);
        Assert.Contains("No se encontraron tutoriales para tu búsqueda.", app.Do("type SearchBar zzz"));
        // Clearing the search restores the list, so the tap below finds its tutorial.
        app.Do("type SearchBar ");
        Assert.Contains("[Launcher] open https://www.youtube.com/results?search_query=registrar+cliente+app+de+prestamos", app.Do("tap Registra un cliente"));
    }

    [Fact]
    public void Tutorial_search_ignores_case_and_accents_links_outside_youtube_are_refused_and_seen_marks_stay()
    {
        app.LogInAsJefe("mastut2");
        app.Do("menu Tutoriales");
        var vm = (TutorialesViewModel)Page<TutorialesView>().BindingContext;
        app.Do("type SearchBar CREDITO");
        // Upper-case, unaccented queries still match accented titles. "POSICION" matches a
        // tutorial whose title does not contain it.
        Assert.Equal(new[] { "Crea un crédito", "Crea tus cobradores" }, vm.Tutoriales.Select(t => t.Titulo));
        app.Do("type SearchBar POSICION");
        Assert.Equal(new[] { "Registra un cliente" }, vm.Tutoriales.Select(t => t.Titulo));

        // Only https YouTube links are opened. Plain http and other hosts get one refusal, an
        // empty URL gets a "coming soon" notice, and in none of these cases is anything launched.
        foreach (var (url, aviso) in new[] { ("http://www.youtube.com/watch?v=x", "No se pudo abrir el video de este tutorial."), ("https://vimeo.com/1", "No se pudo abrir el video de este tutorial."), ("", "El video de este tutorial estará disponible pronto.") })
        {
            app.Host.Invoke(() => vm.AbrirVideoCommand.Execute(new TutorialModel { Id = "x", Titulo = "x", UrlVideo = url }));
            string said = app.Do("");
            Assert.Contains(aviso, said);
            Assert.DoesNotContain("[Launcher]", said);
            app.Do("1");
        }

        var tutorial = vm.Tutoriales.Single();
        // Marking the one filtered tutorial as seen is stored in preferences.
        app.Host.Invoke(() => vm.AlternarVistoCommand.ExecuteAsync(tutorial)).GetAwaiter().GetResult();
        Assert.True(tutorial.EsVisto);
        Behind.BuildMenu(app, "CrearMenuDinamicoRolJefe");
        app.Do("menu Tutoriales");
        var again = (TutorialesViewModel)Page<TutorialesView>().BindingContext;
        // Rebuilding the menu and reopening gives a new view model. The mark it shows must
        // therefore come from the stored preference.
        Assert.NotSame(vm, again);
        Assert.True(again.Tutoriales.Single(t => t.Id == tutorial.Id).EsVisto);
        Assert.Single(again.Tutoriales, t => t.EsVisto);
        app.Host.Invoke(() => again.AlternarVistoCommand.ExecuteAsync(again.Tutoriales.Single(t => t.Id == tutorial.Id))).GetAwaiter().GetResult();
        // Unmarking leaves the stored list of seen ids as an empty JSON array.
        Assert.Equal("[]", app.Host.Invoke(() => Preferences.Get("IdsVistos", "", "RX.Tutoriales")));
    }

    [Fact]
    public void Tutorial_is_marked_seen_from_its_card_and_the_mark_stays_when_the_list_opens_again()
    {
        app.LogInAsJefe("masvisto");
        app.Do("menu Tutoriales");
        // A visible progress bar on a card is what marks the tutorial as seen, so the count equals
        // the number of seen tutorials.
        int Marcas() => app.Host.Invoke(() => Page<TutorialesView>().GetVisualTreeDescendants().OfType<ProgressBar>().Count(p => p.IsVisible));
        app.Do("tap Visto");
        Assert.Equal(1, Marcas());
        Behind.BuildMenu(app, "CrearMenuDinamicoRolJefe");
        app.Do("menu Tutoriales");
        Assert.Equal(1, Marcas());
        app.Do("tap Visto");
        Assert.Equal(0, Marcas());
    }

    [Fact]
    public void Community_site_opens_and_the_whatsapp_channel_is_refused_on_a_free_licence()
    {
        var jefe = app.LogInAsJefe("mascom");
        app.Do("menu Comunidad");
        Assert.Contains("[Launcher] open https://sitio-oficial.example", app.Do("tap Visitar"));
        // Item 9 is the WhatsApp channel. On a free licence it only shows the exclusive-access
        // notice and launches nothing.
        string refused = app.Do("tap 9");
        Assert.Contains("Acceso exclusivo", refused);
        Assert.DoesNotContain("[Launcher]", refused);
        app.Do("1");

        // A collector of a free boss inherits the free licence at login (TipoLicenciaAdmin): refused as well.
        var cobrador = app.LogInAsCobrador(jefe.CodigoUsuario, "mascomcob");
        // The collector's record, read through the service, carries the owner's licence type. The
        // test sets PreTipoLicencia to that value itself.
        string tipo = new CobradorService().ObtenerCobrador(new CobradorModel { UsuarioApp = cobrador.UsuarioApp, PasswordApp = Behind.Hash() })
            .GetAwaiter().GetResult().Data.TipoLicenciaAdmin;
        Assert.Equal("gratis", tipo);
        app.Host.Invoke(() => Preferences.Set("PreTipoLicencia", tipo));
        // A collector with no assigned routes is told so on the start page, and the message is
        // answered.
        Assert.Contains("Aún no tienes rutas asignadas", app.Do(""));
        app.Do("1");
        string menu = app.Do("menu");
        Assert.Contains("Tutoriales", menu);
        // The collector's menu keeps Tutoriales but has no referral programme.
        Assert.DoesNotContain("Programa de referidos", menu);
        app.Do("menu Comunidad");
        Assert.Contains("Acceso exclusivo", app.Do("tap 9"));
        app.Do("1");

        // A supervisor's login sets no licence type: the channel opens.
        app.Host.Invoke(() =>
        {
            Preferences.Remove("PreTipoLicencia");
            Preferences.Set("PreRolLogueado", "Supervisor");
            // The supervisor's private menu builder is called by reflection, after the licence
            // type has been removed and the role set.
            typeof(LoginViewModel).GetMethod("CrearMenuDinamicoRolSupervisor", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new LoginViewModel { Rol = "Supervisor" }, null);
        });
        app.Do("");
        if (app.Host.Question is not null) // the start page's "no routes yet", depending on the routes stored by then
            app.Do("1");
        app.Do("menu Comunidad");
        Assert.Contains("[Launcher] open https://whatsapp.com/channel/CHANNEL_ID", app.Do("tap 9"));
    }

    [Fact]
    public void About_shows_the_version_and_its_links_open_support_terms_and_privacy()
    {
        app.LogInAsJefe("masabout");
        app.Do("menu Configuraciones");
        string screen = app.Do("tap Acerca de");
        Assert.Matches(@"Label: Versión de la app\n *\d+\. Label: 1\.0\n", screen);
        var page = Page<AcercaDeView>();
        var commands = app.Host.Invoke(() => ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<View>()
            .SelectMany(v => v is Button b ? new[] { b.Command } : v.GestureRecognizers.OfType<TapGestureRecognizer>().Select(t => t.Command))
            .Where(c => c is not null).ToList());
        // Buttons and tap gestures give three commands, in visual-tree order: support first, then
        // two that open the terms.
        Assert.Equal(3, commands.Count);
        app.Host.Invoke(() => commands[0].Execute(null));
        Assert.Contains("[Launcher] open https://wa.me/573001112233", app.Do(""));
        foreach (var command in commands.Skip(1))
        {
            app.Host.Invoke(() => command.Execute(null));
            Assert.Contains("(TerminosYCondicionesView)", app.Do(""));
            // Each of the two links opens the same terms page, and going back returns to the about
            // screen.
            Assert.Contains("4. Datos personales:", app.Do(""));
            Assert.Contains("(AcercaDeView)", app.Do("back"));
        }
    }

    [Fact]
    public void Map_shows_the_client_pin_and_switches_its_type_and_a_client_without_coordinates_is_refused()
    {
        app.LogInAsJefe("masmapa");
        // The map is opened from the overdue-clients list's command, with a client built in
        // memory.
        var lista = app.Host.Invoke(() => app.Host.MauiContext.Services.GetRequiredService<ListaClientesConCreditosVencidosViewModel>());
        var cliente = new ClienteModel { NombresCliente = "Ana", ApellidosCliente = "Ruiz", DireccionCliente = "Calle 1 # 2-3", Latitud = 4.6097, Longitud = -74.0817 };
        app.Host.Invoke(() => lista.VerEnMapaCommand.Execute(cliente));
        string screen = app.Do("");
        // One client gives one pin, a street map, and a 0.5 km radius around its coordinates.
        Assert.Contains("Map: Street, region 4.6097,-74.0817 radius 0.5 km, 1 pin(s)", screen);
        Assert.Contains("pin: Ana Ruiz | Calle 1 # 2-3 | 4.6097,-74.0817", screen);
        Assert.Contains("Map: Satellite,", app.Do("tap Satélite"));
        Assert.Contains("Map: Hybrid,", app.Do("tap Hibrido"));
        Assert.Contains("Map: Street,", app.Do("tap Calle"));
        app.Do("back");

        // A latitude of 0 counts as no coordinate: the map is refused and MapaView never opens.
        app.Host.Invoke(() => lista.VerEnMapaCommand.Execute(new ClienteModel { NombresCliente = "Luis", Latitud = 0, Longitud = -74.08 }));
        screen = app.Do("");
        Assert.Contains("El cliente aún no tiene marcada su coordenada", screen);
        app.Do("1");
        Assert.DoesNotContain("(MapaView)", app.Do(""));
    }

    [Fact]
    public void Payments_map_from_the_payments_report_pins_each_payment_where_it_was_taken()
    {
        var jefe = app.LogInAsJefe("maspagos");
        string codigo = jefe.CodigoUsuario;
        // The client, the loan and both payments are created through the services, not the
        // screens, each payment carrying its own coordinates.
        int idCliente = new ClienteService().CrearActualizarCliente(new ClienteModel { NombresCliente = "Marta", DireccionCliente = "Cra 7", IdRuta = 1, CodigoUsuarioCreador = codigo, IdCobrador = -1 })
            .GetAwaiter().GetResult().Data.IdCliente;
        int idPrestamo = new PrestamoService().CrearActualizarPrestamo(new PrestamoModel { IdCliente = idCliente, CodigoUsuarioCreador = codigo, IdCobrador = -1, ValorPrestamo = 100000, TotalPagarPrestamo = 120000, FechaPrestamo = DateTime.Today })
            .GetAwaiter().GetResult().Data.IdPrestamo;
        foreach (var (lat, lon) in new[] { (4.611, -74.081), (4.62, -74.09) })
            new PagoService().CrearActualizarPago(new PagoModel { IdPrestamo = idPrestamo, CodigoUsuarioCreador = codigo, IdCobrador = -1, ValorPago = 10000, TipoPago = "Cuota", MetodoPago = "Efectivo", FechaPago = DateTime.Now, FechaCreacion = DateTime.Now, Latitud = lat, Longitud = lon })
                .GetAwaiter().GetResult();
        app.Do("menu Reportes");
        // The payments report lists both payments, and its FontImageSource button opens the
        // payments map.
        Assert.Contains("Item 2 of 2:", app.Do("tap pagos"));
        string screen = app.Do("tap FontImageSource");
        Assert.Contains("(MapaPagosView)", screen);
        Assert.Contains("Map: Street, region 4.62,-74.09 radius 2 km, 2 pin(s)", screen);
        // Each pin shows the client, the amount and where the payment was taken.
        Assert.Matches(@"pin: Marta / .* \| Valor del pago: 10000(,0)? \| 4\.611,-74\.081\n", screen);
        Assert.Contains("Map: Satellite,", app.Do("tap Satélite"));
    }
}
