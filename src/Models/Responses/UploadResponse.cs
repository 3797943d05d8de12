/*
 * Holds the image path text of an upload response.
 */
namespace JALRONO.Models.Responses
{
    public class UploadResponse
    {
        public string RutaImagen { get; set; }
    }
}
