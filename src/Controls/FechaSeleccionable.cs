namespace JALRONO.Controls;

/// <summary>
/// Representa una fecha dentro de un calendario.
/// </summary>
public class FechaSeleccionable
{
    /// <summary>
    /// Holds DateTime.MinValue until assigned; any time-of-day part is stored unchanged.
    /// </summary>
    public DateTime Fecha { get; set; }

    /// <summary>
    /// Indica si esta fecha corresponde a una excepción del período.
    /// </summary>
    public bool Excepcionada { get; set; }
}
