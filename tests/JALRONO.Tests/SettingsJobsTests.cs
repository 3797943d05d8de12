/*
 * These are end-to-end tests that drive the running app through a text screen for the settings
 * area: the hub, profile, company data and logo, late interest, the pagaré template, and the
 * printer and list options. Each test logs in a fresh account, seeds server data through the app's
 * own services, then types, taps and answers dialogs with app.Do. It checks the result in three
 * places: the returned screen text, the server's JSON sets read from disk, and the host's
 * Preferences. Screen lines are numbered, and the helpers Number and After find an element's
 * number by the text on its line, so tests don't hard-code positions.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using JALRONO.Models;
using JALRONO.Services;
using JALRONO.ViewModels;
using JALRONO.Views;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;

namespace JALRONO.Tests;

/// <summary>Settings jobs: hub, profile, company and logo, late interest, pagaré template, printer and list options.</summary>
[Collection("App")]
public class SettingsJobsTests(AppFixture app)
{
    /// <summary>
    /// The fake server keeps each data set as a JSON file in this folder, plus an outbox folder of
    /// sent mails that the email test reads.
    /// </summary>
    static readonly string ServerDir = Path.Combine(AppFixture.Folder, "server");

    /// <summary>The number of the <paramref name="nth"/> screen line that contains <paramref name="text"/>.</summary>
    static string Number(string screen, string text, int nth = 1) =>
        Regex.Matches(screen, @"^\s*(\d+)\. (.*)$", RegexOptions.Multiline).Where(m => m.Groups[2].Value.Contains(text)).ElementAt(nth - 1).Groups[1].Value;

    /// <summary>The number of the element right after the line that contains <paramref name="label"/>.</summary>
    static string After(string screen, string label) => (int.Parse(Number(screen, label)) + 1).ToString();

    /// <summary>
    /// A set whose file does not exist yet reads as an empty array, so lookups on it give null
    /// instead of throwing.
    /// </summary>
    static JArray Stored(string set) => File.Exists(Path.Combine(ServerDir, set + ".json")) ? JArray.Parse(File.ReadAllText(Path.Combine(ServerDir, set + ".json"))) : new JArray();
    /// <summary>
    /// Returns the first object whose field, read as a string, equals the value, or null when none
    /// matches. Tests use the null case to prove a record was never saved or was deleted.
    /// </summary>
    static JObject? Stored(string set, string field, string value) => Stored(set).OfType<JObject>().FirstOrDefault(o => (string?)o[field] == value);

    /// <summary>Taps the element whose screen line holds <paramref name="text"/> (a Host key is one word).</summary>
    string Tap(string text) => app.Do("tap " + Number(app.Driver.Show(), text));

    /// <summary>
    /// The preference is read on the host's thread. A key that is absent comes back as "(none)",
    /// which lets tests tell a removed key apart from a stored one.
    /// </summary>
    string Pref(string key) => app.Host.Invoke(() => Preferences.Get(key, "(none)"));
    /// <summary>
    /// The cast throws if the current page's BindingContext is not of type T, so call this only
    /// after navigation has reached the expected page.
    /// </summary>
    T Vm<T>() => app.Host.Invoke(() => (T)Shell.Current.CurrentPage.BindingContext);

    /// <summary>Answers every open dialog with its first choice.</summary>
    void Dismiss()
    {
        // Each "1" answers the current dialog with its first choice. The loop keeps going until no
        // question is pending, which also clears dialogs that open one after another.
        while (app.Host.Question != null)
            app.Do("1");
    }

    /// <summary>
    /// The navigation task is started on the host thread and discarded. The empty app.Do that
    /// follows returns the screen text that callers assert on.
    /// </summary>
    string GoTo(string route, Dictionary<string, object>? query = null)
    {
        app.Host.Invoke(() => { _ = query == null ? Shell.Current.GoToAsync(route) : Shell.Current.GoToAsync(route, query); });
        return app.Do("");
    }

    /// <summary>Runs one of the steps LoginViewModel takes after a successful login (it loads the company, the late interest).</summary>
    void LoginStep(string method)
    {
        // The method is looked up by name among non-public instance methods and run on a new
        // LoginViewModel. A wrong name leaves GetMethod null, and the null-forgiving call then
        // throws. Anything the method returns is discarded.
        app.Host.Invoke(() => { _ = typeof(LoginViewModel).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new LoginViewModel(), null); });
        // The empty step returns control to the app after the login step has run, so later steps
        // see what it stored.
        app.Do("");
    }

    /// <summary>The owner's settings record as the login creates it for a new account (same defaults).</summary>
    static void ConfigInicialDeLogin(string codigo, int idCobrador) =>
        new ConfigInicialService().CrearConfigInicial(new ConfigInicialModel
        {
            ImprimirEstadoCuenta = "N", NombreImpresora = JALRONO.Resources.Languages.AppResources.Seleccione_una_impresora___, OcultarClientesPago = "N", VerSoloClientesPaganHoy = "N",
            OmitirSabados = "N", OmitirDomingos = "Y", OcultarClientesSinSaldo = "N", MostrarEmpresaEnTicket = "N", CodigoUsuarioCreador = codigo, IdCobrador = idCobrador
        }).GetAwaiter().GetResult();

    /// <summary>Opens Configuraciones from the Shell menu, then the row named <paramref name="row"/> if any.</summary>
    string Hub(string row = "")
    {
        // The menu command opens the hub. With no row given, the hub's own screen text is returned
        // unchanged.
        string hub = app.Do("menu Configuraciones");
        return row == "" ? hub : Tap(row);
    }

    // ── Settings hub ──────────────────────────────────────────────────────────────────────────────

    [Fact]
    public void Hub_rows_open_their_pages_for_the_owner()
    {
        // Only the owner gets all six rows, so the test logs in as the owner.
        app.LogInAsJefe("cfghub");
        Hub();
        // For each pair, tapping the row must show the named page, and going back must land on the
        // hub again, so that the next row is tapped from the same screen.
        foreach (var (row, page) in new[] { ("Perfil", nameof(PerfilView)), ("Seguridad", nameof(RestaurarContraView)), ("Mi empresa", nameof(EmpresaView)),
            ("Intereses de mora", nameof(PorcentajeInteresMoraView)), ("Documentos", nameof(DocumentosView)), ("Acerca de", nameof(AcercaDeView)) })
        {
            Assert.Contains($"({page})", Tap(row));
            Assert.Contains("(ConfiguracionView)", app.Do("back"));
        }
    }

    [Fact]
    public void Collector_hub_hides_the_owner_rows_and_documents_are_refused()
    {
        // The collector is created under the owner's code, so the owner account has to exist
        // first.
        var jefe = app.LogInAsJefe("cfghubjefe");
        app.LogInAsCobrador(jefe.CodigoUsuario, "cfghubcob");
        // Any dialogs shown after the collector's login are cleared before the hub is opened.
        Dismiss();
        string hub = Hub();
        foreach (var row in new[] { "Impresora térmica", "Intereses de mora", "Acerca de" })
            Assert.Contains(row, hub);
        foreach (var row in new[] { "Perfil", "Seguridad", "Mi empresa", "Documentos" })
            Assert.DoesNotContain("Label: " + row + "\n", hub);
        // The hidden row cannot be tapped, so the documents command is run directly on the hub's
        // view model to show that the permission check is in the command itself.
        app.Host.Invoke(() => { _ = Vm<ConfiguracionViewModel>().IrDocumentosCommand.ExecuteAsync(null); });
        Assert.Contains("No tienes permiso", app.Do(""));
        // Answering the refusal leaves the collector on the hub.
        Assert.Contains("(ConfiguracionView)", app.Do("1"));
    }

    // ── Profile ───────────────────────────────────────────────────────────────────────────────────

    [Fact]
    public void Profile_loads_the_server_fields_on_start_and_saves_an_edit()
    {
        var jefe = app.LogInAsJefe("cfgperfil");
        // The profile is written through the service before the page opens, so the later screen
        // checks prove the page loads these server values when it starts.
        new UsuarioService().ActualizarPerfil(new ActualizarPerfilModel
        {
            IdUsuario = jefe.IdUsuario, CodigoUsuario = jefe.CodigoUsuario, TitularCuenta = "Ana Pérez", NumeroContacto = "3001112222", FechaNacimiento = "1985-05-20"
        }).GetAwaiter().GetResult();

        string screen = Hub("Perfil");
        // The name field starts disabled and only becomes editable after Editar is tapped.
        Assert.Contains("Entry: Ana Pérez (disabled)", screen);
        Assert.Contains("DatePicker: 1985-05-20", screen);
        Assert.Contains("Gratis", screen);
        screen = app.Do("tap Editar");
        // After returns the number of the element that follows the "Teléfono" label, which is its
        // entry.
        app.Do($"type {After(screen, "Label: Teléfono")} 3209998888");
        screen = Tap("Guardar cambios");
        Assert.Contains("Perfil actualizado", screen);
        app.Do("1");
        // The null-forgiving operator makes the test fail at the next line if the user record is
        // missing.
        var u = Stored("usuarios", "NombreUsuario", "cfgperfil")!;
        Assert.Equal("3209998888", (string?)u["NumeroContacto"]);
        Assert.Equal("Ana Pérez", (string?)u["TitularCuenta"]);
    }

    [Fact]
    public void Profile_user_name_rules_empty_short_taken_and_cancel()
    {
        // A second account is created first so that its name counts as already taken in the third
        // case below.
        app.LogInAsJefe("cfgotro");
        app.LogInAsJefe("cfgnombre");
        Hub("Perfil");
        string screen = app.Do("tap Editar");
        string usuario = After(screen, "Label: Usuario");
        // Three names are tried in the same field: empty, four characters (under the
        // five-character minimum), and a name already in use. Each must raise its own alert.
        foreach (var (nombre, alerta) in new[] { ("", "no puede quedar vacío"), ("abc", "mínimo 5 caracteres"), ("cfgotro", "ya se encuentra registrado") })
        {
            app.Do($"type {usuario} {nombre}");
            Assert.Contains(alerta, Tap("Guardar cambios"));
            app.Do("1");
        }
        // The record is found by email, so the assertion proves that none of the rejected names
        // was saved as the user name.
        Assert.Equal("cfgnombre", (string?)Stored("usuarios", "Email", "cfgnombre@example.com")!["NombreUsuario"]);
        // Cancel leaves edit mode and shows the stored name in the disabled field again.
        Assert.Contains("Entry: cfgnombre (disabled)", app.Do("tap Cancelar"));
    }

    [Fact]
    public void Email_changes_with_the_code_from_the_outbox_after_the_owner_password()
    {
        var jefe = app.LogInAsJefe("cfgcorreo");
        string screen = Hub("Perfil");
        // The second "Button: Editar" on the profile belongs to the email section. The first one
        // edits the profile fields.
        screen = app.Do($"tap {Number(screen, "Button: Editar", 2)}");
        string nuevo = After(screen, "Label: Nuevo correo");
        // This address is refused with the message below while the lower-case address later is
        // accepted.
        app.Do($"type {nuevo} Mayus@Example.com");
        Assert.Contains("correo electrónico válido", Tap("Solicitar cambio"));
        app.Do("1");
        app.Do($"type {nuevo} cfgcorreo.nuevo@example.com");
        // A valid address triggers a password prompt. A wrong password is refused, and the request
        // has to be made again.
        Assert.Contains("PROMPT", Tap("Solicitar cambio"));
        Assert.Contains("no es correcta", app.Do("Mala123"));
        app.Do("1");
        Tap("Solicitar cambio");
        // With the owner's password the code is sent, and the app asks the user to check their
        // mail.
        Assert.Contains("Revisa tu correo", app.Do(Behind.Clave));
        screen = app.Do("1");

        // Mails are plain-text files whose first line holds the recipient. The last one addressed
        // to the new email carries the current code.
        string mail = Directory.GetFiles(Path.Combine(ServerDir, "outbox")).Select(File.ReadAllText).Last(m => m.StartsWith("To: cfgcorreo.nuevo@example.com"));
        // The code is the first stand-alone four-digit group in the mail.
        string codigo = Regex.Match(mail, @"\b\d{4}\b").Value;
        string campo = After(screen, "Label: Ingresa el código de 4 dígitos que enviamos a cfgcorreo.nuevo@example.com");
        // A wrong code is sent first. It is chosen to differ from the real one: when the real code
        // is "0000", "1111" is sent instead.
        app.Do($"type {campo} {(codigo == "0000" ? "1111" : "0000")}");
        Assert.Contains("El código no es válido", Tap("Verificar código"));
        app.Do("1");
        app.Do($"type {campo} {codigo}");
        Assert.Contains("Correo actualizado", Tap("Verificar código"));
        app.Do("1");

        // A verified change updates both the stored email preference and the server record, while
        // the user keeps the same CodigoUsuario.
        Assert.Equal("cfgcorreo.nuevo@example.com", Pref("PreEmailActual"));
        var u = Stored("usuarios", "NombreUsuario", "cfgcorreo")!;
        Assert.Equal("cfgcorreo.nuevo@example.com", (string?)u["Email"]);
        Assert.Equal(jefe.CodigoUsuario, (string?)u["CodigoUsuario"]);
    }

    [Fact]
    public void Delete_account_asks_the_owner_password_then_ends_the_session()
    {
        string codigo = app.LogInAsJefe("cfgborrar").CodigoUsuario;
        // A route and an expense are seeded under the account so the test can check that deleting
        // the account also removes them.
        new RutaService().CrearActualizarRuta(new RutaModel { NombreRuta = "Ruta cfgborrar", CodigoUsuarioCreador = codigo }).GetAwaiter().GetResult();
        new GastoService().CrearActualizarGasto(new GastoModel { ValorGasto = 100, FechaGasto = DateTime.Today, CodigoUsuarioCreador = codigo }).GetAwaiter().GetResult();
        Hub("Perfil");
        Tap("Eliminar mi cuenta");
        // A wrong password at the prompt is refused, and the account is still on the server
        // afterward.
        Assert.Contains("no es correcta", app.Do("Mala123"));
        app.Do("1");
        Assert.NotNull(Stored("usuarios", "NombreUsuario", "cfgborrar"));

        Tap("Eliminar mi cuenta");
        // The owner's password confirms the deletion. Answering the alert then leads to the login
        // page.
        Assert.Contains("Cuenta eliminada", app.Do(Behind.Clave));
        Assert.Contains("(LoginView)", app.Do("1"));
        Assert.Null(Stored("usuarios", "NombreUsuario", "cfgborrar"));
        // The account's data goes with it.
        Assert.Null(Stored("rutas", "CodigoUsuarioCreador", codigo));
        Assert.Null(Stored("gastos", "CodigoUsuarioCreador", codigo));
        // The session is fully ended: the logged-in code preference is gone, and the stored owner
        // password is cleared from SecureStorage.
        Assert.Equal("(none)", Pref("PreCodUsuarioLogueado"));
        Assert.Null(app.Host.Invoke(() => SecureStorage.Default.GetAsync("PrePasswordJefeLogueado").GetAwaiter().GetResult()));
    }

    // ── Company ───────────────────────────────────────────────────────────────────────────────────

    [Fact]
    public void Company_data_is_saved_to_the_server_and_the_statement_preferences()
    {
        var jefe = app.LogInAsJefe("cfgempresa");
        // The login's company step runs before the page opens, so the page starts from what a real
        // login would have loaded.
        LoginStep("ObtenerDatosDeEmpresa");
        string screen = Hub("Mi empresa");
        app.Do($"type {After(screen, "Label: Nombre")} Créditos Ana");
        app.Do($"type {After(screen, "Label: Teléfono")} 6011234");
        // The first switch on the page is the option to show the company on the statement. It is
        // stored as "Y" below.
        app.Do($"tick {Number(screen, "Switch")}");
        // Name and phone alone are refused because the address is required.
        Assert.Contains("dirección de la empresa", app.Do("tap Guardar"));
        app.Do("1");
        app.Do($"type {After(screen, "Label: Dirección")} Calle 1 # 2-3");
        Assert.Contains("guardaron correctamente", app.Do("tap Guardar"));
        app.Do("1");

        var e = Stored("empresas", "CodigoUsuarioCreador", jefe.CodigoUsuario)!;
        Assert.Equal("Créditos Ana", (string?)e["NombreEmpresa"]);
        Assert.Equal("Calle 1 # 2-3", (string?)e["DireccionEmpresa"]);
        Assert.Equal("Y", (string?)e["MostrarEmpresaEnEstadoCuenta"]);
        // A save writes the company fields to preferences as well as to the server, and the
        // statement reads them from there.
        foreach (var (key, value) in new[] { ("PreNombreEmpresa", "Créditos Ana"), ("PreDireccionEmpresa", "Calle 1 # 2-3"), ("PreTelefonoEmpresa", "6011234"), ("PreMostrarEmpresaEnEstadoCuenta", "Y") })
            Assert.Equal(value, Pref(key));
        // A second save asks first.
        Assert.Contains("deseas modificar", Tap("Guardar cambios"));
        app.Do("2");
    }

    [Fact]
    public void Header_colour_from_the_server_is_shown_and_reset_to_the_default_on_save()
    {
        var jefe = app.LogInAsJefe("cfgcolor");
        // A company with a custom header colour is seeded on the server before the page opens.
        new EmpresaService().CrearActualizarEmpresa(new EmpresaModel
        {
            NombreEmpresa = "Color SAS", DireccionEmpresa = "Av 1", MostrarEmpresaEnEstadoCuenta = "N", ColorEncabezadoEstadoCuenta = "#112233", CodigoUsuarioCreador = jefe.CodigoUsuario
        }).GetAwaiter().GetResult();
        Hub("Mi empresa");
        // The colour loads both into the view model and into the preference.
        Assert.Equal("#112233", Vm<EmpresaViewModel>().ColorEncabezadoEstadoCuenta.ToHex());
        Assert.Equal("#112233", Pref("PreColorEncabezadoEstadoCuenta"));
        // Resetting and then saving stores the default colour on the server and in the preference.
        // Dismiss clears any dialogs left after the save.
        Tap("Restablecer color");
        Tap("Guardar cambios");
        app.Do("1");
        Dismiss();
        Assert.Equal("#0A8754", (string?)Stored("empresas", "CodigoUsuarioCreador", jefe.CodigoUsuario)!["ColorEncabezadoEstadoCuenta"]);
        Assert.Equal("#0A8754", Pref("PreColorEncabezadoEstadoCuenta"));
    }

    [Fact]
    public void Statement_logo_is_picked_within_3_MB_uploaded_on_save_and_removed()
    {
        var jefe = app.LogInAsJefe("cfglogo");
        LoginStep("ObtenerDatosDeEmpresa");
        string folder = Directory.CreateTempSubdirectory("cfglogo").FullName;
        string grande = Path.Combine(folder, "grande.png"), logo = Path.Combine(folder, "logo.png");
        // The file is one byte over 3 MB of zeros. It is refused for its size, so its content
        // never matters.
        File.WriteAllBytes(grande, new byte[3 * 1024 * 1024 + 1]);
        // The valid logo is a blank 800 by 400 bitmap encoded as PNG.
        using (var bmp = new SkiaSharp.SKBitmap(800, 400))
        using (var png = SkiaSharp.SKImage.FromBitmap(bmp).Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            File.WriteAllBytes(logo, png.ToArray());

        string screen = Hub("Mi empresa");
        app.Do($"type {After(screen, "Label: Nombre")} Logo SAS");
        app.Do($"type {After(screen, "Label: Dirección")} Cra 2");
        // The picker asks for a file path, and the next app.Do answers it.
        Assert.Contains("FILE:", Tap("Seleccionar logo"));
        Assert.Contains("no debe superar los 3 MB", app.Do(grande));
        app.Do("1");
        // After the size refusal, no custom logo is set.
        Assert.False(Vm<EmpresaViewModel>().TieneLogoEmpresaPersonalizado);
        Tap("Seleccionar logo");
        Assert.Contains("Imagen seleccionada correctamente", app.Do(logo));
        app.Do("1");
        // The logo is uploaded only when the company is saved, not when it is picked.
        Assert.Contains("logo de la empresa también fue subido", app.Do("tap Guardar"));
        app.Do("1");

        string url = (string)Stored("empresas", "CodigoUsuarioCreador", jefe.CodigoUsuario)!["LogoEmpresa"]!;
        // The preference holds the server URL followed by a "?v=" query, so the stored value
        // starts with the URL.
        Assert.StartsWith(url + "?v=", Pref("PreRutaLogoEmpresaEstadoCuenta"));
        using (var http = new HttpClient())
        using (var served = SkiaSharp.SKBitmap.Decode(http.GetByteArrayAsync(url).GetAwaiter().GetResult()))
            Assert.Equal((500, 250), (served.Width, served.Height));

        // Removal is confirmed with "1", and the next "1" closes the success alert, which leaves
        // the page showing no custom logo.
        Assert.Contains("quitar el logo", Tap("Quitar logo"));
        Assert.Contains("eliminado correctamente", app.Do("1"));
        Assert.Contains("Sin logo personalizado", app.Do("1"));
        // After removal the server record holds an empty logo, the preference is gone, and the old
        // URL returns 404.
        Assert.Equal("", (string?)Stored("empresas", "CodigoUsuarioCreador", jefe.CodigoUsuario)!["LogoEmpresa"]);
        Assert.Equal("(none)", Pref("PreRutaLogoEmpresaEstadoCuenta"));
        using (var http = new HttpClient())
            Assert.Equal(System.Net.HttpStatusCode.NotFound, http.GetAsync(url).GetAwaiter().GetResult().StatusCode);
    }

    // ── Late-payment interest ─────────────────────────────────────────────────────────────────────

    [Fact]
    public void Late_interest_is_saved_and_read_back_as_the_login_stores_it()
    {
        var jefe = app.LogInAsJefe("cfgmora");
        // First login of a new account: the login creates the record with 0 and stores the text "0".
        LoginStep("ObtenerInteresPorAtraso");
        string screen = Hub("Intereses de mora");
        string campo = Number(screen, "Entry");
        Assert.Contains($"{campo}. Entry [0]: 0\n", screen);

        // The value is typed with a decimal comma. It is stored on the server as the number 5.5.
        app.Do($"type {campo} 5,5");
        Assert.Contains("guardado correctamente", app.Do("tap Guardar"));
        app.Do("1");
        Assert.Equal(5.5m, (decimal)Stored("configGeneral", "CodigoUsuarioCreador", jefe.CodigoUsuario)!["InteresPorAtraso"]!);

        // The preference is removed and then the login step runs again, which shows that the step
        // rebuilds it from the server as the text "5,5".
        app.Host.Invoke(() => Preferences.Remove("PrePorcentajeInteresPorAtraso"));
        LoginStep("ObtenerInteresPorAtraso");
        Assert.Equal("5,5", Pref("PrePorcentajeInteresPorAtraso"));
        app.Do("back");
        // Reopening the page shows the value read back from the preference.
        Assert.Contains("Entry [0]: 5,5", Tap("Intereses de mora"));
    }

    [Fact]
    public void Late_interest_empty_or_not_a_number_is_not_saved()
    {
        var jefe = app.LogInAsJefe("cfgmoramal");
        string campo = Number(Hub("Intereses de mora"), "Entry");
        // An empty entry gets its own message. Text that is not a number ends in the generic
        // error.
        app.Do($"type {campo} ");
        Assert.Contains("Debes ingresar el porcentaje", app.Do("tap Guardar"));
        app.Do("1");
        app.Do($"type {campo} abc");
        Assert.Contains("error inesperado", app.Do("tap Guardar"));
        app.Do("1");
        // Neither attempt creates a configuration record for the account.
        Assert.Null(Stored("configGeneral", "CodigoUsuarioCreador", jefe.CodigoUsuario));
    }

    // ── Pagaré template ───────────────────────────────────────────────────────────────────────────

    [Fact]
    public void Pagare_template_is_edited_with_variables_saved_and_used_by_a_loan_pagare()
    {
        var jefe = app.LogInAsJefe("cfgpagare");
        // The company data seeded here is what the pagaré's company variables are filled from once
        // the login step has loaded it.
        new EmpresaService().CrearActualizarEmpresa(new EmpresaModel
        {
            NombreEmpresa = "Pagarés Ana", DireccionEmpresa = "Av 10 # 20-30", TelefonoEmpresa = "6017654", CodigoUsuarioCreador = jefe.CodigoUsuario
        }).GetAwaiter().GetResult();
        LoginStep("ObtenerDatosDeEmpresa");
        var cliente = ClienteConCredito(jefe.CodigoUsuario, out int idPrestamo);
        GoTo(nameof(ListaPrestamosView), new() { ["miCliente"] = cliente });
        // Before a template exists, asking for a loan's pagaré is refused with an alert.
        Assert.Contains("No hay una plantilla de pagaré configurada", Tap("Generar pagaré PDF"));
        app.Do("1");

        Hub("Documentos");
        string screen = app.Do("tap Pagaré");
        // The editor opens with the base template text.
        Assert.Contains("Editor: PAGARÉ", screen);
        // Inside the interpolated string, double braces produce single braces, so the editor
        // receives literal {NAME} variables.
        app.Do($"type {Number(screen, "Editor")} Yo, {{NOMBRE_CLIENTE}}, pagaré a {{NOMBRE_EMPRESA}} ({{DIRECCION_EMPRESA}}) la suma de {{TOTAL_PAGAR}}. Firma:");
        // Tapping a variable button appends its token right at the end of the text, with no space
        // added, as the next assertion shows.
        screen = app.Do("tap {NOMBRE_CLIENTE}");
        Assert.Contains("la suma de {TOTAL_PAGAR}. Firma:{NOMBRE_CLIENTE}\n", screen);
        Assert.Contains("Plantilla guardada", app.Do("tap Guardar"));
        app.Do("1");
        string plantilla = (string)Stored("empresas", "CodigoUsuarioCreador", jefe.CodigoUsuario)!["PlantillaPagare"]!;
        Assert.EndsWith("Firma:{NOMBRE_CLIENTE}", plantilla);
        app.Do("back");
        // Reopening the editor shows the template exactly as the server stores it.
        Assert.Contains("Editor: " + plantilla, app.Do("tap Pagaré"));

        GoTo(nameof(ListaPrestamosView), new() { ["miCliente"] = cliente });
        Tap("Generar pagaré PDF");
        // The PDF is written to the host's cache folder under a name that includes the loan id.
        using var pdf = PdfDocument.Open(Path.Combine(app.Host.CacheDirectory, $"Pagare_{idPrestamo}.pdf"));
        // The words are joined with single spaces, so the assertions compare text without the
        // PDF's own layout spacing.
        string text = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        Assert.Contains("Yo, Luis Gómez, pagaré a Pagarés Ana (Av 10 # 20-30) la suma de", text);
        // The total of 1.200.000 also appears written out in words.
        Assert.Contains("(un millón doscientos mil)", text);
        Assert.EndsWith("Firma:Luis Gómez", text);
    }

    [Fact]
    public void Pagare_template_empty_is_refused_and_the_base_text_restored_only_on_confirm()
    {
        app.LogInAsJefe("cfgbase");
        Hub("Documentos");
        string editor = Number(app.Do("tap Pagaré"), "Editor");
        // An empty template is refused when saving.
        app.Do($"type {editor} ");
        Assert.Contains("no puede estar vacía", app.Do("tap Guardar"));
        app.Do("1");
        app.Do($"type {editor} Texto propio");
        Tap("Restaurar plantilla base");
        // Answering "2" to the restore question keeps the user's own text.
        Assert.Contains("Editor: Texto propio\n", app.Do("2"));
        Tap("Restaurar plantilla base");
        // Answering "1" restores the base text. Closing the alert then shows the editor starting
        // with the base heading again.
        Assert.Contains("plantilla base fue restaurada", app.Do("1"));
        Assert.Contains("Editor: PAGARÉ", app.Do("1"));
    }

    ClienteModel ClienteConCredito(string codigo, out int idPrestamo)
    {
        new RutaService().CrearActualizarRuta(new RutaModel { NombreRuta = "Centro", CodigoUsuarioCreador = codigo }).GetAwaiter().GetResult();
        // The last route returned for the owner is taken as the one just created.
        var ruta = new RutaService().ObtenerRutasPorCodigoUsuarioCreador(codigo).GetAwaiter().GetResult().Data.Last();
        var cliente = new ClienteModel
        {
            NombresCliente = "Luis", ApellidosCliente = "Gómez", NumDocCliente = "80123", DireccionCliente = "Cra 5 # 6-7", NumeroContactoCliente = "3105550000",
            IdRuta = ruta.IdRuta, CodigoUsuarioCreador = codigo
        };
        // The client's id is taken from the server's response, so the returned model can be passed
        // to pages that need a saved client.
        cliente.IdCliente = new ClienteService().CrearActualizarCliente(cliente).GetAwaiter().GetResult().Data.IdCliente;
        // The loan is 1.000.000 at 20%, which gives a total of 1.200.000, paid as 30 daily
        // instalments of 40.000 (30 × 40.000 = 1.200.000).
        idPrestamo = new PrestamoService().CrearActualizarPrestamo(new PrestamoModel
        {
            IdCliente = cliente.IdCliente, ModalidadPrestamo = "Diario", FechaPrestamo = DateTime.Today, ValorPrestamo = 1000000, Interes = 20, CantidadCuotasPrestamo = 30,
            CuotaPrestamo = 40000, TotalPagarPrestamo = 1200000, TipoCobro = "Diario", CodigoUsuarioCreador = codigo, FechaVencimiento = DateTime.Today.AddDays(30)
        }).GetAwaiter().GetResult().Data.IdPrestamo;
        return cliente;
    }

    // ── Printer and client-list options ───────────────────────────────────────────────────────────

    [Fact]
    public void Printer_and_list_options_are_saved_read_back_and_end_the_session_then_quotes_and_tickets_print()
    {
        var jefe = app.LogInAsJefe("cfgimpresora");
        // The owner's settings record is created with the same defaults a login uses, with
        // collector id 0.
        ConfigInicialDeLogin(jefe.CodigoUsuario, 0);
        string screen = Hub("Impresora térmica");
        Assert.Contains("Label: Seleccione una impresora...", screen);
        // The Bluetooth search lists the host's printer, which is then chosen in the picker.
        Assert.Contains("Host printer", Tap("Buscar impresoras Bluetooth"));
        app.Do($"pick {Number(screen, "Picker")} Host printer");
        // Each option's switch is two element numbers after the line with the option's label.
        app.Do($"tick {int.Parse(Number(screen, "Incluir datos de la empresa")) + 2}");
        app.Do($"tick {int.Parse(Number(screen, "Mostrar solo los clientes que pagan hoy")) + 2}");
        app.Do($"tick {int.Parse(Number(screen, "Omitir domingos")) + 2}");
        // Saving warns that the session will end. Answering "2" cancels and stays on the page, and
        // answering "1" on the second try saves and goes to login.
        Assert.Contains("Se cerrará la sesión", Tap("Guardar cambios"));
        Assert.Contains("(ConfiguracionesView)", app.Do("2"));
        Tap("Guardar cambios");
        Assert.Contains("Configuración actualizada", app.Do("1"));
        Assert.Contains("(LoginView)", app.Do("1"));
        Assert.Equal("(none)", Pref("PreCodUsuarioLogueado"));

        var c = Stored("configInicial", "CodigoUsuarioCreador", jefe.CodigoUsuario)!;
        // Three switches were ticked, so each flips its default: company on ticket N to Y, only
        // clients paying today N to Y, and skip Sundays Y to N. The option to hide paying clients
        // was not touched and stays N.
        Assert.Equal(("Host printer", "Y", "Y", "N", "N"), ((string?)c["NombreImpresora"], (string?)c["MostrarEmpresaEnTicket"], (string?)c["VerSoloClientesPaganHoy"], (string?)c["OmitirDomingos"], (string?)c["OcultarClientesPago"]));
        Assert.Equal(0, (int)c["IdCobrador"]!);

        app.LogInAsJefe("cfgimpresora");
        screen = GoTo(nameof(ConfiguracionesView));
        Assert.Contains("Label: Host printer", screen);
        // After logging in again, the page shows the stored printer and the switch states read
        // back from the record.
        Assert.Contains($"{int.Parse(Number(screen, "Incluir datos de la empresa")) + 2}. Switch: on", screen);
        Assert.Contains($"{int.Parse(Number(screen, "Omitir domingos")) + 2}. Switch: off", screen);

        // The login reads the stored printer back into PreNombreImpresora; quotes and tickets print on it.
        app.Host.Invoke(() => Preferences.Set("PreNombreImpresora", (string?)c["NombreImpresora"]));
        // The host reports each print as a line naming the printer and the output file. The helper
        // reads that file.
        string Impreso(string said) => File.ReadAllText(Regex.Match(said, @"\[Printer\] Host printer: printed to (\S+)").Groups[1].Value);
        GoTo("PrestamoView", new() { ["miCliente"] = ClienteConCredito(jefe.CodigoUsuario, out _) });
        // The quote is weekly: 100.000 at 10% gives 110.000 to pay, in 8 instalments of 13.750.
        foreach (var command in new[] { "pick [Tipo Cobro semanal", "type [Valor 100000", "type [Cantidad 8", "type [Interés 10" })
            app.Do(command);
        Assert.Contains("Total a pagar: $ 110.000,00.", Impreso(app.Do("tap Imprimir")));
        app.Do("tap Guardar");
        Dismiss();
        app.Do("tap Registrar");
        // After the loan is saved, one registered instalment of 13.750 takes the balance from
        // 110.000 to 96.250.
        Assert.Contains("Su nuevo saldo es $ 96.250,00.", Impreso(app.Do("tap ticket")));
    }

    [Fact]
    public void Collector_options_hide_the_general_settings_and_missing_settings_are_reported()
    {
        var jefe = app.LogInAsJefe("cfgopcjefe");
        string screen = GoTo(nameof(ConfiguracionesView));
        // An owner who has no settings record yet gets a "not found" alert on the options page.
        Assert.Contains("No se encontraron registros", screen);
        app.Do("1");
        var cobrador = app.LogInAsCobrador(jefe.CodigoUsuario, "cfgopccob");
        Dismiss();
        // The collector's record is keyed by the owner's code and the collector's id.
        ConfigInicialDeLogin(jefe.CodigoUsuario, cobrador.IdCobrador);
        screen = GoTo(nameof(ConfiguracionesView));
        Assert.Contains("Guardar cambios", screen);
        Assert.DoesNotContain("Intereses de mora", screen);
        // For a collector the general options are hidden, both on screen and in the view model's
        // flag.
        Assert.False(Vm<ConfiguracionesViewModel>().IsVisibleOpcionesGenerales);
        app.Do($"tick {int.Parse(Number(screen, "Ocultar clientes sin saldo")) + 2}");
        Tap("Guardar cambios");
        app.Do("1");
        Dismiss();
        // Single finds the one record for this collector, and that record must have the ticked
        // option saved as "Y".
        Assert.Equal("Y", (string?)Stored("configInicial").OfType<JObject>().Single(o => (int)o["IdCobrador"]! == cobrador.IdCobrador)["OcultarClientesSinSaldo"]);
    }
}
