/*
 * Calls the two cash-closing endpoints of the API. One GET computes totals for a role, creator
 * code, collector id and date range. One POST sends the same five values as JSON and returns the
 * saved closing. Both send only the calendar date in yyyy-MM-dd form, so any time of day is
 * dropped. The class holds its own static HttpClient, separate from the other services, and does
 * not touch the Accept header.
 */
using JALRONO.Models;
using JALRONO.Models.Responses;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace JALRONO.Services
{
    public class CierreCajaService
    {
        protected string EndPointCalcularCierreCaja { get; set; } = $"{App.BaseUrl}calcularCierreCaja";
        protected string EndPointCrearBaseV2 { get; set; } = $"{App.BaseUrl}crearBaseV2";

        /// <summary>
        /// Shared by all instances of this class only, and not by the other services.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        

        public async Task<BaseResponse<TotalesCierreCajaModel>> CalcularCierreCaja(string rol, string codigoUsuarioCreador, int idCobrador, DateTime fechaInicial, DateTime fechaFinal)
        {
            // The text values go through Uri.EscapeDataString, so an & inside the creator code
            // stays part of the value. A null rol or code makes EscapeDataString throw before any
            // request is sent.
            Uri uri = new Uri($"{EndPointCalcularCierreCaja}?Rol={Uri.EscapeDataString(rol)}&CodigoUsuarioCreador={Uri.EscapeDataString(codigoUsuarioCreador)}&IdCobrador={idCobrador}&FechaInicial={fechaInicial:yyyy-MM-dd}&FechaFinal={fechaFinal:yyyy-MM-dd}");
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<TotalesCierreCajaModel>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        public async Task<BaseResponse<CierreGuardadoModel>> CrearBaseV2(string rol, string codigoUsuarioCreador, int idCobrador, DateTime fechaInicial, DateTime fechaFinal)
        {
            // The anonymous object's property names become the JSON keys. The dates are
            // preformatted as strings so the serializer does not emit full timestamps.
            var datos = new
            {
                Rol = rol,
                CodigoUsuarioCreador = codigoUsuarioCreador,
                IdCobrador = idCobrador,
                FechaInicial = fechaInicial.ToString("yyyy-MM-dd"),
                FechaFinal = fechaFinal.ToString("yyyy-MM-dd")
            };

            string json_Object = JsonConvert.SerializeObject(datos);
            using (var json = new StringContent(json_Object, System.Text.Encoding.UTF8, "application/json"))
            {
                using HttpResponseMessage response = await httpClient.PostAsync(EndPointCrearBaseV2, json).ConfigureAwait(false);
                string str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The status code is not checked; whatever body returns is parsed, and an empty
                // body gives null.
                return JsonConvert.DeserializeObject<BaseResponse<CierreGuardadoModel>>(str);
            }
        }

        
    }
}
