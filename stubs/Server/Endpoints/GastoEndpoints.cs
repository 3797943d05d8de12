// Stand-in for the app's REST backend (not available here): expenses.
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class GastoEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        app.MapPost("/crearGasto", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var gasto = Rules.Values(body, "IdGasto");
            gasto["FechaCreacion"] = Json.Fmt(DateTime.Now);
            db.Insert("gastos", gasto, "IdGasto");
            return Json.Ok(null, "Gasto registrado correctamente");
        });
        app.MapPost("/actualizarGasto", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var gasto = db.Set("gastos").FirstOrDefault(g => g.I("IdGasto") == body.I("IdGasto"));
            if (gasto == null) return Json.Fail("El gasto no existe");
            // GastoView edits the date, value and description only; the expense keeps its owner, collector and route
            // (the form sends the editor's own and no route).
            var valores = new JObject { ["FechaGasto"] = body.Get("FechaGasto"), ["ValorGasto"] = body.Get("ValorGasto"), ["DetalleGasto"] = body.Get("DetalleGasto") };
            db.Update("gastos", gasto, valores);
            return Json.Ok(null, "Gasto actualizado correctamente");
        });
        app.MapPost("/eliminarGasto", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var gasto = db.Set("gastos").FirstOrDefault(g => g.I("IdGasto") == body.I("IdGasto"));
            if (gasto == null) return Json.Fail("El gasto no existe");
            db.Delete("gastos", g => g.I("IdGasto") == gasto.I("IdGasto"));
            return Json.Ok(null, "Gasto eliminado correctamente");
        });
        // All expenses under the boss code, the collectors' included (the callers filter by IdCobrador).
        app.MapGet("/obtenerGastosPorFechasYCodigoUsuarioCreador", (HttpRequest req) =>
            List(db, req, g => ReportRules.SameCode(g, req.Q("CodigoUsuarioCreador"))));
        app.MapGet("/obtenerGastosPorFechasYIdCobrador", (HttpRequest req) => List(db, req, g => g.I("IdCobrador") == req.QI("IdCobrador")));
    }

    /// <summary>Expenses with FechaGasto in [FechaDesde, FechaHasta] (whole days), newest first.</summary>
    static IResult List(Db db, HttpRequest req, Func<JObject, bool> match)
    {
        DateTime? desde = Json.ParseDate(req.Q("FechaDesde")), hasta = Json.ParseDate(req.Q("FechaHasta"));
        return Json.List(db.Tx(() => db.Set("gastos").Where(g => match(g) && Rules.InRange(g, "FechaGasto", desde, hasta))
            .OrderByDescending(g => g.I("IdGasto")).Select(g => g.DeepClone()).ToList()));
    }
}
