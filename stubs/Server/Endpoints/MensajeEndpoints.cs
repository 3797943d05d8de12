// Stand-in for the app's REST backend (not available here): app parameters (message 1) from a data file.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class MensajeEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // Mensajes.json ships beside the server; FechaServidor is the server's today.
        app.MapGet("/obtenerMensaje", (HttpRequest req) =>
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Data", "Mensajes.json");
            var list = JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(file), Json.Settings)!;
            var msg = list.FirstOrDefault(m => m.S("IdMensaje") == req.Q("IdMensaje"));
            if (msg == null) return Json.Fail("No se encontraron registros");
            msg["FechaServidor"] = Json.Fmt(DateTime.Now);
            return Json.Ok(msg);
        });
    }
}
