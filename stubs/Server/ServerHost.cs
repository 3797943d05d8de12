// Stand-in for the app's REST backend (not available here): builds the web app and maps every endpoint area.
namespace JALRONO.Server;

public static class ServerHost
{
    /// <summary>
    /// Builds the server. Settings: --urls (default http://localhost:5080) and DataDir (command line
    /// --DataDir=…, or env JALRONO_SERVER_DATA; default a folder under the system's temp folder).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]) && Environment.GetEnvironmentVariable("ASPNETCORE_URLS") == null)
            builder.WebHost.UseUrls("http://localhost:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        string dataDir = builder.Configuration["DataDir"] ?? Environment.GetEnvironmentVariable("JALRONO_SERVER_DATA")
            ?? Path.Combine(Path.GetTempPath(), "jalrono-server");
        var db = new Db(dataDir);
        builder.Services.AddSingleton(db);

        var app = builder.Build();
        // Uploaded files (client photos, company logos) are served under the base URL.
        app.MapGet("/archivos/{**ruta}", (string ruta) =>
        {
            string file = Path.GetFullPath(Path.Combine(db.FilesDir, ruta));
            if (!file.StartsWith(db.FilesDir) || !File.Exists(file)) return Results.NotFound();
            return Results.File(file, "application/octet-stream");
        });
        // Each endpoint area is a static class named *Endpoints with Map(WebApplication, Db), one per file in Endpoints/.
        foreach (var area in typeof(ServerHost).Assembly.GetTypes().Where(t => t.IsAbstract && t.IsSealed && t.Name.EndsWith("Endpoints")))
            area.GetMethod("Map")!.Invoke(null, new object[] { app, db });
        return app;
    }
}
