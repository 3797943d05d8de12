/*
 * Drives the login screen and the account screens through the app fixture's text commands (type,
 * tap, pick, tick, menu, back, and "1" or "2" to answer an alert) and checks the returned screen
 * text, the Preferences and SecureStorage keys, and the accounts read back through the services.
 * Helpers at the end open a fresh login screen, fill the login and registration forms, poll for
 * text that appears on a timer, and create owners and supervisors straight through the services.
 * All tests share the "App" collection, so xUnit runs them one at a time against the same host and
 * data. Each test uses its own user names, so no test depends on the order of the others.
 */
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Services;
using JALRONO.ViewModels;
using JALRONO.Views;

namespace JALRONO.Tests;

/// <summary>
/// Account jobs: register, log in by role, saved password, terms, password recovery, change
/// password, logout and the login screen's links, through the login screen on the Host against the Server stand-in.
/// </summary>
[Collection("App")]
public class AccountJobsTests(AppFixture app)
{
    /// <summary>
    /// Passes the registration's password checks. The helpers store it through Behind.Hash, so
    /// every account made here logs in with this text.
    /// </summary>
    const string Clave = "Secreta#1";

    [Fact]
    public void Register_creates_a_free_owner_account_and_returns_to_the_login_screen()
    {
        // OpenLogin also accepts the terms, so the Regístrate tap is not stopped by them.
        OpenLogin();
        string alert = Register("reg6ok", Clave, Clave, "reg6ok@example.com", "reg6ok@example.com");
        Assert.Contains("Registro exitoso", alert);
        Assert.Contains("reg6ok", alert);
        Assert.Contains("licencia es gratuita", alert);
        // Answering the success alert leaves registration and shows the login screen again.
        Assert.Contains("(LoginView)", app.Do("1"));
        var u = Usuario("reg6ok", Clave);
        // Compared as one tuple. The account code is the e-mail itself, and a new account gets the
        // free licence, access "Y" and AccesoRutaX 0.
        Assert.Equal(("reg6ok@example.com", "reg6ok@example.com", "gratis", "Y", 0), (u.Email, u.CodigoUsuario, u.TipoLicencia, u.TieneAcceso, u.AccesoRutaX));
        Assert.Equal(DateTime.Today, u.FechaCorte.Date);
        // The plain password is not kept for an account made in the app. Crear below, which fills
        // it, makes accounts of a different kind.
        Assert.Null(u.PasswordPlano);
    }

    [Fact]
    public void Register_refuses_what_its_checks_catch_and_a_taken_name_or_e_mail_and_is_closed_when_message_one_says_so()
    {
        OpenLogin();
        // The registered account gives the name and e-mail that the last two cases must find
        // taken.
        Assert.Contains("Registro exitoso", Register("reg6dup", Clave, Clave, "reg6dup@example.com", "reg6dup@example.com"));
        app.Do("1");
        // Each case is the five form fields in Register's order and a text the alert must contain.
        // The checks run in form order, and each case breaks only its own field.
        foreach (var (campos, texto) in new[]
        {
            (new[] { "", Clave, Clave, "a@example.com", "a@example.com" }, "Debes ingresar el usuario"),
            (new[] { "reg6", Clave, Clave, "a@example.com", "a@example.com" }, "mínimo 5 caracteres"),
            (new[] { "reg6bad", "secreta1", "secreta1", "a@example.com", "a@example.com" }, "Por lo menos una letra mayúscula"),
            (new[] { "reg6bad", Clave, "Secreta#2", "a@example.com", "a@example.com" }, "Las contraseñas deben ser iguales"),
            (new[] { "reg6bad", Clave, Clave, "a@example", "a@example" }, "correo válido"),
            (new[] { "reg6bad", Clave, Clave, "a@example.com", "b@example.com" }, "Los correos electrónicos deben ser iguales"),
            (new[] { "REG6DUP", Clave, Clave, "otro6@example.com", "otro6@example.com" }, "El nombre de usuario ya se encuentra registrado"),
            (new[] { "reg6otro", Clave, Clave, "reg6dup@example.com", "reg6dup@example.com" }, "El correo electrónico ya se encuentra registrado"),
        })
        {
            Assert.Contains(texto, Register(campos[0], campos[1], campos[2], campos[3], campos[4]));
            // After a refused form the registration screen stays, and back returns to the login
            // screen so that the next Register can open it again.
            Assert.Contains("(RegistroView)", app.Do("1"));
            app.Do("back");
        }
        // The taken-e-mail case must not have created reg6otro: reading it back with its password
        // gives no data.
        Assert.Null(new UsuarioService().ObtenerUsuario(new UsuarioModel { NombreUsuario = "reg6otro", Password = Behind.Hash(Clave) }).Result.Data);

        // Message 1 closes registration: the login screen stays.
        app.Host.Invoke(() => Preferences.Set("PrePermiteRegistros", "N"));
        // The alert comes from the Regístrate tap itself, before any form is shown.
        Assert.Contains("no estamos permitiendo nuevos registros", app.Do("tap Regístrate"));
        Assert.Contains("(LoginView)", app.Do("1"));
    }

