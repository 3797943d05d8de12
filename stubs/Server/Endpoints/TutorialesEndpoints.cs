// Stand-in for the app's REST backend (not available here): the tutorial list, from a data file shipped with the server.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class TutorialesEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // Tutoriales.json ships beside the server; the list goes out in Orden order.
        app.MapGet("/obtenerTutoriales", () =>
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Data", "Tutoriales.json");
            var list = JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(file), Json.Settings)!;
            return Json.List(list.OrderBy(t => t.I("Orden")));
        });
    }
}
