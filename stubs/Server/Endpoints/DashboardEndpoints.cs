// Stand-in for the app's REST backend (not available here): dashboard figures (clients, interest collected, month expenses, profitability trend).
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class DashboardEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // One row per client of the boss: its balance and registration date (DashboardViewModel counts them).
        app.MapGet("/obtenerInformacionClientes", (HttpRequest req) => Json.List(db.Tx(() => db.Set("clientes")
            .Where(c => ReportRules.SameCode(c, req.Q("CodigoUsuarioCreador")))
            .Select(c => new JObject { ["Saldo"] = Rules.ClientSaldo(db, c.I("IdCliente")), ["FechaCreacion"] = ReportRules.Fecha(c, "FechaRegistroCliente") })
            .ToList())));
        // Bodies are camelCase {codigoUsuarioCreador, fechaDesde, fechaHasta, idRuta (text, null = all routes)}.
        app.MapPost("/obtenerInteresesCobrados", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return Json.Ok(new JObject { ["TotalIntereses"] = db.Tx(() => Intereses(db, b.S("codigoUsuarioCreador"), b.Dt("fechaDesde"), b.Dt("fechaHasta"), b.I("idRuta"))) });
        });
        app.MapPost("/obtenerGastosPorMesYIdRuta", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return Json.Ok(new JObject { ["TotalGastosMes"] = db.Tx(() => Gastos(db, b.S("codigoUsuarioCreador"), b.Dt("fechaDesde"), b.Dt("fechaHasta"), b.I("idRuta"))) });
        });
        // The `Meses` months ending at MesReferencia (yyyy-MM), oldest first; Mes is the month as yyyy-MM.
        app.MapGet("/obtenerRentabilidadMensualTendencia", (HttpRequest req) =>
        {
            string code = req.Q("CodigoUsuarioCreador");
            int idRuta = req.QI("IdRuta"), meses = Math.Max(1, req.QI("Meses"));
            var refMes = DateTime.TryParseExact(req.Q("MesReferencia"), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var m) ? m
                : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var puntos = db.Tx(() => Enumerable.Range(0, meses).Select(i => refMes.AddMonths(i - meses + 1)).Select(mes =>
            {
                DateTime fin = mes.AddMonths(1).AddDays(-1);
                decimal intereses = Intereses(db, code, mes, fin, idRuta), gastos = Gastos(db, code, mes, fin, idRuta);
                return new JObject
                {
                    ["Mes"] = mes.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    ["Intereses"] = (double)intereses,
                    ["Gastos"] = (double)gastos,
                    ["UtilidadNeta"] = (double)(intereses - gastos),
                };
            }).ToList());
            return Json.Ok(new JArray(puntos));
        });
    }

    /// <summary>Interest collected by the boss's payments dated in the range (route ≤ 0 = all): see ReportRules.Interes.</summary>
    static decimal Intereses(Db db, string code, DateTime? desde, DateTime? hasta, int idRuta) =>
        Math.Round(db.Set("pagos").Where(p => Rules.InScope(db, p, code, idRuta: idRuta) && Rules.InRange(p, "FechaPago", desde, hasta))
            .Sum(p => ReportRules.Interes(db, p)), 2);

    /// <summary>Σ the boss's expenses dated in the range (route ≤ 0 = all; an expense's route is its own IdRuta).</summary>
    static decimal Gastos(Db db, string code, DateTime? desde, DateTime? hasta, int idRuta) =>
        db.Set("gastos").Where(g => Rules.InScope(db, g, code, idRuta: idRuta) && Rules.InRange(g, "FechaGasto", desde, hasta)).Sum(g => g.D("ValorGasto"));
}