    [Fact]
    public void A_referral_code_is_checked_while_typed_and_kept_with_the_new_account()
    {
        var padrino = app.LogInAsJefe("ref6padre");
        var usuarios = new UsuarioService();
        // The owner accepts the referral terms (version "1") before ObtenerMisReferidos is read,
        // and that read supplies the code used below.
        usuarios.AceptarTerminosReferidos(new AceptarTerminosReferidosModel { IdUsuario = padrino.IdUsuario, CodigoUsuario = padrino.CodigoUsuario, Version = "1" }).Wait();
        string codigo = usuarios.ObtenerMisReferidos(padrino.IdUsuario, padrino.CodigoUsuario).Result!.Data.Codigo!;

        OpenLogin();
        app.Do("tap Regístrate");
        // Entry 22 of the registration form is the referral box. A code that does not exist is
        // reported as not valid.
        app.Do("type 22 NOEXISTE");
        // The check runs on a timer while typing, so the screen is polled with Until rather than
        // read once.
        Assert.Contains("Código no válido", Until("Código no válido"));
        // The code is typed in lower case and is still accepted. The account later holds it in its
        // original case.
        app.Do("type 22 " + codigo.ToLowerInvariant());
        Assert.Contains("Código válido", Until("Código válido"));
        // open: false, because the registration screen is already showing from the typing above.
        Assert.Contains("Registro exitoso", Register("ref6hijo", Clave, Clave, "ref6hijo@example.com", "ref6hijo@example.com", open: false));
        app.Do("1");
        Assert.Equal(codigo, Usuario("ref6hijo", Clave).CodigoReferido);
    }

    [Fact]
    public void Terms_must_be_accepted_first_and_are_accepted_on_their_page()
    {
        OpenLogin(terminos: false);
        // Without accepted terms, login stops at this alert before any other check.
        Assert.Contains("Debes aceptar los términos y condiciones", app.Do("tap Iniciar"));
        app.Do("1");
        Assert.Contains("(TerminosYCondicionesView)", app.Do("tap Términos"));
        Assert.Contains("CheckBox: [x]", app.Do("tick CheckBox"));
        // Ticking the terms box writes TerminosAceptados straight away, without a save step.
        Assert.True(app.Host.Invoke(() => Preferences.Get("TerminosAceptados", false)));
        Assert.Contains("(LoginView)", app.Do("back"));
        // Past the terms, the next check speaks: user and password are required.
        Assert.Contains("Debes ingresar usuario y contraseña", app.Do("tap Iniciar"));
        app.Do("1");
        app.Do("tap Términos");
        // A second tick clears the preference again. The tick after it leaves the terms accepted
        // when the test ends.
        app.Do("tick CheckBox");
        Assert.False(app.Host.Invoke(() => Preferences.Get("TerminosAceptados", true)));
        app.Do("tick CheckBox");
        app.Do("back");
    }

    [Fact]
    public void The_roles_the_picker_shows_are_the_ones_login_compares()
    {
        // Each of them reaches its own branch in the role tests below (the owner's, the agent's and the supervisor's alerts).
        Assert.Contains("Picker [Selecciona tu rol]:   (options: Administrador | Agente de Cobro | Supervisor)", OpenLogin());
        // No role picked: the required-role alert.
        app.Do("type [Usuario] nadie6");
        app.Do("type [Contraseña] " + Clave);
        Assert.Contains("Debes seleccionar tu rol", app.Do("tap Iniciar"));
        app.Do("1");
    }

