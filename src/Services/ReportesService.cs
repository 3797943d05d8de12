/*
 * Fetches report data from the backend over HTTP GET and turns each JSON reply into a typed
 * BaseResponse. Every public method follows the same path: reset the Accept header on the one
 * static HttpClient to JSON, build a URL from an endpoint property plus query parameters, send the
 * request, read the body as a string and deserialize it with Newtonsoft.Json. The endpoint
 * properties are the only per-instance state. The client and its default headers are shared by all
 * instances and all calls. Parameters go into the query text as given, so dates and codes reach
 * the server in whatever format the caller passes.
 */
using System.Net.Http.Headers;
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Excel;
using JALRONO.Models.Responses;

namespace JALRONO.Services;

public class ReportesService
{
    // Estática para evitar el error SocketException (10048) al disponer de HttpClient.
    private static readonly HttpClient httpClient = new();

    /// <summary>
    /// Each endpoint is App.BaseUrl plus a fixed action name, concatenated when the instance is
    /// created, so a later change to App.BaseUrl does not reach an existing instance. No separator
    /// is inserted between the two parts.
    /// </summary>
    protected string EndPointObtenerRptPrestamosPorCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerListaDetalladaPrestamosPorFechasYCodigoUsuarioCreador";
    protected string EndPointObtenerRptPagosPorCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerListaDetalladaPagosPorFechasYCodigoUsuarioCreador";
    protected string EndPointObtenerCarteraPorIdRuta { get; set; } = App.BaseUrl + "obtenerCarteraPorIdRuta";

    /// <summary>
    /// These Excel endpoints use the same query shape as the two report endpoints above: creator
    /// code plus FechaDesde and FechaHasta.
    /// </summary>
    protected string EndPointRptPrestamosPorFechasYCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerRptExcelPrestamosPorFechasYCodigoUsuarioCreador";
    protected string EndPointRptPagosPorFechasYCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerRptExcelPagosPorFechasYCodigoUsuarioCreador";
    protected string EndPointRptGastosPorFechasYCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerRptExcelGastosPorFechasYCodigoUsuarioCreador";
    /// <summary>
    /// The remaining endpoints are used by methods that take either a single FechaActual or
    /// optional IdRuta, IdCobrador and IdSupervisor filters instead of a date range.
    /// </summary>
    protected string EndPointObtenerValorEstimadoCobrarGeneral { get; set; } = App.BaseUrl + "obtenerEstimadoCobrarGeneral";
    protected string EndPointObtenerValorEstimadoCobrarPorRuta { get; set; } = App.BaseUrl + "obtenerEstimadoCobrarPorRuta";
    protected string EndPointObtenerResumenFinanciero { get; set; } = App.BaseUrl + "obtenerResumenFinanciero";
    protected string EndPointObtenerCarteraVencida { get; set; } = App.BaseUrl + "obtenerCarteraVencida";
    protected string EndPointObtenerBalanceCartera { get; set; } = App.BaseUrl + "obtenerBalanceCartera";
    protected string EndPointObtenerCuotasAtrasadas { get; set; } = App.BaseUrl + "obtenerCuotasAtrasadas";


    /// <summary>
    /// Returns the server's reply for one creator code and date range, deserialized as a list of
    /// RptPrestamoModel inside a BaseResponse. An empty body gives null rather than an empty
    /// response object.
    /// </summary>
    public async Task<BaseResponse<List<RptPrestamoModel>>> ObtenerRptPrestamos(string CodigoUsuarioCreador, string FechaDesde, string FechaHasta)
    {
        // Clearing before adding leaves exactly one JSON Accept entry. Without the Clear, each
        // call would append another copy to the shared header collection.
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Example: code ABC with dates d1 and d2 gives
        // endpoint?CodigoUsuarioCreador=ABC&FechaDesde=d1&FechaHasta=d2. Values are inserted
        // without escaping, so an & inside a value would start a new parameter.
        Uri uri = new Uri($"{EndPointObtenerRptPrestamosPorCodigoUsuarioCreador}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}");
        // ConfigureAwait(false) lets the rest of this method continue on a thread-pool thread
        // instead of the caller's context. The caller's own await still resumes the way the caller
        // set it up.
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        // The using declaration disposes the response when the method returns, after its body has
        // been read and deserialized.
        using var _httpContent = response;
        // The body is read whatever the status code, so an error reply goes to the deserializer
        // the same way a success reply does.
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Newtonsoft maps JSON properties onto BaseResponse and the list items by name. A body
        // that is not valid JSON makes this call throw instead of returning.
        return JsonConvert.DeserializeObject<BaseResponse<List<RptPrestamoModel>>>(_results);
    }


