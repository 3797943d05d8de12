/*
 * Holds a delete-image outcome as a success flag and optional error text.
 */
namespace JALRONO.Models.Responses;
public class EliminarImagenResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
