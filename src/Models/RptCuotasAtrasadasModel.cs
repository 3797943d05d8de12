/*
 * Shapes a late-instalments report as a totals header and a list of detail rows, both null until
 * assigned. The totals count clients and credits in arrears, sum the late instalments and the
 * overdue amount, and split credits into ranges of 1–10, 11–20, 21–30 and over 30. Each detail row
 * adds client contact data, an optional route, the late instalment count, the overdue amount and
 * the loan balance.
 */
namespace JALRONO.Models;

public class RptCuotasAtrasadasModel
{
    // Totales del encabezado
    public RptCuotasAtrasadasTotalesModel Totales { get; set; }

    // Detalle por cliente / crédito
    public List<RptCuotasAtrasadasDetalleModel> Detalle { get; set; }
}

public class RptCuotasAtrasadasTotalesModel
{
    // Resumen general
    public int ClientesEnMora { get; set; }
    public int CreditosEnMora { get; set; }
    /// <summary>
    /// The instalment total is a double, so it can hold partial instalments.
    /// </summary>
    public double CuotasAtrasadasTotales { get; set; }
    public double SaldoAtrasadoTotal { get; set; }

    // Buckets de antigüedad
    public int Creditos1a10 { get; set; }
    public double Saldo1a10 { get; set; }

    public int Creditos11a20 { get; set; }
    public double Saldo11a20 { get; set; }

    public int Creditos21a30 { get; set; }
    public double Saldo21a30 { get; set; }

    public int CreditosMas30 { get; set; }
    public double SaldoMas30 { get; set; }
}

public class RptCuotasAtrasadasDetalleModel
{
    // Cliente
    public int IdCliente { get; set; }
    public string NombresCliente { get; set; }
    public string ApellidosCliente { get; set; }
    /// <summary>
    /// Trimmed, so null or empty name parts leave no leading or trailing space.
    /// </summary>
    public string NombreCompletoCliente => $"{NombresCliente} {ApellidosCliente}".Trim();

    public string NumeroContactoCliente { get; set; }
    public string DireccionCliente { get; set; }

    // Ruta
    public int? IdRuta { get; set; }
    public string NombreRuta { get; set; }

    // Crédito
    public int IdPrestamo { get; set; }
    /// <summary>
    /// This is a double, as in the totals, so a row can hold a partial instalment.
    /// </summary>
    public double CuotasAtrasadas { get; set; }
    public double SaldoAtrasado { get; set; }
    public double SaldoPrestamo { get; set; }
}
