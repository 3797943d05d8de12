// Stand-in for the app's REST backend (not available here): cash entries and exits (movimientos de caja).
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class MovimientoCajaEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // Stored as sent: the "Caja inicial" entry comes dated 0001-01-01, which keeps it out of every dated total.
        app.MapPost("/crearMovimientoCaja", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var mov = (JObject)body.DeepClone();
            mov.Remove("IdMovimientoCaja");
            db.Insert("movimientosCaja", mov, "IdMovimientoCaja");
            return Json.Ok(null, "Movimiento de caja registrado correctamente");
        });
        // Every movement under the code, newest first (ListaMovimientosCajaViewModel does not sort).
        app.MapGet("/obtenerMovimientosCajaPorCodigoUsuarioCreador", (HttpRequest req) => Json.List(db.Tx(() => db.Set("movimientosCaja")
            .Where(m => ReportRules.SameCode(m, req.Q("CodigoUsuarioCreador")) && !m.B("Eliminado"))
            .OrderByDescending(m => m.I("IdMovimientoCaja")).Select(m => m.DeepClone()).ToList())));
        // "No afecta la caja actual, solamente se quita este registro de esta lista" (the app's warning): hidden from the list, still counted in the cash totals.
        app.MapPost("/eliminarMovimientoCaja", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Tx(() =>
            {
                var mov = db.Set("movimientosCaja").FirstOrDefault(m => m.I("IdMovimientoCaja") == body.I("IdMovimientoCaja") && !m.B("Eliminado"));
                if (mov == null) return Json.Fail("El movimiento de caja no existe");
                mov["Eliminado"] = true;
                db.Save("movimientosCaja");
                return Json.Ok(null, "Movimiento de caja eliminado correctamente");
            });
        });
    }
}