    [Fact]
    public void An_owner_registered_in_the_app_is_refused_for_the_licence_and_a_blocked_one_is_told_so()
    {
        // Crear makes the owner as the registration sends it, with access "Y", a cut-off of today
        // and the free licence.
        Crear("own6ok", "Y");
        OpenLogin();
        // A wrong password gets the wrong-data alert before any licence check.
        Assert.Contains("Datos incorrectos", LogIn("own6ok", "Otra#1234", "Administrador"));
        app.Do("1");
        // With the right password and access "Y", such an owner is still refused a licence and
        // stays on the login screen.
        Assert.Contains("No tienes licencia habilitada para ingresar", LogIn("own6ok", Clave, "Administrador"));
        Assert.Contains("(LoginView)", app.Do("1"));
        // The refused login must not leave the owner role stored as the logged-in role.
        Assert.NotEqual("Jefe", app.Host.Invoke(() => Preferences.Get("PreRolLogueado", "")));
        Crear("own6bloq", "N");
        // Access "N" gets the blocked-licence alert instead of the missing-licence one.
        Assert.Contains("tu licencia se encuentra bloqueada", LogIn("own6bloq", Clave, "Administrador"));
        app.Do("1");
    }

    [Fact]
    public void A_collection_agent_created_by_an_owner_is_refused_for_the_licence_and_a_blocked_one_is_told_so()
    {
        // The agents need an owner, and his CodigoUsuario becomes their CodigoJefe.
        var jefe = app.LogInAsJefe("cob6jefe");
        var cobradores = new CobradorService();
        // One agent with access "Y" and one with "N". Both have a cut-off seven days ahead, so the
        // date is not what refuses them.
        foreach (var (usuario, acceso) in new[] { ("cob6ok", "Y"), ("cob6bloq", "N") })
            cobradores.CrearActualizarCobrador(new CobradorModel
            {
                NombreCobrador = usuario, UsuarioApp = usuario, PasswordApp = Behind.Hash(Clave), TieneAcceso = acceso, CodigoJefe = jefe.CodigoUsuario,
                FechaCreacion = DateTime.Now, FechaCorte = DateTime.Now.AddDays(7).Date
            }).Wait();
        OpenLogin();
        Assert.Contains("Datos incorrectos, también es posible", LogIn("cob6ok", "Otra#1234", "Agente de Cobro"));
        app.Do("1");
        // The allowed agent, with the right password, is told he has no licence.
        Assert.Contains("No tienes licencia para usar RX", LogIn("cob6ok", Clave, "Agente de Cobro"));
        app.Do("1");
        Assert.Contains("Acceso bloqueado!", LogIn("cob6bloq", Clave, "Agente de Cobro"));
        Assert.Contains("(LoginView)", app.Do("1"));
    }

    [Fact]
    public void A_supervisor_an_owner_created_logs_in_binds_the_device_and_sees_the_supervisor_menu()
    {
        // CrearSupervisor logs in an owner of its own and saves the supervisor under it.
        var sup = CrearSupervisor("sup6ok");
        OpenLogin();
        // The supervisor logs in with the name without its svr_ prefix. With no routes assigned
        // yet, an alert comes first and then the routes list.
        Assert.Contains("Aún no tienes rutas asignadas", LogIn("sup6ok", Clave, "Supervisor"));
        Assert.Contains("MIS RUTAS (ListaRutasView)", app.Do("1"));
        string menu = app.Do("menu");
        foreach (var item in new[] { "Reportes", "Cierre de caja", "Administración de caja", "Tutoriales", "Cerrar sesión" })
            Assert.Contains(item, menu);
        // The supervisor menu leaves out the owner's collection-agents entry.
        Assert.DoesNotContain("Mis cobradores", menu);
        Assert.Contains("header: svr_sup6ok | Fecha de corte", menu);
        // Read on the host's thread from its service container, so it is the id this login stored
        // for the supervisor.
        string device = app.Host.Invoke(() => app.Host.MauiContext.Services.GetRequiredService<IDeviceService>().GetDeviceId());
        Assert.Equal(device, Supervisor(sup).Device);
        // The logged-in user code is the owner's code (CodigoJefe), not a code of the supervisor's
        // own.
        Assert.Equal(("Supervisor", sup.CodigoJefe), app.Host.Invoke(() => (Preferences.Get("PreRolLogueado", ""), Preferences.Get("PreCodUsuarioLogueado", ""))));

        // After a logout the same phone logs in again.
        app.Do("menu Cerrar");
        Assert.Contains("(LoginView)", app.Do("1"));
        // The stored device is this phone's, so logging in again after logout is allowed.
        Assert.Contains("Aún no tienes rutas asignadas", LogIn("sup6ok", Clave, "Supervisor"));
        Assert.Contains("(ListaRutasView)", app.Do("1"));
    }

