/*
 * Holds one collected amount as a double; it is the item type of ValorCobradoModel's list.
 */
namespace JALRONO.Models;
public class ValorCobradoDiario
{
    public double ValorCobrado { get; set; }
}
