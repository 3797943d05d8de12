// Stand-in for the app's REST backend (not available here): collection agents (cobradores), their login look-up and device binding.
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class CobradorEndpoints
{
    // Computed on read, never stored.
    static readonly string[] Calculados = { "FechaServidor", "TipoLicenciaAdmin" };

    public static void Map(WebApplication app, Db db)
    {
        app.MapPost("/crearCobrador", async (HttpRequest req) => Guardar(db, await Json.Body(req), true));
        app.MapPost("/actualizarCobrador", async (HttpRequest req) => Guardar(db, await Json.Body(req), false));

        // Bad credentials: Success=false and Data=null. FechaServidor and TipoLicenciaAdmin (the boss's licence type) are computed.
        app.MapGet("/obtenerCobrador", (HttpRequest req) => db.Tx(() =>
        {
            var c = db.Set("cobradores").FirstOrDefault(o => Igual(o.S("UsuarioApp"), req.Q("Usuario")) && Igual(o.S("PasswordApp"), req.Q("Password")));
            if (c == null) return Json.Fail("Datos incorrectos");
            var data = (JObject)c.DeepClone();
            data["FechaServidor"] = Json.Fmt(DateTime.Today);
            data["TipoLicenciaAdmin"] = db.Set("usuarios").FirstOrDefault(u => Dueno(u) == c.S("CodigoJefe"))?.S("TipoLicencia");
            return Json.Ok(data);
        }));

        // CobradorViewModel checks whose collector holds a login name.
        app.MapGet("/obtenerCobradorPorUsuario", (HttpRequest req) => db.Tx(() =>
        {
            var c = db.Set("cobradores").FirstOrDefault(o => Igual(o.S("UsuarioApp"), req.Q("Usuario")));
            return c == null ? Json.Fail("No se encontraron registros") : Json.Ok(SinClave(c));
        }));

        app.MapGet("/obtenerCobradoresPorCodigoJefe", (HttpRequest req) => db.Tx(() =>
            Json.List(db.Set("cobradores").Where(o => o.S("CodigoJefe") == req.Q("CodigoJefe")).OrderBy(o => o.I("IdCobrador")).Select(SinClave))));

        // Only the collector goes; his routes, loans, payments and cash records keep his IdCobrador.
        app.MapPost("/eliminarCobrador", async (HttpRequest req) =>
        {
            var c = await Json.Body(req);
            return db.Tx(() => db.Delete("cobradores", o => o.I("IdCobrador") == c.I("IdCobrador") && o.S("CodigoJefe") == c.S("CodigoJefe")) > 0
                ? Json.Ok(null, "Cobrador eliminado correctamente.")
                : Json.Fail("No se encontró el cobrador."));
        });

        app.MapPost("/actualizarDeviceIdCobrador", async (HttpRequest req) =>
        {
            var c = await Json.Body(req);
            return Dispositivo(db, c, c.S("Device"), "Dispositivo registrado correctamente.");
        });
        app.MapPost("/borrarDeviceCobrador", async (HttpRequest req) =>
            Dispositivo(db, await Json.Body(req), "", "Ahora el cobrador puede ingresar desde otro dispositivo."));
    }

    /// <summary>
    /// Creates or updates a collector. A login name belongs to one collector only, whoever his boss is. The licence
    /// fields (TieneAcceso, AccesoRutaX, FechaCorte) are stored as the app sends them; the device binding and the
    /// creation date stay on update.
    /// </summary>
    static IResult Guardar(Db db, JObject c, bool crear) => db.Tx(() =>
    {
        var set = db.Set("cobradores");
        var actual = crear ? null : Buscar(db, c);
        if (!crear && actual == null) return Json.Fail("No se encontró el cobrador.");
        if (set.Any(o => o != actual && Igual(o.S("UsuarioApp"), c.S("UsuarioApp"))))
            return Json.Fail("El usuario que ingresaste para este cobrador ya existe, por favor ingresa otro diferente.");
        if (!crear)
        {
            db.Update("cobradores", actual!, c, [.. Calculados, "IdCobrador", "CodigoJefe", "FechaCreacion", "Device"]);
            return Json.Ok(null, "Cobrador actualizado correctamente.");
        }
        foreach (var p in c.Properties().Where(p => Calculados.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList()) p.Remove();
        c["Device"] = "";
        db.Insert("cobradores", c, "IdCobrador");
        return Json.Ok(null, "Cobrador registrado correctamente.");
    });

    static IResult Dispositivo(Db db, JObject c, string device, string mensaje) => db.Tx(() =>
    {
        var actual = Buscar(db, c);
        if (actual == null) return Json.Fail("No se encontró el cobrador.");
        db.Update("cobradores", actual, new JObject { ["Device"] = device });
        return Json.Ok(null, mensaje);
    });

    static JObject? Buscar(Db db, JObject c) =>
        db.Set("cobradores").FirstOrDefault(o => o.I("IdCobrador") == c.I("IdCobrador") && o.S("CodigoJefe") == c.S("CodigoJefe"));
    static bool Igual(string a, string b) => a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>The owner code the app uses for a boss account: CodigoUsuario, or the e-mail when empty.</summary>
    static string Dueno(JObject u) => u.S("CodigoUsuario") is { Length: > 0 } c ? c : u.S("Email");
    /// <summary>A copy without the password hash (only the login look-up returns it).</summary>
    static JToken SinClave(JObject c)
    {
        var copia = (JObject)c.DeepClone();
        copia.Remove("PasswordApp");
        return copia;
    }
}
