// Stand-in for the app's REST backend (not available here): the licence re-check, which always answers 402 (expired).
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class LicenciaEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // LicenciaService reads only the status code: 402 = licence expired. No query value changes the answer.
        app.MapGet("/verificarLicencia", () =>
        {
            var body = new JObject { ["Success"] = false, ["Message"] = "Licencia no vigente", ["Data"] = null };
            return Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, StatusCodes.Status402PaymentRequired);
        });
    }
}
