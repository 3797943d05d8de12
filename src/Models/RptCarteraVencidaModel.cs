/*
 * Shapes an overdue-portfolio report as a totals header plus a list of detail rows, both null
 * until assigned. The totals give clients in arrears, overdue credits and overdue balance, split
 * into aging ranges of 1–30, 31–60, 61–90 and over 90. Each detail row carries the client's
 * contact data, an optional route, the loan balance, the due date as text and the days in arrears.
 */
namespace JALRONO.Models;

public class RptCarteraVencidaModel
{
    // Totales del encabezado
    public RptCarteraVencidaTotalesModel Totales { get; set; }

    // Detalle por cliente
    public List<RptCarteraVencidaDetalleModel> Detalle { get; set; }
}

public class RptCarteraVencidaTotalesModel
{
    // Resumen general
    public int ClientesEnMora { get; set; }
    public int CreditosVencidos { get; set; }
    public double SaldoTotalVencido { get; set; }

    // Buckets de antigüedad
    public int Creditos1a30 { get; set; }
    public double Saldo1a30 { get; set; }

    public int Creditos31a60 { get; set; }
    public double Saldo31a60 { get; set; }

    public int Creditos61a90 { get; set; }
    public double Saldo61a90 { get; set; }

    public int CreditosMas90 { get; set; }
    public double SaldoMas90 { get; set; }
}

public class RptCarteraVencidaDetalleModel
{
    // Cliente
    public int IdCliente { get; set; }
    public string NombresCliente { get; set; }
    public string ApellidosCliente { get; set; }
    /// <summary>
    /// Trim drops the edge spaces, so a missing surname gives just the first name, and two null
    /// parts give an empty string.
    /// </summary>
    public string NombreCompletoCliente => $"{NombresCliente} {ApellidosCliente}".Trim();

    public string NumeroContactoCliente { get; set; }
    public string DireccionCliente { get; set; }

    // Ruta
    public int? IdRuta { get; set; }
    public string NombreRuta { get; set; }

    // Crédito vencido
    public int IdPrestamo { get; set; }
    public double SaldoPrestamo { get; set; }
    public string FechaVencimiento { get; set; }
    public int DiasDeMora { get; set; }
}