    [Fact]
    public void A_supervisor_is_refused_on_a_second_device_when_blocked_and_after_the_cut_off_date()
    {
        var servicio = new SupervisorService();
        var sup = CrearSupervisor("sup6no");
        var guardado = Supervisor(sup);
        // Binding the stored supervisor to another device makes this phone a second one.
        guardado.Device = "otro-telefono";
        servicio.ActualizarDeviceIdSupervisor(guardado).Wait();
        OpenLogin();
        // With remembering on, a refused password is not kept.
        app.Do("tick CheckBox");
        Assert.Contains("Datos incorrectos, también es posible", LogIn("sup6no", "Otra#1234", "Supervisor"));
        app.Do("1");
        Assert.NotEqual("Otra#1234", app.Host.Invoke(() => SecureStorage.Default.GetAsync("PreCredencialClave").Result));
        // The right password is refused too while another device holds the licence.
        Assert.Contains("¡Licencia en uso!", LogIn("sup6no", Clave, "Supervisor"));
        app.Do("1");
        // With the device cleared, the later refusals come only from access and cut-off date.
        servicio.BorrarDeviceSupervisor(guardado).Wait();
        // Two cases: access "N" with seven days left gives the blocked alert, and access "Y" with
        // a cut-off of yesterday gives the expired alert.
        foreach (var (acceso, corte, texto) in new[] { ("N", 7, "Acceso bloqueado!"), ("Y", -1, "La fecha de corte de tu licencia a vencido") })
        {
            // The model saved again carries the stored record's id along with the changed access
            // and date.
            sup.IdSupervisor = guardado.IdSupervisor;
            sup.TieneAcceso = acceso;
            sup.FechaCorte = DateTime.Today.AddDays(corte);
            servicio.CrearActualizarSupervisor(sup).Wait();
            Assert.Contains(texto, LogIn("sup6no", Clave, "Supervisor"));
            Assert.Contains("(LoginView)", app.Do("1"));
        }
    }

    [Fact]
    public void Remember_me_keeps_the_password_in_secure_storage_and_the_login_screen_offers_it_or_another()
    {
        Crear("rec6ok", "Y");
        OpenLogin();
        // Remembering is ticked before a login that passes the password check. That login is then
        // refused for the licence, yet the credentials are saved.
        app.Do("tick CheckBox");
        Assert.Contains("No tienes licencia habilitada", LogIn("rec6ok", Clave, "Administrador"));
        app.Do("1");
        // User and role go to Preferences and the password to SecureStorage. All four are read in
        // one host call.
        Assert.Equal((true, "rec6ok", "Administrador", Clave), app.Host.Invoke(() => (Preferences.Get("PreRecordarCredenciales", false),
            Preferences.Get("PreCredencialUsuario", ""), Preferences.Get("PreCredencialRol", ""), SecureStorage.Default.GetAsync("PreCredencialClave").Result)));

        // The next start offers the saved password: the box is locked and the login uses it.
        string screen = app.Open(() => new NavigationPage(new LoginView(new LoginViewModel())));
        Assert.Contains("Entry [Usuario]: rec6ok", screen);
        Assert.Contains("Picker [Selecciona tu rol]: Administrador", screen);
        // The password box is disabled while the saved password is offered, and the login below
        // uses that password.
        Assert.Contains("(disabled)", screen);
        Assert.Contains("Usar otra contraseña", screen);
        Assert.Contains("No tienes licencia habilitada", app.Do("tap Iniciar"));
        app.Do("1");
        // Another password: an empty box does not fall back to the saved one; a wrong one is refused.
        Assert.Contains("Usar mi contraseña guardada", app.Do("tap otra"));
        Assert.Contains("Debes ingresar usuario y contraseña", app.Do("tap Iniciar"));
        app.Do("1");
        app.Do("type [Contraseña] Otra#1234");
        Assert.Contains("Datos incorrectos", app.Do("tap Iniciar"));
        app.Do("1");
        // Tapping guardada goes back to the saved password, which passes the password check again.
        app.Do("tap guardada");
        Assert.Contains("No tienes licencia habilitada", app.Do("tap Iniciar"));
        app.Do("1");
        // Unticked, the next login forgets them.
        app.Do("tick CheckBox");
        app.Do("type [Contraseña] " + Clave);
        app.Do("tap Iniciar");
        app.Do("1");
        Assert.Equal((false, "", null), app.Host.Invoke(() => (Preferences.Get("PreRecordarCredenciales", true),
            Preferences.Get("PreCredencialUsuario", ""), SecureStorage.Default.GetAsync("PreCredencialClave").Result)));
    }

