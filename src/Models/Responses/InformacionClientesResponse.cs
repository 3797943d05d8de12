namespace JALRONO.Models.Responses
{
    /// <summary>
    /// One row per client of the boss, for the dashboard counts.
    /// </summary>
    public class InformacionClientesResponse
    {
        public decimal Saldo { get; set; }
        /// <summary>
        /// The client's registration date.
        /// </summary>
        public DateTime FechaCreacion { get; set; }
    }
}
