/*
 * Declares asynchronous builders of Excel reports, each given a target file name. The credit,
 * payment and expense reports take a user code, a date range and an optional collector id with a
 * collector name for the filter. The financial summary adds an optional route id and route name.
 * The remaining reports receive model data directly, plus a route name for the filter.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JALRONO.Models;

namespace JALRONO.Interfaces
{
    public interface IDocumentService
    {
        Task CrearReporteCreditosExcel(string fileName, string codUser, System.DateTime fechaInicial, System.DateTime fechaFinal, int? idCobrador, string nombreCobradorFiltro);
        Task CrearReportePagosExcel(string fileName, string codUser, System.DateTime fechaInicial, System.DateTime fechaFinal, int? idCobrador, string nombreCobradorFiltro);
        Task CrearReporteGastosExcel(string fileName, string codUser, System.DateTime fechaInicial, System.DateTime fechaFinal, int? idCobrador, string nombreCobradorFiltro);
        Task CrearReporteClientesExcel(string fileName, List<ClienteModel> clientes);
        /// <summary>
        /// Both the route id and the collector id are nullable, so either may be passed as null.
        /// </summary>
        Task CrearReporteResumenFinancieroExcel(string fileName, string codUser, System.DateTime fechaInicial, System.DateTime fechaFinal,
                                                int? idRuta, int? idCobrador,
                                                string nombreRutaFiltro, string nombreCobradorFiltro);
        /// <summary>
        /// These reports take prepared rows or a summary model instead of query parameters, so the
        /// caller supplies the data.
        /// </summary>
        Task CrearReporteCarteraVencidaExcel(
            string fileName,
            List<RptCarteraVencidaDetalleModel> detalle,
            string nombreRutaFiltro
        );
        Task CrearReporteBalanceCarteraExcel(
            string fileName,
            RptBalanceCarteraModel data,
            string nombreRutaFiltro
        );
        Task CrearReporteCuotasAtrasadasExcel(
            string fileName,
            List<RptCuotasAtrasadasDetalleModel> detalle,
            string nombreRutaFiltro
        );
    }
}