    [Fact]
    public void Password_recovery_sends_a_code_to_the_outbox_and_resets_the_password_with_it_only()
    {
        Crear("rcv6ok", "Y");
        OpenLogin();
        Assert.Contains("(RecuperarPasswordView)", app.Do("tap Olvidaste"));
        // Entry 1 is the user or e-mail box and button 2 sends the request. Empty input is refused
        // first.
        Assert.Contains("Debes ingresar tu usuario o correo", app.Do("tap 2"));
        app.Do("1");
        app.Do("type 1 nadie6x");
        Assert.Contains("No encontramos una cuenta", app.Do("tap 2"));
        app.Do("1");
        app.Do("type 1 rcv6ok@example.com");
        Assert.Contains("Revisa tu correo", app.Do("tap 2"));
        // Answering the alert moves to the reset part of the screen.
        Assert.Contains("Restablecer contraseña", app.Do("1"));
        // The outbox is a folder of mail files in the fixture's folder. Single fails the test
        // unless exactly one mail is addressed to this account.
        string mail = Directory.GetFiles(Path.Combine(AppFixture.Folder, "server", "outbox")).Select(File.ReadAllText).Single(m => m.StartsWith("To: rcv6ok@example.com"));
        // The code is the first six-digit number standing alone in the mail.
        string codigo = System.Text.RegularExpressions.Regex.Match(mail, @"\b\d{6}\b").Value;

        // A wrong code that is sure to differ from the real one. If the real code were 000000,
        // 111111 is used instead.
        app.Do("type 2 " + (codigo == "000000" ? "111111" : "000000"));
        app.Do("type 3 Nueva#123");
        app.Do("type 4 Nueva#123");
        Assert.Contains("El código no es válido", app.Do("tap 6"));
        app.Do("1");
        app.Do("type 2 " + codigo);
        // The right code now, but a confirmation that does not match the new password.
        app.Do("type 4 Nueva#12");
        Assert.Contains("Las contraseñas deben ser iguales", app.Do("tap 6"));
        app.Do("1");
        app.Do("type 4 Nueva#123");
        Assert.Contains("Ya puedes iniciar sesión con tu nueva contraseña", app.Do("tap 6"));
        Assert.Contains("(LoginView)", app.Do("1"));
        // Reading the account back with the new password's hash finds it, so the reset stored that
        // password.
        Assert.NotNull(Usuario("rcv6ok", "Nueva#123"));
    }

