// Stand-in for the app's REST backend (not available here): cash-box, interest, overdue-age and naming rules of the cash, dashboard and report areas.
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class ReportRules
{
    public const string Inicial = "INICIAL";
    public const string Cierre = "CIERRE";

    /// <summary>The bases of one cash box, newest first (FechaBase, then IdBase): IdCobrador &gt; 0 = that collector's, 0 = the boss's own under his code.</summary>
    public static IEnumerable<JObject> Bases(Db db, string code, int idCobrador) =>
        db.Set("bases").Where(b => b.I("IdCobrador") == idCobrador && (idCobrador > 0 || SameCode(b, code)))
            .OrderByDescending(b => b.Dt("FechaBase")).ThenByDescending(b => b.I("IdBase"));
    public static JObject? LastBase(Db db, string code, int idCobrador) => Bases(db, code, idCobrador).FirstOrDefault();
    /// <summary>
    /// The base a period starting on `desde` builds on: the latest INICIAL dated that day or before, or CIERRE dated before
    /// (a closing already holds its own day); the latest base when the period starts before all of them.
    /// </summary>
    public static JObject? BaseAt(Db db, string code, int idCobrador, DateTime? desde) =>
        Bases(db, code, idCobrador).FirstOrDefault(b => desde == null || (b.S("TipoBase") == Cierre ? b.Dt("FechaBase") < desde.Value.Date : b.Dt("FechaBase") <= desde.Value.Date))
        ?? LastBase(db, code, idCobrador);
    public static bool SameCode(JObject rec, string code) => rec.S("CodigoUsuarioCreador").Equals(code, StringComparison.OrdinalIgnoreCase);

    /// <summary>The cash figures of a box (code + IdCobrador, -1 = all) in a date range, each record by its own date.</summary>
    public record Caja(decimal Prestamos, decimal Seguros, decimal PagosCuota, decimal PagosMora, decimal Efectivo, decimal Transferencia,
        decimal Gastos, decimal Entradas, decimal Salidas)
    {
        public decimal Pagos => PagosCuota + PagosMora;
        /// <summary>CierreCajaViewModel.CalcularNuevaCaja: base + entradas − salidas − préstamos + pagos − gastos + mora + seguros.</summary>
        public decimal Nueva(decimal inicial) => inicial + Entradas - Salidas - Prestamos + PagosCuota - Gastos + PagosMora + Seguros;
    }

    public static Caja CashTotals(Db db, string code, int idCobrador, DateTime? desde, DateTime? hasta)
    {
        bool In(JObject r, string field) => Rules.InScope(db, r, code, idCobrador) && Rules.InRange(r, field, desde, hasta);
        var loans = db.Set("prestamos").Where(p => In(p, "FechaPrestamo")).ToList();
        var pagos = db.Set("pagos").Where(p => In(p, "FechaPago")).ToList();
        var movs = db.Set("movimientosCaja").Where(m => In(m, "Fecha")).ToList();
        // Every payment is cash in; only "InteresMora" is told apart from the installments.
        return new Caja(
            loans.Sum(p => p.D("ValorPrestamo")), loans.Sum(p => p.D("ValorSeguro")),
            pagos.Where(p => p.S("TipoPago") != Rules.Mora).Sum(p => p.D("ValorPago")), pagos.Where(p => p.S("TipoPago") == Rules.Mora).Sum(p => p.D("ValorPago")),
            pagos.Where(p => Metodo(p) == "Efectivo").Sum(p => p.D("ValorPago")), pagos.Where(p => Metodo(p) == "Transferencia").Sum(p => p.D("ValorPago")),
            db.Set("gastos").Where(g => In(g, "FechaGasto")).Sum(g => g.D("ValorGasto")),
            movs.Where(m => m.S("Tipo").Equals("ENTRADA", StringComparison.OrdinalIgnoreCase)).Sum(m => m.D("Valor")),
            movs.Where(m => m.S("Tipo").Equals("SALIDA", StringComparison.OrdinalIgnoreCase)).Sum(m => m.D("Valor")));
    }

    /// <summary>A payment's method; none counts as "Efectivo", the app's default (PagoViewModel, EditPagoViewModel).</summary>
    public static string Metodo(JObject pago) => pago.S("MetodoPago") is { Length: > 0 } m ? m : "Efectivo";

    /// <summary>Interest in a payment: an "InteresMora" payment whole; an installment by its loan's share (TotalPagar − ValorPrestamo) / TotalPagar.</summary>
    public static decimal Interes(Db db, JObject pago)
    {
        if (pago.S("TipoPago") == Rules.Mora) return pago.D("ValorPago");
        if (Rules.Loan(db, pago.I("IdPrestamo")) is not JObject loan) return 0;
        decimal total = Rules.TotalPagar(loan);
        return total > 0 ? pago.D("ValorPago") * Math.Max(0, total - loan.D("ValorPrestamo")) / total : 0;
    }

    /// <summary>The loan's due date: its FechaVencimiento, else the last date of its schedule.</summary>
    public static DateTime? Vence(Db db, JObject loan) =>
        loan.Dt("FechaVencimiento") is DateTime d && d.Year > 1 ? d.Date : Rules.Schedule(db, loan.I("IdPrestamo")).Select(x => (DateTime?)x).LastOrDefault();

    /// <summary>An active loan with balance whose due date has passed (cartera vencida).</summary>
    public static bool Vencido(Db db, JObject loan) => Rules.Active(loan) && loan.D("Saldo") > 0 && Vence(db, loan) < DateTime.Today;

    /// <summary>Days late: today − the oldest scheduled date not covered by the installments paid; 0 when not behind.</summary>
    public static int DiasAtraso(Db db, JObject loan)
    {
        if (Rules.CuotasAtrasadas(db, loan) <= 0) return 0;
        var fechas = Rules.Schedule(db, loan.I("IdPrestamo"));
        decimal cuota = loan.D("CuotaPrestamo");
        int pagadas = cuota > 0 ? (int)Math.Floor(Rules.PagadoCuota(db, loan) / cuota) : 0;
        return pagadas < fechas.Count ? Math.Max(1, (DateTime.Today - fechas[pagadas]).Days) : 0;
    }

    /// <summary>Adds one loan to the age bucket (0-based) of a totals object: Creditos{name} += 1, Saldo{name} += saldo.</summary>
    public static void Bucket(JObject tot, string name, decimal saldo)
    {
        tot["Creditos" + name] = tot.I("Creditos" + name) + 1;
        tot["Saldo" + name] = tot.D("Saldo" + name) + saldo;
    }
    /// <summary>A zero-filled totals object with the given int and money fields.</summary>
    public static JObject Zeros(string[] ints, string[] money)
    {
        var o = new JObject();
        foreach (var n in ints) o[n] = 0;
        foreach (var n in money) o[n] = 0m;
        return o;
    }

    public static string NombreRuta(Db db, int idRuta) => db.Set("rutas").FirstOrDefault(r => r.I("IdRuta") == idRuta)?.S("NombreRuta") ?? "";
    /// <summary>The collector's name; "Admin" for IdCobrador 0 (DocumentService filters the boss's rows by that name).</summary>
    public static string NombreCobrador(Db db, int idCobrador) =>
        idCobrador == 0 ? "Admin" : db.Set("cobradores").FirstOrDefault(c => c.I("IdCobrador") == idCobrador)?.S("NombreCobrador") ?? "";
    public static string NombreCompleto(JObject? cliente) => cliente == null ? "" : $"{cliente.S("NombresCliente")} {cliente.S("ApellidosCliente")}".Trim();
    /// <summary>A stored date as the app parses it back (0001-01-01 when missing: the app's DateTime fields take no null).</summary>
    public static string Fecha(JObject o, string field) => Json.Fmt(o.Dt(field) ?? DateTime.MinValue);
}
