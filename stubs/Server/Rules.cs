// Stand-in for the app's REST backend (not available here): shared balance, schedule and scope rules, mirroring the app's own formulas.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class Rules
{
    public const string Cuota = "Pago a cuota";
    public const string Mora = "InteresMora";

    public static JObject? Client(Db db, int idCliente) => db.Set("clientes").FirstOrDefault(c => c.I("IdCliente") == idCliente);
    public static JObject? Loan(Db db, int idPrestamo) => db.Set("prestamos").FirstOrDefault(p => p.I("IdPrestamo") == idPrestamo);
    public static IEnumerable<JObject> Loans(Db db, int idCliente) => db.Set("prestamos").Where(p => p.I("IdCliente") == idCliente);
    public static IEnumerable<JObject> Payments(Db db, int idPrestamo) => db.Set("pagos").Where(p => p.I("IdPrestamo") == idPrestamo);

    /// <summary>Σ "Pago a cuota" payments of the loan (PagoViewModel.CalcularValores); InteresMora never counts.</summary>
    public static decimal PagadoCuota(Db db, JObject loan) =>
        Payments(db, loan.I("IdPrestamo")).Where(p => p.S("TipoPago") == Cuota).Sum(p => p.D("ValorPago"));

    /// <summary>TotalPagarPrestamo, or Valor × (1 + Interes/100) when it is 0 (PagoViewModel).</summary>
    public static decimal TotalPagar(JObject loan) => loan.D("TotalPagarPrestamo") > 0
        ? loan.D("TotalPagarPrestamo") : loan.D("ValorPrestamo") + loan.D("ValorPrestamo") * loan.D("Interes") / 100;

    /// <summary>Sets the loan's Saldo, EstadoPrestamo and FechaLiquidacion (PagoViewModel.ActualizarEstadoPrestamo); the caller saves.</summary>
    public static void RecalcLoan(Db db, JObject loan)
    {
        decimal saldo = TotalPagar(loan) - PagadoCuota(db, loan);
        loan["Saldo"] = saldo <= 0 ? 0m : saldo;
        loan["EstadoPrestamo"] = saldo <= 0 ? 1 : 0;
        loan["FechaLiquidacion"] = saldo <= 0 ? (loan.Dt("FechaLiquidacion") is DateTime f ? Json.Fmt(f) : Json.Fmt(DateTime.Today)) : JValue.CreateNull();
    }

    /// <summary>Σ Saldo of the client's active loans (obtenerSaldoDelCliente).</summary>
    public static decimal ClientSaldo(Db db, int idCliente) => Loans(db, idCliente).Where(p => p.I("EstadoPrestamo") == 0).Sum(p => p.D("Saldo"));

    /// <summary>Recomputes and stores the client's Saldo; returns it.</summary>
    public static decimal RecalcClient(Db db, int idCliente)
    {
        decimal saldo = ClientSaldo(db, idCliente);
        if (Client(db, idCliente) is JObject c) { c["Saldo"] = saldo; db.Save("clientes"); }
        return saldo;
    }

    /// <summary>The loan's schedule dates (fechasPago.Fechas, "yyyy-MM-dd,…"), ascending.</summary>
    public static List<DateTime> Schedule(Db db, int idPrestamo) => ParseFechas(db.Set("fechasPago").FirstOrDefault(f => f.I("IdPrestamo") == idPrestamo)?.S("Fechas") ?? "");
    public static List<DateTime> ParseFechas(string fechas) =>
        fechas.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Json.ParseDate).OfType<DateTime>().Select(d => d.Date).OrderBy(d => d).ToList();
    public static string JoinFechas(IEnumerable<DateTime> dates) => string.Join(",", dates.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

    /// <summary>#schedule dates before today − installments paid (PagoViewModel: PagadoCuota / Cuota rounded to 2); 0 when not behind.</summary>
    public static decimal CuotasAtrasadas(Db db, JObject loan)
    {
        decimal cuota = loan.D("CuotaPrestamo");
        decimal pagadas = cuota > 0 ? Math.Round(PagadoCuota(db, loan) / cuota, 2) : 0;
        decimal atrasadas = Schedule(db, loan.I("IdPrestamo")).Count(d => d < DateTime.Today) - pagadas;
        return atrasadas > 0 ? atrasadas : 0;
    }
    public static decimal SaldoAtrasado(Db db, JObject loan) => CuotasAtrasadas(db, loan) * loan.D("CuotaPrestamo");

    public static bool Active(JObject loan) => loan.I("EstadoPrestamo") == 0;
    /// <summary>An active loan whose schedule holds today.</summary>
    public static bool PaysToday(Db db, JObject loan) => Active(loan) && Schedule(db, loan.I("IdPrestamo")).Contains(DateTime.Today);
    /// <summary>A payment dated today.</summary>
    public static bool PaidToday(JObject pago) => OnDay(pago, "FechaPago", DateTime.Today);
    public static bool OnDay(JObject o, string field, DateTime day) => o.Dt(field)?.Date == day.Date;
    public static bool InRange(JObject o, string field, DateTime? desde, DateTime? hasta) =>
        o.Dt(field) is DateTime d && (desde == null || d.Date >= desde.Value.Date) && (hasta == null || d.Date <= hasta.Value.Date);

    /// <summary>The client a record belongs to: a client, a loan (IdCliente) or a payment (IdPrestamo → loan).</summary>
    public static JObject? ClientOf(Db db, JObject rec) =>
        rec.Get("IdCliente") != null ? Client(db, rec.I("IdCliente")) : Loan(db, rec.I("IdPrestamo")) is JObject l ? Client(db, l.I("IdCliente")) : null;
    /// <summary>The route of a record: its own IdRuta (clients, expenses) or its client's.</summary>
    public static int RutaOf(Db db, JObject rec) => rec.Get("IdRuta") != null ? rec.I("IdRuta") : ClientOf(db, rec)?.I("IdRuta") ?? 0;

    /// <summary>
    /// Scope filter: boss code (CodigoUsuarioCreador, "" = any), IdCobrador (null or -1 = all, 0 = boss-own),
    /// IdRuta (null or ≤0 = all, via the client's route), IdSupervisor (null or ≤0 = all, via routes with that supervisor).
    /// </summary>
    public static bool InScope(Db db, JObject rec, string code, int? idCobrador = null, int? idRuta = null, int? idSupervisor = null)
    {
        if (code != "" && !rec.S("CodigoUsuarioCreador").Equals(code, StringComparison.OrdinalIgnoreCase)) return false;
        if (idCobrador is int c && c != -1 && rec.I("IdCobrador") != c) return false;
        if (idRuta is > 0 && RutaOf(db, rec) != idRuta) return false;
        if (idSupervisor is > 0 && !RutasOfSupervisor(db, idSupervisor.Value).Contains(RutaOf(db, rec))) return false;
        return true;
    }
    public static HashSet<int> RutasOfSupervisor(Db db, int idSupervisor) =>
        db.Set("rutas").Where(r => r.I("IdSupervisor") == idSupervisor).Select(r => r.I("IdRuta")).ToHashSet();

    /// <summary>A copy of a request body for storing: without the named (computed/joined) fields and without unset dates (0001-01-01).</summary>
    public static JObject Values(JObject body, params string[] drop)
    {
        var v = (JObject)body.DeepClone();
        foreach (var p in v.Properties().ToList())
            if (drop.Any(d => d.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) || p.Value.ToString().StartsWith("0001-01-01")) p.Remove();
        return v;
    }
    /// <summary>The request's scheme://host/ (stored file URLs start with it).</summary>
    public static string BaseUrl(HttpRequest req) => $"{req.Scheme}://{req.Host}/";

    /// <summary>An optional int query value: null when absent or blank.</summary>
    public static int? QN(this HttpRequest req, string name) => int.TryParse(req.Q(name), out int i) ? i : null;

    /// <summary>Money as text the app parses in any culture: no separators, integer when whole.</summary>
    public static string Num(decimal v) => v == Math.Truncate(v) ? Math.Truncate(v).ToString(CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);
}
