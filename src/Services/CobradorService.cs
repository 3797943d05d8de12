/*
 * Wraps the collector endpoints of the remote API. Each public method turns its argument into
 * either a JSON POST body or a query string and sends it through one HttpClient shared by every
 * instance of the class. The reply body is then deserialized into a BaseResponse. Endpoint
 * addresses are built per instance by appending a route name to App.BaseUrl with no separator
 * added. The GET methods reset the shared client's Accept header to application/json, and that
 * header stays on the client for later POSTs too. The HTTP status code is never checked, so
 * whatever body comes back is what gets deserialized.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALRONO.Models;
using JALRONO.Models.Responses;
using System.Net.Http.Headers;
using System.Text;

namespace JALRONO.Services;

public class CobradorService
{
    /// <summary>
    /// Static, so every CobradorService instance sends through the same client and the same
    /// DefaultRequestHeaders.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient();

    /// <summary>
    /// Property initializers run when an instance is constructed, so a later change to App.BaseUrl
    /// only reaches instances created afterwards.
    /// </summary>
    protected string EndPointObtenerCobrador { get; set; } = App.BaseUrl + "obtenerCobrador";
    protected string EndPointObtenerCobradorPorUsuario { get; set; } = App.BaseUrl + "obtenerCobradorPorUsuario";
    protected string EndPointObtenerCobradoresPorCodigoJefe { get; set; } = App.BaseUrl + "obtenerCobradoresPorCodigoJefe";
    protected string EndPointEliminarCobrador { get; set; } = App.BaseUrl + "eliminarCobrador";
    protected string EndPointActualizarDeviceIdCobrador { get; set; } = App.BaseUrl + "actualizarDeviceIdCobrador";
    protected string EndPointBorrarDeviceCobrador { get; set; } = App.BaseUrl + "borrarDeviceCobrador";

    public async Task<BaseResponse> CrearActualizarCobrador(CobradorModel _cobrador)
    {
        string EndPoint;

        // A non-positive id is treated as a collector not yet stored. IdCobrador 0 posts to
        // crearCobrador and IdCobrador 12 to actualizarCobrador, and both send the whole model as
        // the body.
        if (_cobrador.IdCobrador <= 0)
            EndPoint = App.BaseUrl + "crearCobrador";
        else
            EndPoint = App.BaseUrl + "actualizarCobrador";

        var json = JsonConvert.SerializeObject(_cobrador);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        // ConfigureAwait(false) lets the rest of this method resume on a thread-pool thread rather
        // than the captured context.
        using var response = await httpClient.PostAsync(EndPoint, content).ConfigureAwait(false);
        var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        // The body is deserialized whatever the status code. The content and response are disposed
        // when the method returns, after the string has been read.
        return JsonConvert.DeserializeObject<BaseResponse>(jsonString);
    }

    public async Task<BaseResponse> EliminarCobrador(CobradorModel cobrador)
    {
        var json = JsonConvert.SerializeObject(cobrador);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await httpClient.PostAsync(EndPointEliminarCobrador, content).ConfigureAwait(false);
        var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        return JsonConvert.DeserializeObject<BaseResponse>(jsonString);
    }



    public async Task<BaseResponse> ActualizarDeviceIdCobrador(CobradorModel miCobrador)
    {
        var json = JsonConvert.SerializeObject(miCobrador);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await httpClient.PostAsync(EndPointActualizarDeviceIdCobrador, content).ConfigureAwait(false);
        var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        return JsonConvert.DeserializeObject<BaseResponse>(jsonString);
    }


    public async Task<BaseResponse> BorrarDeviceCobrador(CobradorModel miCobrador)
    {
        var json = JsonConvert.SerializeObject(miCobrador);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await httpClient.PostAsync(EndPointBorrarDeviceCobrador, content).ConfigureAwait(false);
        var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        return JsonConvert.DeserializeObject<BaseResponse>(jsonString);
    }

    public async Task<BaseResponse<CobradorModel>> ObtenerCobrador(CobradorModel _cobrador)
    {
        // Clearing before adding keeps exactly one Accept value on the shared client, however many
        // GETs have run before.
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Null credentials become empty parameters, and EscapeDataString percent-encodes both
        // values. For example, user "ana perez" becomes Usuario=ana%20perez, so spaces, & or = in
        // a password cannot split the query.
        var request = new Uri($"{EndPointObtenerCobrador}?Usuario={Uri.EscapeDataString(_cobrador.UsuarioApp ?? string.Empty)}&Password={Uri.EscapeDataString(_cobrador.PasswordApp ?? string.Empty)}");

        using var response = await httpClient.GetAsync(request).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        return JsonConvert.DeserializeObject<BaseResponse<CobradorModel>>(json);
    }

    public async Task<BaseResponse<CobradorModel>> ObtenerCobradorPorUsuario(string _usuarioApp)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The user name is concatenated into the query exactly as received.
        var request = new Uri(EndPointObtenerCobradorPorUsuario + "?Usuario=" + _usuarioApp);

        using var response = await httpClient.GetAsync(request).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        return JsonConvert.DeserializeObject<BaseResponse<CobradorModel>>(json);
    }
    public async Task<BaseResponse<List<CobradorModel>>> ObtenerCobradoresPorCodigoJefe(string _codigoJefe)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The code is sent as the CodigoJefe query parameter, and the reply is read as a list of
        // CobradorModel.
        var request = new Uri(EndPointObtenerCobradoresPorCodigoJefe + "?CodigoJefe=" + _codigoJefe);

        using var response = await httpClient.GetAsync(request).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        return JsonConvert.DeserializeObject<BaseResponse<List<CobradorModel>>>(json);
    }

}
