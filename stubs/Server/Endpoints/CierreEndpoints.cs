// Stand-in for the app's REST backend (not available here): cash closing (totals of a period and the CIERRE record).
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class CierreEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // No base for the box ⇒ Success=false, Data=null (CierreCajaViewModel: "debes registrar la caja inicial").
        app.MapGet("/calcularCierreCaja", (HttpRequest req) => db.Tx(() =>
        {
            string code = req.Q("CodigoUsuarioCreador");
            int idCobrador = req.QI("IdCobrador");
            DateTime? ini = Json.ParseDate(req.Q("FechaInicial")), fin = Json.ParseDate(req.Q("FechaFinal"));
            // -1 = every box of the boss: the boss's own and each collector's.
            var cajas = idCobrador == -1 ? Boxes(db, code) : new List<int> { idCobrador };
            var ultimas = cajas.Select(id => ReportRules.LastBase(db, code, id)).OfType<JObject>().ToList();
            if (ultimas.Count == 0) return Json.Fail("No se encontró la caja inicial");
            var ultima = ultimas.OrderByDescending(b => b.Dt("FechaBase")).ThenByDescending(b => b.I("IdBase")).First();
            var caja = ReportRules.CashTotals(db, code, idCobrador, ini, fin);
            // CajaInicial is the latest base (the screen shows it as "tu caja inicial / tu último cierre"); the new cash builds on
            // the base the period starts from, so a period a closing already holds is not counted twice.
            decimal baseInicial = cajas.Select(id => ReportRules.BaseAt(db, code, id, ini)).OfType<JObject>().Sum(b => b.D("ValorBase"));
            return Json.Ok(new JObject
            {
                ["CajaInicial"] = ultimas.Sum(b => b.D("ValorBase")),
                ["FechaUltimaBase"] = ReportRules.Fecha(ultima, "FechaBase"),
                ["TipoUltimaBase"] = ultima.S("TipoBase"),
                ["TotalEntradasCaja"] = caja.Entradas,
                ["TotalSalidasCaja"] = caja.Salidas,
                ["TotalPrestamos"] = caja.Prestamos,
                ["TotalPagos"] = caja.PagosCuota,
                ["TotalGastos"] = caja.Gastos,
                ["TotalPagosInteresMora"] = caja.PagosMora,
                ["TotalSeguros"] = caja.Seguros,
                ["TotalEfectivo"] = caja.Efectivo,
                ["TotalTransferencia"] = caja.Transferencia,
                ["TotalNuevaCaja"] = caja.Nueva(baseInicial),
            });
        }));

        // Checks the dates against the box's latest base, then writes the CIERRE: FechaBase = FechaFinal, ValorBase = the new cash.
        app.MapPost("/crearBaseV2", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            string code = body.S("CodigoUsuarioCreador");
            int idCobrador = body.I("IdCobrador");
            DateTime? ini = body.Dt("FechaInicial")?.Date, fin = body.Dt("FechaFinal")?.Date;
            return db.Tx(() =>
            {
                var ultima = ReportRules.LastBase(db, code, idCobrador);
                if (ultima == null) return Rechazo("CAJA_INICIAL_NO_REGISTRADA", null, "Debes registrar la caja inicial");
                DateTime fecha = ultima.Dt("FechaBase")!.Value.Date;
                if (ini == null || fin == null || fin < ini) return Rechazo("FECHAS_INVALIDAS", null, "La fecha inicial no puede ser mayor a la fecha final");
                if (ultima.S("TipoBase") == ReportRules.Inicial)
                {
                    if (ini != fecha) return Rechazo("FECHA_INICIAL_DEBE_SER_EXACTA", fecha, "La fecha inicial debe ser la fecha de la caja inicial");
                }
                else if (ini <= fecha || fin <= fecha) return Rechazo("CIERRE_YA_EXISTE", fecha.AddDays(1), "Ya existe un cierre de caja en esas fechas");
                else if (ini != fecha.AddDays(1)) return Rechazo("FECHA_INICIAL_DEBE_SER_SIGUIENTE", fecha.AddDays(1), "La fecha inicial debe ser el día siguiente al último cierre");

                var caja = ReportRules.CashTotals(db, code, idCobrador, ini, fin);
                db.Insert("bases", new JObject
                {
                    ["ValorBase"] = caja.Nueva(ultima.D("ValorBase")),
                    ["FechaBase"] = Json.Fmt(fin.Value),
                    ["TipoBase"] = ReportRules.Cierre,
                    ["CodigoUsuarioCreador"] = code,
                    ["IdCobrador"] = idCobrador,
                }, "IdBase");
                return Json.Ok(new JObject { ["FechaBase"] = Json.Fmt(fin.Value), ["Codigo"] = null }, $"Cierre de caja del {fin:dd-MM-yyyy} realizado correctamente");
            });
        });
    }

    /// <summary>A refused closing: Success=false with Data.Codigo (and FechaEsperada), which CierreCajaViewModel.MostrarRechazoDelCierre reads.</summary>
    static IResult Rechazo(string codigo, DateTime? esperada, string msg) =>
        Json.Fail(msg, new JObject { ["Codigo"] = codigo, ["FechaEsperada"] = esperada is DateTime d ? Json.Fmt(d) : null, ["FechaBase"] = Json.Fmt(DateTime.MinValue) });

    /// <summary>The cash boxes that have bases under the boss code: 0 (his own) and each collector's id.</summary>
    static List<int> Boxes(Db db, string code) =>
        db.Set("bases").Where(b => ReportRules.SameCode(b, code)).Select(b => b.I("IdCobrador")).Distinct().ToList();
}
