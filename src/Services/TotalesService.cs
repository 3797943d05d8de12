/*
 * Requests totals for a creator code, an IdCobrador and a date range. The arguments are packed
 * into an anonymous object and POSTed as JSON on a static shared HttpClient. The reply is
 * deserialized into BaseResponse of TotalesModel.
 */
using Newtonsoft.Json;
using System.Text;
using JALRONO.Models;
using JALRONO.Models.Responses;

namespace JALRONO.Services
{
    public class TotalesService
    {
        private static readonly HttpClient httpClient = new HttpClient();

        protected string EndPointObtenerTotales { get; set; } = $"{App.BaseUrl}obtenerTotalesPorFechasYIdCobrador";


        public async Task<BaseResponse<TotalesModel>?> ObtenerTotalesPorFechasYIdCobrador(string codigoUsuarioCreador, int idCobrador, string fechaDesde, string fechaHasta)
        {
            // These property names become the JSON keys, so renaming any of them changes the
            // request body; the dates pass through as strings in whatever format the caller chose.
            var request = new
            {
                CodigoUsuarioCreador = codigoUsuarioCreador,
                IdCobrador = idCobrador,
                FechaDesde = fechaDesde,
                FechaHasta = fechaHasta
            };

            string cuerpoJson = JsonConvert.SerializeObject(request);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(new Uri(EndPointObtenerTotales), json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The nullable return passes through the null that Newtonsoft gives for an empty
                // body.
                return JsonConvert.DeserializeObject<BaseResponse<TotalesModel>?>(respuesta);
            }
        }
    }
}
