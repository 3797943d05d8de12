// Stand-in for the app's REST backend (not available here): the boss's company data, statement logo and pagaré template.
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class EmpresaEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // One record per boss code. It counts as a company once its data was saved (a bare record may hold only the pagaré template).
        app.MapGet("/obtenerEmpresa", (HttpRequest req) => db.Tx(() =>
        {
            var e = Buscar(db, req.Q("CodigoUsuarioCreador"));
            if (e == null || e.S("NombreEmpresa").Length == 0) return Json.Fail("Aún no has registrado los datos de tu empresa.");
            var data = (JObject)e.DeepClone();
            data.Remove("PlantillaPagare");
            return Json.Ok(data);
        }));

        app.MapPost("/crearEmpresa", async (HttpRequest req) => Guardar(db, await Json.Body(req)));
        app.MapPost("/actualizarEmpresa", async (HttpRequest req) => Guardar(db, await Json.Body(req)));

        // Multipart: CodigoUsuarioCreador, UsuarioLogueado, file "imagen". The file is served under <base>archivos/.
        app.MapPost("/subirLogoEmpresa", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType) return Json.Fail("No se recibió la imagen del logo.");
            var form = await req.ReadFormAsync();
            var imagen = form.Files.GetFile("imagen");
            if (imagen == null || imagen.Length == 0) return Json.Fail("No se recibió la imagen del logo.");
            string ext = Path.GetExtension(imagen.FileName).ToLowerInvariant();
            if (ext is not (".jpg" or ".jpeg" or ".png" or ".webp")) ext = ".jpg";
            using var contenido = new MemoryStream();
            await imagen.CopyToAsync(contenido);
            return db.Tx(() =>
            {
                var e = Obtener(db, form["CodigoUsuarioCreador"].ToString());
                string carpeta = Carpeta(db, e);
                if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
                Directory.CreateDirectory(carpeta);
                File.WriteAllBytes(Path.Combine(carpeta, "logo_empresa" + ext), contenido.ToArray());
                string ruta = $"{req.Scheme}://{req.Host}{req.PathBase}/archivos/empresas/{e.S("IdEmpresa")}/logo_empresa{ext}";
                db.Update("empresas", e, new JObject { ["LogoEmpresa"] = ruta });
                return Json.Ok(new JObject { ["RutaLogo"] = ruta }, "Logo subido correctamente.");
            });
        });

        // Multipart: CodigoUsuarioCreador. Data repeats the outcome as {success:int, message}.
        app.MapPost("/eliminarLogoEmpresa", async (HttpRequest req) =>
        {
            string codigo = req.HasFormContentType ? (await req.ReadFormAsync())["CodigoUsuarioCreador"].ToString() : "";
            return db.Tx(() =>
            {
                var e = Buscar(db, codigo);
                if (e == null) return Json.Fail("No se encontró la empresa.", new JObject { ["success"] = 0, ["message"] = "No se encontró la empresa." });
                if (Directory.Exists(Carpeta(db, e))) Directory.Delete(Carpeta(db, e), true);
                db.Update("empresas", e, new JObject { ["LogoEmpresa"] = "" });
                return Json.Ok(new JObject { ["success"] = 1, ["message"] = "Logo eliminado correctamente." }, "Logo eliminado correctamente.");
            });
        });

        // Callers read Data.PlantillaPagare; the response model puts it at the top level, so it goes in both.
        app.MapGet("/obtenerPlantillaPagare", (HttpRequest req) => db.Tx(() =>
        {
            string plantilla = Buscar(db, req.Q("CodigoUsuarioCreador"))?.S("PlantillaPagare") ?? "";
            if (plantilla.Length == 0) return Json.Fail("No hay una plantilla de pagaré configurada.");
            return Json.Send(true, "", new JObject { ["PlantillaPagare"] = plantilla }, new JObject { ["PlantillaPagare"] = plantilla });
        }));

        // Body in camelCase: {codigoUsuarioCreador, plantillaPagarePersonalizado}.
        app.MapPost("/actualizarPlantillaPagare", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                db.Update("empresas", Obtener(db, b.S("codigoUsuarioCreador")), new JObject { ["PlantillaPagare"] = b.S("plantillaPagarePersonalizado") });
                return Json.Ok(null, "Plantilla guardada correctamente.");
            });
        });
    }

    /// <summary>
    /// Saves the company data keyed by the boss code (after a creation the app sends IdEmpresa=1, so the id is not
    /// the key). The logo and the template are not part of this body and stay.
    /// </summary>
    static IResult Guardar(Db db, JObject b) => db.Tx(() =>
    {
        db.Update("empresas", Obtener(db, b.S("CodigoUsuarioCreador")), b, "IdEmpresa", "CodigoUsuarioCreador", "LogoEmpresa", "PlantillaPagare");
        return Json.Ok(null, "Los datos de la empresa se guardaron correctamente.");
    });

    static JObject? Buscar(Db db, string codigo) => db.Set("empresas").FirstOrDefault(e => e.S("CodigoUsuarioCreador") == codigo);

    /// <summary>The boss's company record, created empty when missing.</summary>
    static JObject Obtener(Db db, string codigo)
    {
        var e = Buscar(db, codigo);
        if (e != null) return e;
        e = new JObject { ["CodigoUsuarioCreador"] = codigo };
        db.Insert("empresas", e, "IdEmpresa");
        return e;
    }

    static string Carpeta(Db db, JObject e) => Path.Combine(db.FilesDir, "empresas", e.S("IdEmpresa"));
}