    /// <summary>
    /// Follows the same flow as ObtenerRptPrestamos, but calls the payments endpoint and
    /// deserializes the rows as RptPagoModel.
    /// </summary>
    public async Task<BaseResponse<List<RptPagoModel>>> ObtenerRptPagos(string CodigoUsuarioCreador, string FechaDesde, string FechaHasta)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        Uri uri = new Uri($"{EndPointObtenerRptPagosPorCodigoUsuarioCreador}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<List<RptPagoModel>>>(_results);
    }


    /// <summary>
    /// Sends the route id as the only query parameter, for example IdRuta=12. The reply holds a
    /// single TotalPagarPrestamosActivosModel, not a list.
    /// </summary>
    public async Task<BaseResponse<TotalPagarPrestamosActivosModel>> ObtenerCarteraPorIdRuta(int _idRuta)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        Uri uri = new Uri($"{EndPointObtenerCarteraPorIdRuta}?IdRuta={_idRuta}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<TotalPagarPrestamosActivosModel>>(_results);
    }



    /// <summary>
    /// Uses the same query as ObtenerRptPrestamos but calls the Excel endpoint, whose rows
    /// deserialize as RptPrestamoExcelModel.
    /// </summary>
    public async Task<BaseResponse<List<RptPrestamoExcelModel>>> RptPrestamosPorFechasYCodigoUsuarioCreador(string CodigoUsuarioCreador, string FechaDesde, string FechaHasta)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        Uri uri = new Uri($"{EndPointRptPrestamosPorFechasYCodigoUsuarioCreador}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<List<RptPrestamoExcelModel>>>(_results);
    }

    /// <summary>
    /// Works like RptPrestamosPorFechasYCodigoUsuarioCreador, with the payments Excel endpoint and
    /// RptPagoExcelModel rows.
    /// </summary>
    public async Task<BaseResponse<List<RptPagoExcelModel>>> RptPagosPorFechasYCodigoUsuarioCreador(string CodigoUsuarioCreador, string FechaDesde, string FechaHasta)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        Uri uri = new Uri($"{EndPointRptPagosPorFechasYCodigoUsuarioCreador}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<List<RptPagoExcelModel>>>(_results);
    }

    /// <summary>
    /// Works like the other two Excel methods, with the expenses endpoint and RptGastoExcelModel
    /// rows.
    /// </summary>
    public async Task<BaseResponse<List<RptGastoExcelModel>>> RptGastosPorFechasYCodigoUsuarioCreador(string CodigoUsuarioCreador, string FechaDesde, string FechaHasta)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        Uri uri = new Uri($"{EndPointRptGastosPorFechasYCodigoUsuarioCreador}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<List<RptGastoExcelModel>>>(_results);
    }

    /// <summary>
    /// Takes one FechaActual instead of a date range. The value is sent as given, so its format is
    /// whatever the caller formatted.
    /// </summary>
    public async Task<BaseResponse<ValorACobrarModel>> ObtenerValorEstimadoCobrarGeneral(string CodigoUsuarioCreador, string FechaActual)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        Uri uri = new Uri($"{EndPointObtenerValorEstimadoCobrarGeneral}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaActual={FechaActual}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<ValorACobrarModel>>(_results);
    }

