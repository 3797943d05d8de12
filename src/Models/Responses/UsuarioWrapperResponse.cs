/*
 * Wraps one UsuarioModel in a Usuario property, which may be null.
 */
namespace JALRONO.Models.Responses
{
    public class UsuarioWrapperResponse
    {
        public UsuarioModel? Usuario { get; set; }
    }
}
