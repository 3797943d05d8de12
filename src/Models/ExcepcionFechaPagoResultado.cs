namespace JALRONO.Models;

/// <summary>
/// Data of the exception and holiday-flag calls. The callers read only the envelope's Success and
/// Message, so it carries no fields.
/// </summary>
public class ExcepcionFechaPagoResultado
{
}
