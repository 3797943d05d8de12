// Stand-in for the app's REST backend (not available here): cash floats ("bases": INICIAL records and the CIERRE records of closings).
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class BaseEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // AdministracionDeCajaViewModel ignores the answer and records the "Caja inicial" entry next.
        app.MapPost("/crearBase", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            db.Insert("bases", Rules.Values(body, "IdBase", "FechaBaseEdited"), "IdBase");
            return Json.Ok(null, "Caja registrada correctamente");
        });
        // Every base under the code, the collectors' included (AdministracionDeCajaViewModel keeps IdCobrador 0 and takes First() as the latest).
        app.MapGet("/obtenerBasesPorCodigoUsuarioCreador", (HttpRequest req) => Json.List(db.Tx(() => db.Set("bases")
            .Where(b => ReportRules.SameCode(b, req.Q("CodigoUsuarioCreador")))
            .OrderByDescending(b => b.Dt("FechaBase")).ThenByDescending(b => b.I("IdBase")).Select(Out).ToList())));
        app.MapGet("/obtenerBasesPorIdCobrador", (HttpRequest req) =>
            Json.List(db.Tx(() => ReportRules.Bases(db, "", req.QI("IdCobrador")).Select(Out).ToList())));
        // Every caller uses this one for the boss's own cash (IdCobrador 0); collectors go through …PorIdCobrador.
        app.MapGet("/obtenerUltimaBasePorCodigoUsuarioCreador", (HttpRequest req) => Last(db.Tx(() => ReportRules.LastBase(db, req.Q("CodigoUsuarioCreador"), 0))));
        app.MapGet("/obtenerUltimaBasePorIdCobrador", (HttpRequest req) => Last(db.Tx(() => ReportRules.LastBase(db, "", req.QI("IdCobrador")))));
        // The caller reads the answer as raw text and ignores it.
        app.MapPost("/eliminarBase", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Delete("bases", b => b.I("IdBase") == body.I("IdBase")) > 0
                ? Json.Ok(null, "Caja eliminada correctamente") : Json.Fail("La caja no existe");
        });
    }

    static IResult Last(JObject? b) => b == null ? Json.Fail("No se encontraron registros") : Json.Ok(Out(b));

    /// <summary>A base as the app reads it, with FechaBaseEdited (dd-MM-yyyy) as BaseModel shows it.</summary>
    static JToken Out(JObject b)
    {
        var o = (JObject)b.DeepClone();
        o["FechaBase"] = ReportRules.Fecha(b, "FechaBase");
        o["FechaBaseEdited"] = b.Dt("FechaBase")?.ToString("dd-MM-yyyy") ?? "";
        return o;
    }
}
