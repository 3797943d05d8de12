// Stand-in for the app's REST backend (not available here): routes.
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class RutaEndpoints
{
    static readonly string[] Joined = { "NombreCobrador", "NombreSupervisor", "CantidadClientes", "SaldoPorRuta", "SaldoPorRutaFormateado" };

    public static void Map(WebApplication app, Db db)
    {
        app.MapPost("/crearRuta", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            db.Insert("rutas", Rules.Values(body, Joined.Append("IdRuta").ToArray()), "IdRuta");
            return Json.Ok(null, "Ruta registrada correctamente");
        });
        app.MapPost("/actualizarRuta", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var ruta = db.Set("rutas").FirstOrDefault(r => r.I("IdRuta") == body.I("IdRuta"));
            if (ruta == null) return Json.Fail("La ruta no existe");
            db.Update("rutas", ruta, Rules.Values(body, Joined), "IdRuta", "CodigoUsuarioCreador");
            return Json.Ok(null, "Ruta actualizada correctamente");
        });
        app.MapGet("/obtenerRutasPorCodigoUsuarioCreador", (HttpRequest req) =>
            List(db, r => r.S("CodigoUsuarioCreador").Equals(req.Q("CodigoUsuarioCreador"), StringComparison.OrdinalIgnoreCase)));
        // Empty ⇒ Success=false and Data=null: RutaViewModel reads Data==null, ListaCobradoresViewModel reads Success.
        app.MapGet("/obtenerRutasPorIdCobrador", (HttpRequest req) => List(db, r => r.I("IdCobrador") == req.QI("IdCobrador")));
        app.MapGet("/obtenerRutasPorIdCobradorYCodigoJefe", (HttpRequest req) =>
            List(db, r => r.I("IdCobrador") == req.QI("IdCobrador") && r.S("CodigoUsuarioCreador").Equals(req.Q("CodigoJefe"), StringComparison.OrdinalIgnoreCase)));
        app.MapGet("/obtenerRutasPorIdSupervisor", (HttpRequest req) => List(db, r => r.I("IdSupervisor") == req.QI("IdSupervisor")));
        app.MapPost("/eliminarRuta", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Delete("rutas", r => r.I("IdRuta") == body.I("IdRuta")) > 0
                ? Json.Ok(null, "Ruta eliminada correctamente") : Json.Fail("La ruta no existe");
        });
    }

    /// <summary>Routes with their joins: collector and supervisor names ("Administrador" for 0), client count (text) and Σ client Saldo.</summary>
    static IResult List(Db db, Func<JObject, bool> match) => Json.List(db.Tx(() => db.Set("rutas").Where(match).Select(r =>
    {
        var o = (JObject)r.DeepClone();
        var clientes = db.Set("clientes").Where(c => c.I("IdRuta") == r.I("IdRuta")).ToList();
        o["NombreCobrador"] = r.I("IdCobrador") == 0 ? "Administrador" : db.Set("cobradores").FirstOrDefault(c => c.I("IdCobrador") == r.I("IdCobrador"))?.S("NombreCobrador") ?? "";
        o["NombreSupervisor"] = r.I("IdSupervisor") == 0 ? "Administrador" : db.Set("supervisores").FirstOrDefault(s => s.I("IdSupervisor") == r.I("IdSupervisor"))?.S("NombreSupervisor") ?? "";
        o["CantidadClientes"] = clientes.Count.ToString();
        o["SaldoPorRuta"] = clientes.Sum(c => c.D("Saldo"));
        return o;
    }).ToList()));
}
