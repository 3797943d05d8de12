/*
 * Holds the user's balance as optional text.
 */
namespace JALRONO.Models;
public class SaldoModel
{
    public string? MiSaldo { get; set; }
}
