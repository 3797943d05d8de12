// Stand-in for the app's REST backend (not available here): cash totals of a box over a period (dashboard "dinero en caja").
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class TotalesEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // DashboardViewModel: base − préstamos + pagos − gastos + entradas − salidas + seguros, so TotalPagos holds every payment
        // (installments and InteresMora), which keeps it equal to the closing's new cash over the same days.
        app.MapPost("/obtenerTotalesPorFechasYIdCobrador", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var caja = db.Tx(() => ReportRules.CashTotals(db, body.S("CodigoUsuarioCreador"), body.I("IdCobrador"),
                body.Dt("FechaDesde"), body.Dt("FechaHasta")));
            return Json.Ok(new JObject
            {
                ["CodigoUsuarioCreador"] = body.S("CodigoUsuarioCreador"),
                ["IdCobrador"] = body.I("IdCobrador"),
                ["FechaDesde"] = body.S("FechaDesde"),
                ["FechaHasta"] = body.S("FechaHasta"),
                ["TotalPrestamos"] = caja.Prestamos,
                ["TotalPagos"] = caja.Pagos,
                ["TotalGastos"] = caja.Gastos,
                ["TotalEntradasCaja"] = caja.Entradas,
                ["TotalSalidasCaja"] = caja.Salidas,
                ["TotalSeguros"] = caja.Seguros,
            });
        });
    }
}
