// Stand-in for the app's REST backend (not available here): payments and the balances they move.
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class PagoEndpoints
{
    static readonly string[] Computed = { "FechaPagoEdited", "ValorPagoFormateado" };

    public static void Map(WebApplication app, Db db)
    {
        // New payment; the loan and client balances are recomputed here too (the app then writes the same values).
        // "InteresMora" payments never reduce a balance. No closing refusal: PagoViewModel and ListaClientesViewModel
        // go on updating balances whatever the answer, and gate on PreFechaUltimoCierreDeCaja themselves.
        async Task<IResult> Crear(HttpRequest req)
        {
            var pago = Rules.Values(await Json.Body(req), Computed.Append("IdPago").ToArray());
            return db.Tx(() =>
            {
                var prestamo = Rules.Loan(db, pago.I("IdPrestamo"));
                if (prestamo == null) return Json.Fail("El crédito no existe");
                db.Insert("pagos", pago, "IdPago");
                Rules.RecalcLoan(db, prestamo);
                db.Save("prestamos");
                Rules.RecalcClient(db, prestamo.I("IdCliente"));
                return Json.Ok(null, "Pago registrado correctamente");
            });
        }
        app.MapPost("/crearPago", Crear);
        app.MapPost("/actualizarPago", Crear);
        // Body {IdPago, IdPrestamo, FechaPago, TipoPago, ValorPago, NotaPago, MetodoPago}: owner and coordinates are kept.
        app.MapPost("/actualizarPagoV2", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Tx(() =>
            {
                var pago = db.Set("pagos").FirstOrDefault(p => p.I("IdPago") == body.I("IdPago"));
                if (pago == null || Rules.Loan(db, pago.I("IdPrestamo")) is not JObject prestamo) return Json.Fail("El pago no existe");
                var values = new JObject();
                foreach (var f in new[] { "FechaPago", "TipoPago", "ValorPago", "NotaPago", "MetodoPago" }) if (body.Get(f) != null) values[f] = body.Get(f)!.DeepClone();
                db.Update("pagos", pago, Rules.Values(values));
                return PrestamoEndpoints.Saldos(db, prestamo, "Pago actualizado correctamente");
            });
        });
        // Delete by IdPago (RptListaPagosViewModel sends only the id).
        app.MapPost("/eliminarPagoV2", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Tx(() =>
            {
                var pago = db.Set("pagos").FirstOrDefault(p => p.I("IdPago") == body.I("IdPago"));
                if (pago == null || Rules.Loan(db, pago.I("IdPrestamo")) is not JObject prestamo) return Json.Fail("El pago no existe");
                db.Delete("pagos", p => p.I("IdPago") == pago.I("IdPago"));
                return PrestamoEndpoints.Saldos(db, prestamo, "Pago eliminado correctamente");
            });
        });
        // V1 loan delete, second step: every payment of the loan.
        app.MapPost("/eliminarPagosPorIdPrestamo", async (HttpRequest req) =>
        {
            int id = (await Json.Body(req)).I("IdPrestamo");
            return db.Tx(() =>
            {
                int n = db.Delete("pagos", p => p.I("IdPrestamo") == id);
                if (Rules.Loan(db, id) is JObject prestamo) { Rules.RecalcLoan(db, prestamo); db.Save("prestamos"); Rules.RecalcClient(db, prestamo.I("IdCliente")); }
                return Json.Ok(null, n == 0 ? "El crédito no tenía pagos registrados" : $"Se eliminaron {n} pago(s) del crédito");
            });
        });
        app.MapGet("/obtenerPagosPorIdPrestamo", (HttpRequest req) =>
            Json.List(db.Tx(() => Rules.Payments(db, req.QI("IdPrestamo")).OrderByDescending(p => p.I("IdPago")).Select(p => p.DeepClone()).ToList())));
        // Payments of every listed loan (IdsPrestamos=3,7,…); Data=[] when none (read unchecked).
        app.MapGet("/obtenerPagosPorIdPrestamoMorosos", (HttpRequest req) =>
        {
            var ids = req.Q("IdsPrestamos").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => int.TryParse(s, out int i) ? i : 0).ToHashSet();
            return Json.Ok(new JArray(db.Tx(() => db.Set("pagos").Where(p => ids.Contains(p.I("IdPrestamo"))).OrderBy(p => p.I("IdPago")).Select(p => p.DeepClone()).ToList())));
        });
        // Σ payments of the boss's scope (all collectors, both types) dated FechaActual.
        app.MapGet("/obtenerTotalPagosDashboard", (HttpRequest req) =>
        {
            var dia = Json.ParseDate(req.Q("FechaActual")) ?? DateTime.Today;
            decimal total = db.Tx(() => db.Set("pagos").Where(p => Rules.InScope(db, p, req.Q("CodigoUsuarioCreador")) && Rules.OnDay(p, "FechaPago", dia)).Sum(p => p.D("ValorPago")));
            return Json.Ok(new JObject { ["ValorCobrado"] = (double)total });
        });
        // Σ today's payments on loans of the route's clients, as text.
        app.MapGet("/obtenerTotalPagosDelDiaPorIdRuta", (HttpRequest req) =>
        {
            decimal total = db.Tx(() => db.Set("pagos").Where(p => Rules.PaidToday(p) && Rules.InScope(db, p, req.Q("CodigoUsuarioCreador"), idRuta: req.QI("IdRuta"))).Sum(p => p.D("ValorPago")));
            return Json.Ok(new JObject { ["ValorCobradoPorRuta"] = Rules.Num(total) });
        });
        app.MapGet("/verificarPagosHoyPorIdPrestamo", (HttpRequest req) =>
            Json.Ok(new JObject { ["PagosHoy"] = db.Tx(() => Rules.Payments(db, req.QI("IdPrestamo")).Any(Rules.PaidToday)) }));
    }
}
