/*
 * Shapes a financial summary for a date range whose bounds are kept as text. Six sections cover
 * credits placed, collections split into cash and transfer, the active portfolio, expenses, client
 * counts, and cash-box entries and exits. Each section property is null until assigned, so check
 * it before reading its fields.
 */
namespace JALRONO.Models;

public class RptResumenFinancieroModel
{
    public string? FechaDesde { get; set; }
    public string? FechaHasta { get; set; }
    public RptResumenFinancieroCreditosModel Creditos { get; set; }
    public RptResumenFinancieroCobranzaModel Cobranza { get; set; }
    public RptResumenFinancieroCarteraModel Cartera { get; set; }
    public RptResumenFinancieroGastosModel Gastos { get; set; }
    public RptResumenFinancieroClientesModel Clientes { get; set; }
    public RptResumenFinancieroCajaModel Caja { get; set; }
}

public class RptResumenFinancieroCreditosModel
{
    public int CantidadCreditos { get; set; }
    /// <summary>
    /// Money totals in these sections are doubles, while counts are ints.
    /// </summary>
    public double TotalColocado { get; set; }
    public double TotalCapital { get; set; }
    public double TotalSeguros { get; set; }
}

public class RptResumenFinancieroCobranzaModel
{
    public int CantidadPagos { get; set; }
    public double TotalRecaudado { get; set; }
    public double TotalEfectivo { get; set; }
    public double TotalTransferencia { get; set; }
}

public class RptResumenFinancieroCarteraModel
{
    public int CantidadCreditosActivos { get; set; }
    public double SaldoTotal { get; set; }
}

public class RptResumenFinancieroGastosModel
{
    public int CantidadGastos { get; set; }
    public double TotalGastos { get; set; }
}

public class RptResumenFinancieroClientesModel
{
    public int TotalClientes { get; set; }
    /// <summary>
    /// Counts new clients separately from the overall client total.
    /// </summary>
    public int ClientesNuevos { get; set; }
}

public class RptResumenFinancieroCajaModel
{
    public double TotalEntradas { get; set; }
    public double TotalSalidas { get; set; }
}