    [Fact]
    public void Change_password_from_settings_security_saves_the_new_one_and_ends_the_session()
    {
        var jefe = app.LogInAsJefe("chg6ok");
        // Terms and a saved password are set first, to show which of them the password change
        // keeps and which it clears.
        app.Host.Invoke(() => { Preferences.Set("TerminosAceptados", true); SecureStorage.Default.SetAsync("PreCredencialClave", Behind.Clave).Wait(); });
        app.Do("menu Configuraciones");
        Assert.Contains("(RestaurarContraView)", app.Do("tap Seguridad"));
        app.Do("type 5 Nueva#456");
        // Entries 5 and 9 are the new password and its confirmation. Different values are refused
        // before any confirmation question.
        app.Do("type 9 Nueva#457");
        Assert.Contains("Las contraseñas deben ser iguales", app.Do("tap Guardar"));
        app.Do("1");
        app.Do("type 9 Nueva#456");
        Assert.Contains("Realmente deseas cambiar tu contraseña", app.Do("tap Guardar"));
        // Confirming with "1" saves the password, and the alert repeats it. Answering that alert
        // ends the session at the login screen.
        Assert.Contains("tu nueva contraseña es: Nueva#456", app.Do("1"));
        Assert.Contains("(LoginView)", app.Do("1"));
        Assert.NotNull(Usuario("chg6ok", "Nueva#456"));
        // The terms stay accepted, while the logged-in code, the saved password and the owner
        // password key are cleared.
        Assert.Equal((true, "", null, null), app.Host.Invoke(() => (Preferences.Get("TerminosAceptados", false), Preferences.Get("PreCodUsuarioLogueado", ""),
            SecureStorage.Default.GetAsync("PreCredencialClave").Result, SecureStorage.Default.GetAsync("PrePasswordJefeLogueado").Result)));
        // The owner's e-mail is unchanged by the new password.
        Assert.Equal(jefe.Email, Usuario("chg6ok", "Nueva#456").Email);
    }

    [Fact]
    public void Logout_asks_first_keeps_the_kept_keys_and_returns_to_the_login_screen()
    {
        // Every key set here is one that logout must keep.
        app.LogInAsJefe("out6ok");
        app.Host.Invoke(() =>
        {
            Preferences.Set("TerminosAceptados", true);
            Preferences.Set("PreRecordarCredenciales", true);
            Preferences.Set("PreCredencialUsuario", "out6ok");
            Preferences.Set("PreCredencialRol", "Administrador");
            Preferences.Set("PreFiltroPaganHoyClientes", true);
            SecureStorage.Default.SetAsync("PreCredencialClave", Behind.Clave).Wait();
        });
        Assert.Contains("¿Seguro deseas cerrar la sesión?", app.Do("menu Cerrar"));
        // Answering "2" cancels the logout and stays on the dashboard.
        Assert.Contains("(DashboardView)", app.Do("2"));
        app.Do("menu Cerrar");
        string login = app.Do("1");
        Assert.Contains("(LoginView)", login);
        // The remembered user name is shown in the login box again after logout.
        Assert.Contains("Entry [Usuario]: out6ok", login);
        // Terms, remembering, saved role and the clients filter are kept, while the logged-in code
        // and role are cleared.
        Assert.Equal((true, true, "Administrador", true, "", ""), app.Host.Invoke(() => (Preferences.Get("TerminosAceptados", false), Preferences.Get("PreRecordarCredenciales", false),
            Preferences.Get("PreCredencialRol", ""), Preferences.Get("PreFiltroPaganHoyClientes", false), Preferences.Get("PreCodUsuarioLogueado", ""), Preferences.Get("PreRolLogueado", ""))));
        // The saved password survives, but the owner password key does not.
        Assert.Equal((Behind.Clave, null), app.Host.Invoke(() => (SecureStorage.Default.GetAsync("PreCredencialClave").Result, SecureStorage.Default.GetAsync("PrePasswordJefeLogueado").Result)));
    }