    /// <summary>
    /// Adds IdRuta to the general estimate query: IdRuta 4 makes the query end with
    /// &amp;FechaActual=...&amp;IdRuta=4. Both estimate methods deserialize into ValorACobrarModel.
    /// </summary>
    public async Task<BaseResponse<ValorACobrarModel>> ObtenerValorEstimadoCobrarPorRuta(string CodigoUsuarioCreador, string FechaActual, int IdRuta)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        Uri uri = new Uri($"{EndPointObtenerValorEstimadoCobrarPorRuta}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaActual={FechaActual}&IdRuta={IdRuta}");
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<ValorACobrarModel>>(_results);
    }

    public async Task<BaseResponse<RptResumenFinancieroModel>> ObtenerResumenFinanciero(string CodigoUsuarioCreador, string FechaDesde, string FechaHasta, int? IdRuta = null, int? IdCobrador = null, int? IdSupervisor = null)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var url = $"{EndPointObtenerResumenFinanciero}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}";
        // Each optional filter is appended only when it has a value, so the server never receives
        // an empty parameter. Example: IdRuta 3, IdCobrador null and IdSupervisor 7 give
        // ...&FechaHasta=d2&IdRuta=3&IdSupervisor=7.
        if (IdRuta.HasValue) url += $"&IdRuta={IdRuta.Value}";
        if (IdCobrador.HasValue) url += $"&IdCobrador={IdCobrador.Value}";
        if (IdSupervisor.HasValue) url += $"&IdSupervisor={IdSupervisor.Value}";

        // The Uri is created only after every filter has been appended. new Uri throws
        // UriFormatException if the resulting text is not an absolute URI.
        Uri uri = new Uri(url);
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<RptResumenFinancieroModel>>(_results);
    }

    /// <summary>
    /// Uses the same optional-filter scheme as ObtenerResumenFinanciero, but with no date
    /// parameters. When all three filters are null, the query carries only CodigoUsuarioCreador.
    /// </summary>
    public async Task<BaseResponse<RptCarteraVencidaModel>> ObtenerCarteraVencida(string CodigoUsuarioCreador, int? IdRuta = null, int? IdCobrador = null, int? IdSupervisor = null)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var url = $"{EndPointObtenerCarteraVencida}?CodigoUsuarioCreador={CodigoUsuarioCreador}";
        if (IdRuta.HasValue) url += $"&IdRuta={IdRuta.Value}";
        if (IdCobrador.HasValue) url += $"&IdCobrador={IdCobrador.Value}";
        if (IdSupervisor.HasValue) url += $"&IdSupervisor={IdSupervisor.Value}";

        Uri uri = new Uri(url);
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<RptCarteraVencidaModel>>(_results);
    }

    /// <summary>
    /// Builds its query exactly like ObtenerCarteraVencida and differs only in endpoint and result
    /// type, RptBalanceCarteraModel.
    /// </summary>
    public async Task<BaseResponse<RptBalanceCarteraModel>> ObtenerBalanceCartera(string CodigoUsuarioCreador, int? IdRuta = null, int? IdCobrador = null, int? IdSupervisor = null)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var url = $"{EndPointObtenerBalanceCartera}?CodigoUsuarioCreador={CodigoUsuarioCreador}";
        if (IdRuta.HasValue) url += $"&IdRuta={IdRuta.Value}";
        if (IdCobrador.HasValue) url += $"&IdCobrador={IdCobrador.Value}";
        if (IdSupervisor.HasValue) url += $"&IdSupervisor={IdSupervisor.Value}";

        Uri uri = new Uri(url);
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<RptBalanceCarteraModel>>(_results);
    }

    /// <summary>
    /// Builds its query exactly like ObtenerCarteraVencida and deserializes into
    /// RptCuotasAtrasadasModel.
    /// </summary>
    public async Task<BaseResponse<RptCuotasAtrasadasModel>> ObtenerCuotasAtrasadas(string CodigoUsuarioCreador, int? IdRuta = null, int? IdCobrador = null, int? IdSupervisor = null)
    {
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var url = $"{EndPointObtenerCuotasAtrasadas}?CodigoUsuarioCreador={CodigoUsuarioCreador}";
        if (IdRuta.HasValue) url += $"&IdRuta={IdRuta.Value}";
        if (IdCobrador.HasValue) url += $"&IdCobrador={IdCobrador.Value}";
        if (IdSupervisor.HasValue) url += $"&IdSupervisor={IdSupervisor.Value}";

        Uri uri = new Uri(url);
        var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

        using var _httpContent = response;
        var _results = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<BaseResponse<RptCuotasAtrasadasModel>>(_results);
    }
}
