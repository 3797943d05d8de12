using System.Reflection;
using JALRONO.Models;
using JALRONO.Resources.Shared;
using JALRONO.Services;
using JALRONO.ViewModels;

namespace JALRONO.Tests;

/// <summary>
/// Begins behind the login: the account is made through the app's own registration service, the
/// Preferences are set the way a successful login leaves them, and the role's Shell menu is built with LoginViewModel's
/// own code. No licence is granted anywhere.
/// </summary>
public static class Behind
{
    public const string Clave = "Clave123";
    public static string Hash(string clave = Clave) => new Utilidades().GetSha256(clave);

    /// <summary>An owner registered in the app, logged in: returns the stored user (its CodigoUsuario is the owner code).</summary>
    public static UsuarioModel LogInAsJefe(this AppFixture app, string usuario)
    {
        var usuarios = new UsuarioService();
        string email = usuario + "@example.com";
        usuarios.CrearUsuario(new UsuarioModel
        {
            NombreUsuario = usuario, Email = email, Password = Hash(), PasswordPlano = Clave, TieneAcceso = "Y", Device = "",
            FechaRegistro = DateTime.Now, CodigoUsuario = email, FechaCorte = DateTime.Today, TipoLicencia = "gratis"
        }).GetAwaiter().GetResult();
        var item = usuarios.ObtenerUsuario(new UsuarioModel { NombreUsuario = usuario, Password = Hash() }).GetAwaiter().GetResult().Data;
        app.Host.Invoke(() =>
        {
            Preferences.Set("PreCodUsuarioLogueado", item.CodigoUsuario);
            Preferences.Set("PreEmailActual", item.Email);
            Preferences.Set("PreFechaCorte", item.FechaCorte);
            Preferences.Set("PreIdUsuario", item.IdUsuario);
            Preferences.Set("PreNombreUsuario", item.NombreUsuario);
            Preferences.Set("PreRolLogueado", "Jefe");
            Preferences.Set("PreTipoLicencia", item.TipoLicencia);
            Preferences.Set("PreFechaCreacion", item.FechaCreacion.ToString("dd MMM yyyy"));
            Preferences.Set("PreNombreLoginExitoso", usuario);
            SecureStorage.Default.SetAsync("PrePasswordJefeLogueado", item.Password).GetAwaiter().GetResult();
        });
        BuildMenu(app, "CrearMenuDinamicoRolJefe");
        return item;
    }

    /// <summary>
    /// A collection agent of <paramref name="codigoJefe"/>, made through the app's own collector service with the given
    /// permissions ("Y"/"N"), logged in: returns the stored collector.
    /// </summary>
    public static CobradorModel LogInAsCobrador(this AppFixture app, string codigoJefe, string usuario,
        string editaCliente = "Y", string eliminaPagos = "Y", string registraGastos = "Y")
    {
        var cobradores = new CobradorService();
        cobradores.CrearActualizarCobrador(new CobradorModel
        {
            NombreCobrador = "Cobrador " + usuario, UsuarioApp = usuario, PasswordApp = Hash(), TieneAcceso = "Y", CodigoJefe = codigoJefe,
            EditaCliente = editaCliente, EliminaPagosDiaActual = eliminaPagos, RegistraGastos = registraGastos,
            ValorMaximoPrestamo = "1000000", PorcentajeInteres = "20", FechaCreacion = DateTime.Now, FechaCorte = DateTime.Today
        }).GetAwaiter().GetResult();
        var item = cobradores.ObtenerCobradorPorUsuario(usuario).GetAwaiter().GetResult().Data;
        app.Host.Invoke(() =>
        {
            Preferences.Set("PreIdCobradorLogueado", item.IdCobrador);
            Preferences.Set("PreUsuarioLogueado", item.UsuarioApp);
            Preferences.Set("PreNombreCobradorLogueado", item.NombreCobrador);
            Preferences.Set("PreCodigoJefe", item.CodigoJefe);
            Preferences.Set("PreFechaCorte", item.FechaCorte);
            Preferences.Set("PreValorMaximoPrestamo", item.ValorMaximoPrestamo);
            Preferences.Set("PrePorcentajeInteres", item.PorcentajeInteres);
            Preferences.Set("PreEditaCliente", item.EditaCliente);
            Preferences.Set("PreEliminaPagosDiaActual", item.EliminaPagosDiaActual);
            Preferences.Set("PreRegistraGastos", item.RegistraGastos);
            Preferences.Set("PreRolLogueado", "Cobrador");
            Preferences.Set("PreTipoLicencia", item.TipoLicenciaAdmin);
            Preferences.Set("PreNombreLoginExitoso", usuario);
        });
        BuildMenu(app, "CrearMenuDinamicoRolCobrador");
        return item;
    }

    /// <summary>Builds a role's Shell menu with LoginViewModel's own code (Jefe, Cobrador or Supervisor) and lets it settle.</summary>
    public static string BuildMenu(AppFixture app, string method)
    {
        app.Host.Invoke(() => typeof(LoginViewModel).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new LoginViewModel(), null));
        return app.Do("");
    }
}
