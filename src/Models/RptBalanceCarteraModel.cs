/*
 * Summarises a loan portfolio: active credits and their total balance, then the current part
 * against the at-risk part with its percentage. Each aging range named in the properties gets its
 * own credit count and balance.
 */
namespace JALRONO.Models;

public class RptBalanceCarteraModel
{
    // ── Resumen ────────────────────────────────────────────────────────────
    public int TotalCreditosActivos { get; set; }
    public double SaldoTotalCartera { get; set; }
    public int CreditosAlDia { get; set; }
    public double SaldoAlDia { get; set; }
    public double SaldoEnRiesgo { get; set; }
    public double PorcentajeEnRiesgo { get; set; }

    // ── Buckets de antigüedad ───────────────────────────────────────────────
    public int Creditos1a30 { get; set; }
    public double Saldo1a30 { get; set; }
    public int Creditos31a60 { get; set; }
    public double Saldo31a60 { get; set; }
    public int Creditos61a90 { get; set; }
    public double Saldo61a90 { get; set; }
    public int CreditosMas90 { get; set; }
    public double SaldoMas90 { get; set; }
}
