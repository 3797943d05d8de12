// Stand-in for the app's REST backend (not available here): per-user settings (ConfigInicial) and account settings (ConfiguracionGeneral, late-interest %).
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class ConfigEndpoints
{
    // The owner of a ConfigInicial: one record per boss code and collector (IdCobrador 0 = the boss).
    static readonly string[] Dueno = { "IdConfigInicial", "CodigoUsuarioCreador", "IdCobrador" };

    public static void Map(WebApplication app, Db db)
    {
        // None: Success=false and Data=null, which makes the login create the defaults.
        app.MapGet("/obtenerConfigInicial", (HttpRequest req) => db.Tx(() =>
        {
            var c = Inicial(db, req.Q("CodigoUsuarioCreador"), req.QI("IdCobrador"));
            return c == null ? Json.Fail("No se encontraron registros") : Json.Ok(c);
        }));

        // A second creation for the same owner updates the first instead of adding a duplicate.
        app.MapPost("/crearConfigInicial", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var c = Inicial(db, b.S("CodigoUsuarioCreador"), b.I("IdCobrador"));
                if (c == null) db.Insert("configInicial", b, "IdConfigInicial");
                else db.Update("configInicial", c, b, Dueno);
                return Json.Ok(null, "Configuración registrada correctamente.");
            });
        });

        // The app sends IdConfigInicial and the flags only: the owner fields stay.
        app.MapPost("/actualizarConfigInicial", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var c = db.Set("configInicial").FirstOrDefault(o => b.I("IdConfigInicial") > 0 && o.I("IdConfigInicial") == b.I("IdConfigInicial"));
                if (c == null) return Json.Fail("No se encontró la configuración.");
                db.Update("configInicial", c, b, Dueno);
                return Json.Ok(null, "Configuración actualizada correctamente.");
            });
        });

        app.MapGet("/obtenerConfiguracionGeneral", (HttpRequest req) => db.Tx(() =>
        {
            var g = General(db, req.Q("CodigoUsuarioCreador"));
            return g == null ? Json.Fail("No se encontraron registros") : Json.Ok(g);
        }));

        app.MapPost("/crearConfiguracionGeneral", async (HttpRequest req) => GuardarGeneral(db, await Json.Body(req)));
        app.MapPost("/actualizarConfiguracionGeneral", async (HttpRequest req) => GuardarGeneral(db, await Json.Body(req)));
    }

    /// <summary>
    /// Upsert by boss code. InteresPorAtraso is kept as a JSON number: the app reads it into a decimal and caches its
    /// text. An empty code (a collector's settings page has none) is refused rather than stored.
    /// </summary>
    static IResult GuardarGeneral(Db db, JObject b) => db.Tx(() =>
    {
        string codigo = b.S("CodigoUsuarioCreador");
        if (codigo.Length == 0) return Json.Fail("No se pudo identificar la cuenta.");
        var g = General(db, codigo);
        if (g == null)
        {
            g = new JObject { ["CodigoUsuarioCreador"] = codigo, ["FechaCreacion"] = Json.Fmt(DateTime.Now) };
            db.Set("configGeneral").Add(g);
        }
        db.Update("configGeneral", g, new JObject { ["InteresPorAtraso"] = b.D("InteresPorAtraso") });
        return Json.Ok(null, "Porcentaje de interés de mora guardado correctamente.");
    });

    static JObject? Inicial(Db db, string codigo, int idCobrador) =>
        db.Set("configInicial").FirstOrDefault(o => o.S("CodigoUsuarioCreador") == codigo && o.I("IdCobrador") == idCobrador);
    static JObject? General(Db db, string codigo) => db.Set("configGeneral").FirstOrDefault(o => o.S("CodigoUsuarioCreador") == codigo);
}
