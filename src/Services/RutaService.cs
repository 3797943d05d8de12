/*
 * Manages routes on the backend: it creates or updates and deletes them, and lists them by creator
 * code, by IdCobrador, by IdCobrador plus CodigoJefe, or by IdSupervisor. The list calls are GETs
 * that reset the shared client's Accept header to JSON, put the filter in the query string and
 * deserialize the body into a BaseResponse holding a list of RutaModel. The writes POST the
 * RutaModel serialized as UTF-8 JSON and return a plain BaseResponse. This static HttpClient is
 * separate from the one in ReportesService but is shared by every RutaService instance.
 */
using System.Net.Http.Headers;
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Responses;

namespace JALRONO.Services;

public class RutaService
{
    // Estática para evitar el error SocketException (10048) al disponer de HttpClient.
    private static readonly HttpClient httpClient = new();

    /// <summary>
    /// These endpoints are composed when the instance is created. The create and update URLs are
    /// instead built inside CrearActualizarRuta on each call, so they follow App.BaseUrl's current
    /// value.
    /// </summary>
    protected string EndPointObtenerRutasPorCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerRutasPorCodigoUsuarioCreador";
    protected string EndPointObtenerRutasPorIdCobrador { get; set; } = App.BaseUrl + "obtenerRutasPorIdCobrador";
    protected string EndPointObtenerRutasPorIdCobradorYCodigoJefe { get; set; } = App.BaseUrl + "obtenerRutasPorIdCobradorYCodigoJefe";

    protected string EndPointObtenerRutasPorIdSupervisor { get; set; } = App.BaseUrl + "obtenerRutasPorIdSupervisor";

    protected string EndPointEliminarRuta { get; set; } = App.BaseUrl + "eliminarRuta";



    public async Task<BaseResponse> CrearActualizarRuta(RutaModel _ruta)
    {
        // An IdRuta of zero or below selects crearRuta, and anything above selects actualizarRuta:
        // 0 and -1 create, 5 updates. The whole model is sent as the body either way.
        String EndPoint = _ruta.IdRuta <= 0 ? App.BaseUrl + "crearRuta" : App.BaseUrl + "actualizarRuta";

        var json = JsonConvert.SerializeObject(_ruta);
        var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        // This POST does not touch the Accept header, so it sends whatever DefaultRequestHeaders
        // hold from earlier calls on the shared client, if anything.
        var response = await httpClient.PostAsync(EndPoint, content).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse>(_results);
    }

    public async Task<BaseResponse<List<RutaModel>>> ObtenerRutasPorCodigoUsuarioCreador(string CodigoUsuarioCreador)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Built by concatenation, so the code is appended unescaped, and a null code yields an
        // empty parameter value.
        Uri uri = new Uri(EndPointObtenerRutasPorCodigoUsuarioCreador + "?CodigoUsuarioCreador="+ CodigoUsuarioCreador);
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<List<RutaModel>>>(_results);
    }

    public async Task<BaseResponse<List<RutaModel>>> ObtenerRutasPorIdCobrador(int _idCobrador)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // The int id is the only query parameter, for example IdCobrador=8.
        Uri uri = new Uri($"{EndPointObtenerRutasPorIdCobrador}?IdCobrador={_idCobrador}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<List<RutaModel>>>(_results);
    }

    public async Task<BaseResponse<List<RutaModel>>> ObtenerRutasPorIdCobradorYCodigoJefe(int _idCobrador, String CodigoJefe)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Both values go into the query, and CodigoJefe is inserted exactly as given.
        Uri uri = new Uri($"{EndPointObtenerRutasPorIdCobradorYCodigoJefe}?IdCobrador={_idCobrador}&CodigoJefe={CodigoJefe}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<List<RutaModel>>>(_results);
    }

    public async Task<BaseResponse<List<RutaModel>>> ObtenerRutasPorIdSupervisor(int _idSupervisor)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        Uri uri = new Uri($"{EndPointObtenerRutasPorIdSupervisor}?IdSupervisor={_idSupervisor}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<List<RutaModel>>>(_results);
    }

    public async Task<BaseResponse> EliminarRuta(RutaModel ruta)
    {
        // Deletion is a POST of the full serialized model to eliminarRuta, not an HTTP DELETE.
        var json = JsonConvert.SerializeObject(ruta);
        // The using declaration disposes the request content when the method returns.
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        var response = await httpClient.PostAsync(EndPointEliminarRuta, content).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Deserializes into a plain BaseResponse with no payload type, like CrearActualizarRuta.
        // An empty body gives null.
        return JsonConvert.DeserializeObject<BaseResponse>(_results);
    }

}
