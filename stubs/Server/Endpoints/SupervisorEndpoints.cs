// Stand-in for the app's REST backend (not available here): supervisors, their login look-up ("svr_" user names) and device binding.
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class SupervisorEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        app.MapPost("/crearSupervisor", async (HttpRequest req) => Guardar(db, await Json.Body(req), true));
        app.MapPost("/actualizarSupervisor", async (HttpRequest req) => Guardar(db, await Json.Body(req), false));

        // The login sends "svr_" + the typed name. Bad credentials: Success=false and Data=null.
        app.MapGet("/obtenerSupervisor", (HttpRequest req) => db.Tx(() =>
        {
            var s = db.Set("supervisores").FirstOrDefault(o => Igual(o.S("UsuarioApp"), req.Q("Usuario")) && Igual(o.S("PasswordApp"), req.Q("Password")));
            if (s == null) return Json.Fail("Datos incorrectos");
            var data = (JObject)s.DeepClone();
            data["FechaServidor"] = Json.Fmt(DateTime.Today);
            return Json.Ok(data);
        }));

        // SupervisorViewModel checks whose supervisor holds a login name.
        app.MapGet("/obtenerSupervisorPorUsuario", (HttpRequest req) => db.Tx(() =>
        {
            var s = db.Set("supervisores").FirstOrDefault(o => Igual(o.S("UsuarioApp"), req.Q("Usuario")));
            return s == null ? Json.Fail("No se encontraron registros") : Json.Ok(SinClave(s));
        }));

        app.MapGet("/obtenerSupervisoresPorCodigoJefe", (HttpRequest req) => db.Tx(() =>
            Json.List(db.Set("supervisores").Where(o => o.S("CodigoJefe") == req.Q("CodigoJefe")).OrderBy(o => o.I("IdSupervisor")).Select(SinClave))));

        // Shaped like eliminarCobrador: only the supervisor goes.
        app.MapPost("/eliminarSupervisor", async (HttpRequest req) =>
        {
            var s = await Json.Body(req);
            return db.Tx(() => db.Delete("supervisores", o => o.I("IdSupervisor") == s.I("IdSupervisor") && o.S("CodigoJefe") == s.S("CodigoJefe")) > 0
                ? Json.Ok(null, "Supervisor eliminado correctamente.")
                : Json.Fail("No se encontró el supervisor."));
        });

        app.MapPost("/actualizarDeviceIdSupervisor", async (HttpRequest req) =>
        {
            var s = await Json.Body(req);
            return Dispositivo(db, s, s.S("Device"), "Dispositivo registrado correctamente.");
        });
        app.MapPost("/borrarDeviceSupervisor", async (HttpRequest req) =>
            Dispositivo(db, await Json.Body(req), "", "Ahora el supervisor puede ingresar desde otro dispositivo."));
    }

    /// <summary>
    /// Creates or updates a supervisor. The user name is kept with the "svr_" prefix the login looks up and belongs
    /// to one supervisor only. TieneAcceso and FechaCorte are stored as the app sends them; the device binding and
    /// the creation date stay on update.
    /// </summary>
    static IResult Guardar(Db db, JObject s, bool crear) => db.Tx(() =>
    {
        var set = db.Set("supervisores");
        var actual = crear ? null : Buscar(db, s);
        if (!crear && actual == null) return Json.Fail("No se encontró el supervisor.");
        string usuario = s.S("UsuarioApp");
        if (!usuario.StartsWith("svr_")) s["UsuarioApp"] = usuario = "svr_" + usuario;
        if (set.Any(o => o != actual && Igual(o.S("UsuarioApp"), usuario)))
            return Json.Fail("El usuario que ingresaste para este supervisor ya existe, por favor ingresa otro diferente.");
        if (!crear)
        {
            db.Update("supervisores", actual!, s, "IdSupervisor", "CodigoJefe", "FechaCreacion", "Device", "FechaServidor");
            return Json.Ok(null, "Supervisor actualizado correctamente.");
        }
        s.Remove("FechaServidor");
        s["Device"] = "";
        db.Insert("supervisores", s, "IdSupervisor");
        return Json.Ok(null, "Supervisor registrado correctamente.");
    });

    static IResult Dispositivo(Db db, JObject s, string device, string mensaje) => db.Tx(() =>
    {
        var actual = Buscar(db, s);
        if (actual == null) return Json.Fail("No se encontró el supervisor.");
        db.Update("supervisores", actual, new JObject { ["Device"] = device });
        return Json.Ok(null, mensaje);
    });

    static JObject? Buscar(Db db, JObject s) =>
        db.Set("supervisores").FirstOrDefault(o => o.I("IdSupervisor") == s.I("IdSupervisor") && o.S("CodigoJefe") == s.S("CodigoJefe"));
    static bool Igual(string a, string b) => a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>A copy without the password hash (only the login look-up returns it).</summary>
    static JToken SinClave(JObject s)
    {
        var copia = (JObject)s.DeepClone();
        copia.Remove("PasswordApp");
        return copia;
    }
}
