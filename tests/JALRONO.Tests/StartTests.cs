/*
 * Checks how the program starts, using the shared fixture of the "App" collection: the root page
 * and view model, the login texts, and that the stored preferences match message "1" from the
 * message service. It also reopens the login page with host environment variables changed, and
 * resolves every page type the container registers. A finally block resets those variables, so
 * tests sharing the fixture see defaults even after a failed assertion.
 */
using JALRONO.ViewModels;
using JALRONO.Views;

namespace JALRONO.Tests;

/// <summary>The program starts: login screen, message 1, every registered page from the app's own container.</summary>
[Collection("App")]
public class StartTests(AppFixture app)
{
    [Fact]
    public void App_opens_on_the_login_screen_with_message_one_stored()
    {
        // The root must be a NavigationPage; any other root type throws InvalidCastException here
        // rather than failing an assertion.
        var page = ((NavigationPage)app.FirstPage).CurrentPage;
        Assert.IsType<LoginView>(page);
        Assert.IsType<LoginViewModel>(page.BindingContext);
        string screen = app.FirstScreen;
        Assert.Contains("Versión: 1.0", screen);
        foreach (var item in new[] { "Usuario", "Contraseña", "Administrador | Agente de Cobro | Supervisor", "Recordar acceso", "Iniciar sesión" })
            Assert.Contains(item, screen);
        // A fresh service fetches message "1" and blocks on the result, so the expected values
        // come from the service rather than fixed constants.
        var mensaje = new JALRONO.Services.MensajeService().ObtenerMensajesPorId("1").GetAwaiter().GetResult().Data;
        // Only the date part of the server date is compared, so the stored time of day may differ.
        Assert.Equal((mensaje.LineaSoporte, mensaje.LimiteClientesGratis, mensaje.FechaServidor.Date), app.Host.Invoke(() =>
            (Preferences.Get("PreLineaSoporte", ""), Preferences.Get("PreLimiteClientesGratis", 0), Preferences.Get("PreFechaServidor", DateTime.MinValue).Date)));
    }

    [Fact]
    public void Without_internet_the_start_up_says_so_and_with_an_older_build_it_shows_the_update_message()
    {
        try
        {
            Environment.SetEnvironmentVariable("JALRONO_HOST_INTERNET", "none");
            Assert.Contains("Sin internet", app.Open(() => new NavigationPage(new LoginView(new LoginViewModel()))));
            app.Do("1");
            Environment.SetEnvironmentVariable("JALRONO_HOST_INTERNET", null);
            // With internet back but the build unchanged, the welcome text must not show; setting
            // the build to "0" next makes it appear.
            Assert.DoesNotContain("Bienvenido", app.Open(() => new NavigationPage(new LoginView(new LoginViewModel()))));
            Environment.SetEnvironmentVariable("JALRONO_HOST_APP_BUILD", "0");
            Assert.Contains("Bienvenido. Si tienes algún inconveniente", app.Open(() => new NavigationPage(new LoginView(new LoginViewModel()))));
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALRONO_HOST_INTERNET", null);
            Environment.SetEnvironmentVariable("JALRONO_HOST_APP_BUILD", null);
        }
    }

    [Fact]
    public void Every_registered_page_opens_through_the_container()
    {
        var services = app.Host.MauiContext.Services;
        var isService = services.GetRequiredService<IServiceProviderIsService>();
        // Keeps only page types from the app assembly that the container reports as registered;
        // with 48 found, the count check fails.
        var pages = typeof(MauiProgram).Assembly.GetTypes().Where(t => typeof(Page).IsAssignableFrom(t) && isService.IsService(t)).ToList();
        Assert.True(pages.Count >= 49, $"{pages.Count} pages registered");
        foreach (var type in pages)
        {
            var page = app.Host.Invoke(() => (Page)services.GetRequiredService(type));
            // The type name becomes the failure message, naming the page that resolved without a
            // binding context.
            Assert.True(page.BindingContext is not null, type.Name);
        }
    }

    [Fact]
    public void Owner_behind_the_login_sees_the_owner_menu()
    {
        app.LogInAsJefe("menujefe");
        string menu = app.Do("menu");
        foreach (var item in new[] { "Mis rutas", "Mis clientes", "Reportes", "Mis cobradores", "Mis supervisores" })
            Assert.Contains(item, menu);
    }
}
