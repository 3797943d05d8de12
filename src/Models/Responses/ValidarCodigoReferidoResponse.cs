namespace JALRONO.Models.Responses
{
    public class ValidarCodigoReferidoResponse
    {
        /// <summary>
        /// True when the referral code exists.
        /// </summary>
        public bool Valido { get; set; }
    }
}
