// Stand-in for the app's REST backend (not available here): loans, their balances and cascade deletes.
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class PrestamoEndpoints
{
    static readonly string[] Computed = { "SaldoCliente", "ModalidadInteresTexto" };

    public static void Map(WebApplication app, Db db)
    {
        app.MapPost("/crearPrestamo", async (HttpRequest req) =>
        {
            var prestamo = Rules.Values(await Json.Body(req), Computed.Append("IdPrestamo").ToArray());
            if (prestamo.D("ValorCapital") == 0) prestamo["ValorCapital"] = prestamo.D("ValorPrestamo");
            int id = db.Tx(() =>
            {
                int id = db.Insert("prestamos", prestamo, "IdPrestamo");
                Rules.RecalcClient(db, prestamo.I("IdCliente"));
                return id;
            });
            return Json.Ok(new JObject { ["IdPrestamo"] = id }, "Crédito registrado correctamente");
        });
        // V1: stores the balances the app computed (ListaClientesViewModel fast pay, PagoViewModel due date).
        app.MapPost("/actualizarPrestamo", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var prestamo = Rules.Loan(db, body.I("IdPrestamo"));
            if (prestamo == null) return Json.Fail("El crédito no existe");
            db.Update("prestamos", prestamo, Capital(Rules.Values(body, Computed)), "IdPrestamo");
            return Json.Ok(null, "Crédito actualizado correctamente");
        });
        // V2: stores the loan, recomputes its balance from the payments and the client's; answers the balances.
        app.MapPost("/actualizarPrestamoV2", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Tx(() =>
            {
                var prestamo = Rules.Loan(db, body.I("IdPrestamo"));
                if (prestamo == null) return Json.Fail("El crédito no existe");
                db.Update("prestamos", prestamo, Capital(Rules.Values(body, Computed)), "IdPrestamo", "CodigoUsuarioCreador", "IdCobrador");
                return Saldos(db, prestamo, "Crédito actualizado correctamente");
            });
        });
        // V1 delete (ListaPrestamosViewModel): the loan and its schedule; the app then deletes the payments and writes the client balance.
        app.MapPost("/eliminarPrestamo", async (HttpRequest req) =>
        {
            int id = (await Json.Body(req)).I("IdPrestamo");
            return db.Tx(() =>
            {
                var prestamo = Rules.Loan(db, id);
                if (prestamo == null) return Json.Fail("El crédito no existe");
                DeleteLoans(db, [id]);
                Rules.RecalcClient(db, prestamo.I("IdCliente"));
                return Json.Ok(null, "Crédito eliminado correctamente");
            });
        });
        // V2 delete: loan, payments, schedule and exceptions; answers the client's new balance.
        app.MapPost("/eliminarPrestamoV2", async (HttpRequest req) =>
        {
            int id = (await Json.Body(req)).I("IdPrestamo");
            return db.Tx(() =>
            {
                var prestamo = Rules.Loan(db, id);
                if (prestamo == null) return Json.Fail("El crédito no existe");
                int pagos = db.Delete("pagos", p => p.I("IdPrestamo") == id);
                DeleteLoans(db, [id]);
                return Json.Ok(new JObject
                {
                    ["SaldoPrestamo"] = 0m, ["EstadoPrestamo"] = prestamo.I("EstadoPrestamo"), ["FechaLiquidacion"] = prestamo.Get("FechaLiquidacion")?.DeepClone(),
                    ["SaldoCliente"] = Rules.RecalcClient(db, prestamo.I("IdCliente"))
                }, $"Se eliminó el crédito y {pagos} pago(s) asociados");
            });
        });
        app.MapGet("/obtenerPrestamosPorIdCliente", (HttpRequest req) => List(db, Rules.Loans(db, req.QI("IdCliente"))));
        app.MapGet("/obtenerPrestamosActivosPorIdCliente", (HttpRequest req) => List(db, Rules.Loans(db, req.QI("IdCliente")).Where(Rules.Active)));
        app.MapGet("/obtenerPrestamoPorId", (HttpRequest req) =>
            db.Tx(() => Rules.Loan(db, req.QI("IdPrestamo")) is JObject p ? WithSaldoCliente(db, p) : null) is JToken o ? Json.Ok(o) : Json.Fail("El crédito no existe"));
        app.MapPost("/actualizarSaldoEnPrestamo", async (HttpRequest req) => await SetFields(db, req, "Saldo", "EstadoPrestamo", "FechaLiquidacion"));
        app.MapPost("/actualizarFechaVencimientoPrestamo", async (HttpRequest req) => await SetFields(db, req, "FechaVencimiento"));
        // Active loans of the route's clients joined with client, route and schedule (ListaClientesConCuotasAtrasadasViewModel computes the arrears).
        app.MapGet("/obtenerPrestamosYFechasDePagoPorCodigoUsuarioCreadorYIdRuta", (HttpRequest req) => Json.List(db.Tx(() =>
            db.Set("prestamos").Where(l => Rules.Active(l) && Rules.InScope(db, l, req.Q("CodigoUsuarioCreador"), idRuta: req.QI("IdRuta"))).Select(l =>
            {
                var c = Rules.Client(db, l.I("IdCliente"));
                string fechas = db.Set("fechasPago").FirstOrDefault(f => f.I("IdPrestamo") == l.I("IdPrestamo"))?.S("Fechas") ?? "";
                if (c == null || fechas == "") return null;
                var o = (JObject)l.DeepClone();
                foreach (var f in new[] { "NumDocCliente", "NombresCliente", "ApellidosCliente", "DireccionCliente", "NumeroContactoCliente", "Nota", "IdRuta" }) o[f] = c.Get(f)?.DeepClone();
                o["PosicionCliente"] = c.S("PosicionCliente");
                o["NombreRuta"] = db.Set("rutas").FirstOrDefault(r => r.I("IdRuta") == c.I("IdRuta"))?.S("NombreRuta") ?? "";
                o["IdPrestamo"] = l.S("IdPrestamo");
                o["Fechas"] = fechas;
                o["Saldo"] = c.D("Saldo");
                o["SaldoPrestamo"] = l.D("Saldo");
                return o;
            }).OfType<JToken>().ToList())));
    }

    /// <summary>ValorCapital defaults to ValorPrestamo (the app never sends it on an edit).</summary>
    static JObject Capital(JObject values)
    {
        if (values.Get("ValorCapital") != null && values.D("ValorCapital") == 0) values["ValorCapital"] = values.D("ValorPrestamo");
        return values;
    }

    /// <summary>The loans with their schedules and exceptions (their payments are the caller's).</summary>
    internal static void DeleteLoans(Db db, ICollection<int> ids)
    {
        db.Delete("fechasPago", f => ids.Contains(f.I("IdPrestamo")));
        db.Delete("excepcionesFechaPago", e => ids.Contains(e.I("IdPrestamo")));
        db.Delete("prestamos", l => ids.Contains(l.I("IdPrestamo")));
    }

    /// <summary>Recomputes the loan and its client, saves, and answers SaldosActualizadosResponse.</summary>
    public static IResult Saldos(Db db, JObject prestamo, string msg)
    {
        Rules.RecalcLoan(db, prestamo);
        db.Save("prestamos");
        return Json.Ok(new JObject
        {
            ["SaldoPrestamo"] = prestamo.D("Saldo"), ["EstadoPrestamo"] = prestamo.I("EstadoPrestamo"),
            ["FechaLiquidacion"] = prestamo.Get("FechaLiquidacion")?.DeepClone(), ["SaldoCliente"] = Rules.RecalcClient(db, prestamo.I("IdCliente"))
        }, msg);
    }

    static JToken WithSaldoCliente(Db db, JObject l)
    {
        var o = (JObject)l.DeepClone();
        o["SaldoCliente"] = Rules.ClientSaldo(db, l.I("IdCliente"));
        return o;
    }

    static IResult List(Db db, IEnumerable<JObject> loans) => Json.List(db.Tx(() => loans.OrderBy(l => l.I("IdPrestamo")).Select(l => WithSaldoCliente(db, l)).ToList()));

    /// <summary>Writes only the named fields of the loan named in the body.</summary>
    static async Task<IResult> SetFields(Db db, HttpRequest req, params string[] fields)
    {
        var body = await Json.Body(req);
        var prestamo = Rules.Loan(db, body.I("IdPrestamo"));
        if (prestamo == null) return Json.Fail("El crédito no existe");
        var values = new JObject();
        foreach (var f in fields) values[f] = body.Get(f)?.DeepClone() ?? JValue.CreateNull();
        db.Update("prestamos", prestamo, values);
        return Json.Ok(null, "Crédito actualizado correctamente");
    }
}