    [Fact]
    public void The_login_screens_links_open_their_address_through_the_launcher()
    {
        OpenLogin();
        Assert.Contains("[Launcher] open https://wa.me/573001112233", app.Do("tap iconwhatsapp"));
        Assert.Contains("[Launcher] open https://wa.me/573001112233", app.Do("tap Atención"));
        // The open page is a NavigationPage, and its current page's binding context is the login
        // view model. Running the command with "licencias" opens a different address from the two
        // taps.
        var vm = (LoginViewModel)((NavigationPage)app.Host.Window.Page!).CurrentPage.BindingContext;
        app.Host.Invoke(() => vm.OpenWhatsappCommand.Execute("licencias"));
        // An empty command only reads the screen, which now shows the launch made by the command
        // above.
        Assert.Contains("[Launcher] open https://wa.me/573004445566", app.Do(""));
        try
        {
            // Build "0" in this variable makes the Bienvenido tap open the downloads address. The
            // finally block clears it so that later tests see the host's own build.
            Environment.SetEnvironmentVariable("JALRONO_HOST_APP_BUILD", "0");
            OpenLogin();
            Assert.Contains("[Launcher] open https://downloads.example/", app.Do("tap Bienvenido"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALRONO_HOST_APP_BUILD", null);
        }
    }

    /// <summary>A fresh login screen with the terms accepted (or not) and nothing remembered.</summary>
    string OpenLogin(bool terminos = true)
    {
        // The logged-in role is removed as well, so an earlier test's login does not carry over.
        app.Host.Invoke(() =>
        {
            Preferences.Set("TerminosAceptados", terminos);
            Preferences.Set("PreRecordarCredenciales", false);
            Preferences.Remove("PreRolLogueado");
        });
        // A new view model each time, so nothing typed before stays in the form.
        return app.Open(() => new NavigationPage(new LoginView(new LoginViewModel())));
    }

    string LogIn(string usuario, string clave, string rol)
    {
        app.Do("type [Usuario] " + usuario);
        app.Do("type [Contraseña] " + clave);
        // The role is picked by its shown name, one of the three picker options.
        app.Do("pick Picker " + rol);
        return app.Do("tap Iniciar");
    }

    /// <summary>Fills the registration form from the login screen and taps its button; returns the screen (the alert).</summary>
    string Register(string usuario, string clave, string confirmacion, string correo, string confirmacionCorreo, bool open = true)
    {
        if (open)
            Assert.Contains("(RegistroView)", app.Do("tap Regístrate"));
        // Entries 4, 7, 11, 15 and 19 are the user, the password, its confirmation, the e-mail and
        // its confirmation.
        app.Do("type 4 " + usuario);
        app.Do("type 7 " + clave);
        app.Do("type 11 " + confirmacion);
        app.Do("type 15 " + correo);
        app.Do("type 19 " + confirmacionCorreo);
        return app.Do("tap Registrar");
    }

    /// <summary>The screen once it shows <paramref name="text"/> (work the app left on a timer), or after a few seconds.</summary>
    string Until(string text)
    {
        // At most 50 further reads, 100 ms apart, so about five seconds. The last screen is
        // returned even without the text, and the caller's assertion then fails on it.
        string screen = app.Do("");
        for (int i = 0; i < 50 && !screen.Contains(text); i++)
        {
            Thread.Sleep(100);
            screen = app.Do("");
        }
        return screen;
    }

    /// <summary>An owner account as the registration sends it, with the given TieneAcceso.</summary>
    static void Crear(string usuario, string acceso) => new UsuarioService().CrearUsuario(new UsuarioModel
    {
        NombreUsuario = usuario, Email = usuario + "@example.com", CodigoUsuario = usuario + "@example.com", Password = Behind.Hash(Clave), PasswordPlano = Clave,
        TieneAcceso = acceso, Device = "", FechaRegistro = DateTime.Today, FechaCorte = DateTime.Today, TipoLicencia = "gratis"
    }).Wait();

    /// <summary>
    /// Finds the account by name and password hash. A wrong password or an unknown name gives null
    /// data, which the callers check for.
    /// </summary>
    static UsuarioModel Usuario(string usuario, string clave) =>
        new UsuarioService().ObtenerUsuario(new UsuarioModel { NombreUsuario = usuario, Password = Behind.Hash(clave) }).Result.Data;

    /// <summary>A supervisor made by an owner behind the login, as SupervisorViewModel saves one (seven days of licence).</summary>
    SupervisorModel CrearSupervisor(string usuario)
    {
        // Each supervisor gets its own owner, named after it with "j" added.
        var jefe = app.LogInAsJefe(usuario + "j");
        var sup = new SupervisorModel
        {
            NombreSupervisor = "Supervisor " + usuario, UsuarioApp = "svr_" + usuario, PasswordApp = Behind.Hash(Clave), TieneAcceso = "Y",
            CodigoJefe = jefe.CodigoUsuario, FechaCreacion = DateTime.Now, FechaCorte = DateTime.Now.AddDays(7).Date
        };
        // The save must report success before the supervisor is used. The returned model has no id
        // yet; the second-device test copies it over from the stored record.
        Assert.True(new SupervisorService().CrearActualizarSupervisor(sup).Result.Success);
        return sup;
    }

    /// <summary>
    /// Reads the stored supervisor by its prefixed app user name, with the device and id the
    /// service keeps.
    /// </summary>
    static SupervisorModel Supervisor(SupervisorModel sup) => new SupervisorService().ObtenerSupervisorPorUsuario(sup.UsuarioApp!).Result.Data;
}
