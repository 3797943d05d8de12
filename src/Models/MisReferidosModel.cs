namespace JALRONO.Models;

/// <summary>
/// Referral summary for the current user. Reward settings, balance and movements are shown as
/// received and are never recalculated here.
/// </summary>
public class MisReferidosModel
{
    /// <summary>
    /// False = ruta: usuario.codigo IS NULL aún (aceptó T&C legados pero no hipotecario).
    /// True = ruta normal o legado con código ya generado.
    /// </summary>
    public bool TieneCodigo { get; set; }

    public string? Codigo { get; set; }
    public double Saldo { get; set; }

    /// <summary>"fijo" | "porcentaje"</summary>
    public string ModoPremio { get; set; } = "fijo";

    public double PremioFijoCOP { get; set; }
    public double PremioPorcentaje { get; set; }
    public double SaldoMinimoRetiroCOP { get; set; }

    /// <summary>True si el usuario ya aceptó los T&amp;C vigentes.</summary>
    public bool TerminosAceptados { get; set; }

    /// <summary>Conteo de referidos agrupado por estado.
    /// Solo se incluyen los estados con al menos 1 registro.
    /// Posibles claves: "pendiente_premiado", "premiado", "no_valido",
    /// "no_aplica_ya_existia", "trial_expiro".</summary>
    public Dictionary<string, int> ReferidosPorEstado { get; set; } = [];

    /// <summary>
    /// Starts as an empty list so screens can iterate it without a null check, unless
    /// deserialization writes null.
    /// </summary>
    public List<MovimientoReferidoModel> Movimientos { get; set; } = [];
}

public class AceptarTerminosReferidosModel
{
    public string? IdUsuario { get; set; }        // usado si TieneCodigo = false
    public string? CodigoUsuario { get; set; }    // usado si TieneCodigo = true
    /// <summary>
    /// Marked with null! so the compiler does not warn, but nothing sets it here; assign it before
    /// sending.
    /// </summary>
    public string Version { get; set; } = null!;
}
