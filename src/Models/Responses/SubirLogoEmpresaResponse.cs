/*
 * Holds the logo path text of a logo-upload response.
 */
namespace JALRONO.Models.Responses;
public class SubirLogoEmpresaResponse
{
    public string? RutaLogo { get; set; }

}
