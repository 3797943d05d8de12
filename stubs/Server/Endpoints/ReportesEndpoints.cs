// Stand-in for the app's REST backend (not available here): reports (lists by dates, Excel rows, estimates, portfolio, summary, arrears).
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class ReportesEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // ── Lists by dates (yyyyMMdd or yyyy-MM-dd, both days included): every record under the boss code; the callers filter by collector.
        app.MapGet("/obtenerListaDetalladaPrestamosPorFechasYCodigoUsuarioCreador", (HttpRequest req) => Json.List(db.Tx(() =>
            Loans(db, req).Select(p =>
            {
                var o = (JObject)p.DeepClone();
                var c = Rules.Client(db, p.I("IdCliente"));
                o["SaldoPrestamo"] = p.D("Saldo");
                o["NombresCliente"] = c?.S("NombresCliente") ?? "";
                o["SaldoCliente"] = Rules.ClientSaldo(db, p.I("IdCliente"));
                // ValorCapital is never sent by the app: it defaults to the amount lent.
                o["ValorCapital"] = p.D("ValorCapital") > 0 ? p.D("ValorCapital") : p.D("ValorPrestamo");
                Date(o, "FechaPrestamo", p.Dt("FechaPrestamo"));
                Date(o, "FechaVencimiento", ReportRules.Vence(db, p));
                Date(o, "FechaCreacion", p.Dt("FechaCreacion") ?? p.Dt("FechaPrestamo"));
                return o;
            }).ToList())));
        app.MapGet("/obtenerListaDetalladaPagosPorFechasYCodigoUsuarioCreador", (HttpRequest req) => Json.List(db.Tx(() =>
            Pagos(db, req).Select(p =>
            {
                var o = (JObject)p.DeepClone();
                var loan = Rules.Loan(db, p.I("IdPrestamo"));
                var c = Rules.ClientOf(db, p);
                o["SaldoPrestamo"] = loan?.D("Saldo") ?? 0m;
                o["IdCliente"] = c?.I("IdCliente") ?? 0;
                o["NombresCliente"] = c?.S("NombresCliente") ?? "";
                o["SaldoCliente"] = c == null ? 0m : Rules.ClientSaldo(db, c.I("IdCliente"));
                o["NumeroContactoCliente"] = c?.S("NumeroContactoCliente") ?? "";
                o["Latitud"] = (double)p.D("Latitud");
                o["Longitud"] = (double)p.D("Longitud");
                Date(o, "FechaPago", p.Dt("FechaPago"));
                Date(o, "FechaCreacion", p.Dt("FechaCreacion") ?? p.Dt("FechaPago"));
                return o;
            }).ToList())));

        // ── Excel rows (DocumentService): the collector's name, "Admin" for the boss, is what it filters on.
        app.MapGet("/obtenerRptExcelPrestamosPorFechasYCodigoUsuarioCreador", (HttpRequest req) => Json.List(db.Tx(() =>
            Loans(db, req).Select(p =>
            {
                var c = Rules.Client(db, p.I("IdCliente"));
                return new JObject
                {
                    ["NombreCobrador"] = ReportRules.NombreCobrador(db, p.I("IdCobrador")),
                    ["IdPrestamo"] = p.S("IdPrestamo"),
                    ["Cliente"] = ReportRules.NombreCompleto(c),
                    ["TotalPagado"] = (double)Rules.PagadoCuota(db, p),
                    ["Saldo"] = (double)p.D("Saldo"),
                    ["FechaVencimiento"] = Json.Fmt(ReportRules.Vence(db, p) ?? DateTime.MinValue),
                    ["NumDocCliente"] = c?.S("NumDocCliente") ?? "",
                    ["DireccionCliente"] = c?.S("DireccionCliente") ?? "",
                    ["NumeroContactoCliente"] = c?.S("NumeroContactoCliente") ?? "",
                    ["NombreRuta"] = ReportRules.NombreRuta(db, c?.I("IdRuta") ?? 0),
                    ["FechaPrestamo"] = ReportRules.Fecha(p, "FechaPrestamo"),
                    ["ValorPrestamo"] = (double)p.D("ValorPrestamo"),
                    ["Interes"] = (double)p.D("Interes"),
                    ["TotalPagarPrestamo"] = (double)Rules.TotalPagar(p),
                    ["CantidadCuotasPrestamo"] = p.S("CantidadCuotasPrestamo"),
                    ["CuotaPrestamo"] = (double)p.D("CuotaPrestamo"),
                    ["IdCobrador"] = p.I("IdCobrador"),
                };
            }).ToList())));
        app.MapGet("/obtenerRptExcelPagosPorFechasYCodigoUsuarioCreador", (HttpRequest req) => Json.List(db.Tx(() =>
            Pagos(db, req).Select(p =>
            {
                var c = Rules.ClientOf(db, p);
                return new JObject
                {
                    ["FechaPago"] = ReportRules.Fecha(p, "FechaPago"),
                    ["Cliente"] = ReportRules.NombreCompleto(c),
                    ["ValorPago"] = (double)p.D("ValorPago"),
                    ["MetodoPago"] = p.S("MetodoPago"),
                    ["NotaPago"] = p.S("NotaPago"),
                    ["FechaCreacion"] = Json.Fmt(p.Dt("FechaCreacion") ?? p.Dt("FechaPago") ?? DateTime.MinValue),
                    ["Cobrador"] = ReportRules.NombreCobrador(db, p.I("IdCobrador")),
                    ["NombreRuta"] = ReportRules.NombreRuta(db, c?.I("IdRuta") ?? 0),
                };
            }).ToList())));
        app.MapGet("/obtenerRptExcelGastosPorFechasYCodigoUsuarioCreador", (HttpRequest req) => Json.List(db.Tx(() =>
            db.Set("gastos").Where(g => Rules.InScope(db, g, req.Q("CodigoUsuarioCreador")) && Rules.InRange(g, "FechaGasto", Desde(req), Hasta(req)))
                .OrderByDescending(g => g.I("IdGasto")).Select(g => new JObject
                {
                    ["DetalleGasto"] = g.S("DetalleGasto"),
                    ["ValorGasto"] = (double)g.D("ValorGasto"),
                    ["FechaGasto"] = ReportRules.Fecha(g, "FechaGasto"),
                    ["FechaCreacion"] = Json.Fmt(g.Dt("FechaCreacion") ?? g.Dt("FechaGasto") ?? DateTime.MinValue),
                    ["Cobrador"] = ReportRules.NombreCobrador(db, g.I("IdCobrador")),
                    ["NombreRuta"] = ReportRules.NombreRuta(db, g.I("IdRuta")),
                }).ToList())));

        // ── Estimate to collect on FechaActual: Σ installment (at most the balance) of the active loans whose schedule holds that day.
        app.MapGet("/obtenerEstimadoCobrarGeneral", (HttpRequest req) => Estimado(db, req, null));
        app.MapGet("/obtenerEstimadoCobrarPorRuta", (HttpRequest req) => Estimado(db, req, req.QI("IdRuta")));

        // ── Portfolio of a route: Σ balance of its active loans, split into capital and interest in the loan's own proportion.
        app.MapGet("/obtenerCarteraPorIdRuta", (HttpRequest req) =>
        {
            int idRuta = req.QI("IdRuta");
            decimal saldo = 0, capital = 0;
            db.Tx(() =>
            {
                foreach (var p in db.Set("prestamos").Where(p => Rules.Active(p) && idRuta > 0 && Rules.RutaOf(db, p) == idRuta))
                {
                    decimal total = Rules.TotalPagar(p);
                    saldo += p.D("Saldo");
                    capital += total > 0 ? p.D("Saldo") * Math.Min(1, p.D("ValorPrestamo") / total) : p.D("Saldo");
                }
                return 0;
            });
            capital = Math.Round(capital, 2);
            return Json.Ok(new JObject { ["TotalPagarPrestamo"] = saldo, ["CapitalPendiente"] = capital, ["InteresPendiente"] = saldo - capital });
        });

        // ── Financial summary of a period with the optional filters (IdRuta, IdCobrador, IdSupervisor).
        app.MapGet("/obtenerResumenFinanciero", (HttpRequest req) => Json.Ok(db.Tx(() =>
        {
            string code = req.Q("CodigoUsuarioCreador");
            int? idRuta = req.QN("IdRuta"), idCob = req.QN("IdCobrador"), idSup = req.QN("IdSupervisor");
            DateTime? desde = Desde(req), hasta = Hasta(req);
            bool Scope(JObject r) => Rules.InScope(db, r, code, idCob, idRuta, idSup);
            var creditos = db.Set("prestamos").Where(p => Scope(p) && Rules.InRange(p, "FechaPrestamo", desde, hasta)).ToList();
            var pagos = db.Set("pagos").Where(p => Scope(p) && Rules.InRange(p, "FechaPago", desde, hasta)).ToList();
            var activos = db.Set("prestamos").Where(p => Scope(p) && Rules.Active(p)).ToList();
            var gastos = db.Set("gastos").Where(g => Scope(g) && Rules.InRange(g, "FechaGasto", desde, hasta)).ToList();
            var clientes = db.Set("clientes").Where(Scope).ToList();
            // Cash movements belong to a box, not a route: with a route or supervisor filter, those of the filtered routes' collectors.
            var rutas = idRuta > 0 ? new HashSet<int> { idRuta.Value } : idSup > 0 ? Rules.RutasOfSupervisor(db, idSup.Value) : null;
            var cajas = rutas?.Select(r => db.Set("rutas").FirstOrDefault(x => x.I("IdRuta") == r)?.I("IdCobrador") ?? -2).ToHashSet();
            var movs = db.Set("movimientosCaja").Where(m => Rules.InScope(db, m, code, idCob) && (cajas == null || cajas.Contains(m.I("IdCobrador")))
                && Rules.InRange(m, "Fecha", desde, hasta)).ToList();
            return new JObject
            {
                ["FechaDesde"] = desde?.ToString("yyyy-MM-dd") ?? "",
                ["FechaHasta"] = hasta?.ToString("yyyy-MM-dd") ?? "",
                ["Creditos"] = new JObject
                {
                    ["CantidadCreditos"] = creditos.Count,
                    ["TotalColocado"] = creditos.Sum(p => p.D("ValorPrestamo")),
                    ["TotalCapital"] = creditos.Sum(p => p.D("ValorCapital") > 0 ? p.D("ValorCapital") : p.D("ValorPrestamo")),
                    ["TotalSeguros"] = creditos.Sum(p => p.D("ValorSeguro")),
                },
                ["Cobranza"] = new JObject
                {
                    ["CantidadPagos"] = pagos.Count,
                    ["TotalRecaudado"] = pagos.Sum(p => p.D("ValorPago")),
                    ["TotalEfectivo"] = pagos.Where(p => ReportRules.Metodo(p) == "Efectivo").Sum(p => p.D("ValorPago")),
                    ["TotalTransferencia"] = pagos.Where(p => ReportRules.Metodo(p) == "Transferencia").Sum(p => p.D("ValorPago")),
                },
                // The portfolio is as of today, not of the period.
                ["Cartera"] = new JObject { ["CantidadCreditosActivos"] = activos.Count, ["SaldoTotal"] = activos.Sum(p => p.D("Saldo")) },
                ["Gastos"] = new JObject { ["CantidadGastos"] = gastos.Count, ["TotalGastos"] = gastos.Sum(g => g.D("ValorGasto")) },
                ["Clientes"] = new JObject
                {
                    ["TotalClientes"] = clientes.Count,
                    ["ClientesNuevos"] = clientes.Count(c => Rules.InRange(c, "FechaRegistroCliente", desde, hasta)),
                },
                ["Caja"] = new JObject
                {
                    ["TotalEntradas"] = movs.Where(m => m.S("Tipo").Equals("ENTRADA", StringComparison.OrdinalIgnoreCase)).Sum(m => m.D("Valor")),
                    ["TotalSalidas"] = movs.Where(m => m.S("Tipo").Equals("SALIDA", StringComparison.OrdinalIgnoreCase)).Sum(m => m.D("Valor")),
                },
            };
        })));

        // ── Overdue portfolio: active loans with balance past their due date; DiasDeMora = today − due date.
        app.MapGet("/obtenerCarteraVencida", (HttpRequest req) => Json.Ok(db.Tx(() =>
        {
            var tot = ReportRules.Zeros(new[] { "ClientesEnMora", "CreditosVencidos", "Creditos1a30", "Creditos31a60", "Creditos61a90", "CreditosMas90" },
                new[] { "SaldoTotalVencido", "Saldo1a30", "Saldo31a60", "Saldo61a90", "SaldoMas90" });
            var detalle = new JArray();
            foreach (var p in Active(db, req).Where(p => ReportRules.Vencido(db, p)))
            {
                DateTime vence = ReportRules.Vence(db, p)!.Value;
                int dias = (DateTime.Today - vence).Days;
                var o = Row(db, p);
                o["SaldoPrestamo"] = p.D("Saldo");
                o["FechaVencimiento"] = vence.ToString("dd/MM/yyyy");
                o["DiasDeMora"] = dias;
                detalle.Add(o);
                tot["CreditosVencidos"] = tot.I("CreditosVencidos") + 1;
                tot["SaldoTotalVencido"] = tot.D("SaldoTotalVencido") + p.D("Saldo");
                ReportRules.Bucket(tot, Edad(dias), p.D("Saldo"));
            }
            tot["ClientesEnMora"] = detalle.Select(d => ((JObject)d).I("IdCliente")).Distinct().Count();
            return new JObject { ["Totales"] = tot, ["Detalle"] = new JArray(detalle.OrderByDescending(d => ((JObject)d).I("DiasDeMora"))) };
        })));

        // ── Overdue installments: active loans whose scheduled dates before today exceed the installments paid.
        app.MapGet("/obtenerCuotasAtrasadas", (HttpRequest req) => Json.Ok(db.Tx(() =>
        {
            var tot = ReportRules.Zeros(new[] { "ClientesEnMora", "CreditosEnMora", "Creditos1a10", "Creditos11a20", "Creditos21a30", "CreditosMas30" },
                new[] { "CuotasAtrasadasTotales", "SaldoAtrasadoTotal", "Saldo1a10", "Saldo11a20", "Saldo21a30", "SaldoMas30" });
            var detalle = new JArray();
            foreach (var p in Active(db, req))
            {
                decimal cuotas = Rules.CuotasAtrasadas(db, p);
                if (cuotas <= 0) continue;
                decimal atrasado = Rules.SaldoAtrasado(db, p);
                var o = Row(db, p);
                o["CuotasAtrasadas"] = cuotas;
                o["SaldoAtrasado"] = atrasado;
                o["SaldoPrestamo"] = p.D("Saldo");
                detalle.Add(o);
                tot["CreditosEnMora"] = tot.I("CreditosEnMora") + 1;
                tot["CuotasAtrasadasTotales"] = tot.D("CuotasAtrasadasTotales") + cuotas;
                tot["SaldoAtrasadoTotal"] = tot.D("SaldoAtrasadoTotal") + atrasado;
                // Age buckets by days of arrears, as the portfolio balance counts them.
                int dias = ReportRules.DiasAtraso(db, p);
                ReportRules.Bucket(tot, dias <= 10 ? "1a10" : dias <= 20 ? "11a20" : dias <= 30 ? "21a30" : "Mas30", atrasado);
            }
            tot["ClientesEnMora"] = detalle.Select(d => ((JObject)d).I("IdCliente")).Distinct().Count();
            return new JObject { ["Totales"] = tot, ["Detalle"] = new JArray(detalle.OrderByDescending(d => ((JObject)d).D("CuotasAtrasadas"))) };
        })));

        // ── Portfolio balance: active loans, up to date vs in arrears; arrears aged by days since the oldest unpaid scheduled date.
        app.MapGet("/obtenerBalanceCartera", (HttpRequest req) => Json.Ok(db.Tx(() =>
        {
            var o = ReportRules.Zeros(new[] { "TotalCreditosActivos", "CreditosAlDia", "Creditos1a30", "Creditos31a60", "Creditos61a90", "CreditosMas90" },
                new[] { "SaldoTotalCartera", "SaldoAlDia", "SaldoEnRiesgo", "PorcentajeEnRiesgo", "Saldo1a30", "Saldo31a60", "Saldo61a90", "SaldoMas90" });
            foreach (var p in Active(db, req))
            {
                decimal saldo = p.D("Saldo");
                o["TotalCreditosActivos"] = o.I("TotalCreditosActivos") + 1;
                o["SaldoTotalCartera"] = o.D("SaldoTotalCartera") + saldo;
                int dias = ReportRules.DiasAtraso(db, p);
                if (dias == 0) { o["CreditosAlDia"] = o.I("CreditosAlDia") + 1; o["SaldoAlDia"] = o.D("SaldoAlDia") + saldo; continue; }
                o["SaldoEnRiesgo"] = o.D("SaldoEnRiesgo") + saldo;
                ReportRules.Bucket(o, Edad(dias), saldo);
            }
            decimal total = o.D("SaldoTotalCartera");
            o["PorcentajeEnRiesgo"] = total > 0 ? Math.Round(o.D("SaldoEnRiesgo") * 100 / total, 2) : 0m;
            return o;
        })));
    }

    static DateTime? Desde(HttpRequest req) => Json.ParseDate(req.Q("FechaDesde"));
    static DateTime? Hasta(HttpRequest req) => Json.ParseDate(req.Q("FechaHasta"));

    /// <summary>The boss's loans with FechaPrestamo in the period, newest first.</summary>
    static IEnumerable<JObject> Loans(Db db, HttpRequest req) => db.Set("prestamos")
        .Where(p => Rules.InScope(db, p, req.Q("CodigoUsuarioCreador")) && Rules.InRange(p, "FechaPrestamo", Desde(req), Hasta(req)))
        .OrderByDescending(p => p.I("IdPrestamo"));
    /// <summary>The boss's payments with FechaPago in the period, newest first.</summary>
    static IEnumerable<JObject> Pagos(Db db, HttpRequest req) => db.Set("pagos")
        .Where(p => Rules.InScope(db, p, req.Q("CodigoUsuarioCreador")) && Rules.InRange(p, "FechaPago", Desde(req), Hasta(req)))
        .OrderByDescending(p => p.I("IdPago"));
    /// <summary>Active loans of the boss within the optional filters IdRuta, IdCobrador, IdSupervisor.</summary>
    static List<JObject> Active(Db db, HttpRequest req) => db.Set("prestamos")
        .Where(p => Rules.Active(p) && Rules.InScope(db, p, req.Q("CodigoUsuarioCreador"), req.QN("IdCobrador"), req.QN("IdRuta"), req.QN("IdSupervisor"))).ToList();

    /// <summary>A detail row's client and route part.</summary>
    static JObject Row(Db db, JObject loan)
    {
        var c = Rules.Client(db, loan.I("IdCliente"));
        int idRuta = c?.I("IdRuta") ?? 0;
        return new JObject
        {
            ["IdCliente"] = loan.I("IdCliente"),
            ["NombresCliente"] = c?.S("NombresCliente") ?? "",
            ["ApellidosCliente"] = c?.S("ApellidosCliente") ?? "",
            ["NumeroContactoCliente"] = c?.S("NumeroContactoCliente") ?? "",
            ["DireccionCliente"] = c?.S("DireccionCliente") ?? "",
            ["IdRuta"] = idRuta,
            ["NombreRuta"] = ReportRules.NombreRuta(db, idRuta),
            ["IdPrestamo"] = loan.I("IdPrestamo"),
        };
    }

    /// <summary>The age bucket of a number of days late.</summary>
    static string Edad(int dias) => dias <= 30 ? "1a30" : dias <= 60 ? "31a60" : dias <= 90 ? "61a90" : "Mas90";

    static void Date(JObject o, string name, DateTime? d)
    {
        if (d is DateTime x) o[name] = Json.Fmt(x); else o.Remove(name);
    }

    /// <summary>idRuta null = all the boss's routes; a route id ≤ 0 names no route (0).</summary>
    static IResult Estimado(Db db, HttpRequest req, int? idRuta)
    {
        DateTime dia = Json.ParseDate(req.Q("FechaActual"))?.Date ?? DateTime.Today;
        decimal total = db.Tx(() => db.Set("prestamos")
            .Where(p => Rules.Active(p) && Rules.InScope(db, p, req.Q("CodigoUsuarioCreador"), idRuta: idRuta) && idRuta is null or > 0
                && Rules.Schedule(db, p.I("IdPrestamo")).Contains(dia))
            .Sum(p => Math.Min(p.D("CuotaPrestamo"), p.D("Saldo"))));
        return Json.Ok(new JObject { ["ValorACobrar"] = total });
    }
}
