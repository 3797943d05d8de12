// Stand-in for the app's REST backend (not available here): clients, their order on the route, balances and photos.
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class ClienteEndpoints
{
    static readonly string[] Computed = { "NombreCompletoCliente", "FechaRegistroEdited", "NombreRuta", "IdPrestamo" };
    const string Avatar = "archivos/Clientes/iconocliente.png";

    public static void Map(WebApplication app, Db db)
    {
        // Creation answers Data {IdCliente}; ClienteViewModel tells a creation from an update by Data != null.
        app.MapPost("/crearCliente", async (HttpRequest req) =>
        {
            var cliente = Rules.Values(await Json.Body(req), Computed.Append("IdCliente").ToArray());
            cliente["Saldo"] = 0m;
            cliente["ImagenCliente"] = Rules.BaseUrl(req) + Avatar;
            int id = db.Insert("clientes", cliente, "IdCliente");
            return Json.Ok(new JObject { ["IdCliente"] = id }, "Cliente registrado correctamente");
        });
        // Update answers Data=null. Creator, balance (from loans) and photo are kept: the photo changes only through
        // subirImagenCliente/eliminarImagenCliente (the list sends it back with its cache-busting query when it saves a location).
        app.MapPost("/actualizarCliente", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var cliente = Rules.Client(db, body.I("IdCliente"));
            if (cliente == null) return Json.Fail("El cliente no existe");
            db.Update("clientes", cliente, Rules.Values(body, Computed), "IdCliente", "CodigoUsuarioCreador", "IdCobrador", "Saldo", "ImagenCliente");
            return Json.Ok(null, "Cliente actualizado correctamente");
        });
        app.MapGet("/obtenerClientesPorCodigoUsuarioCreador", (HttpRequest req) =>
            List(db, db.Set("clientes").Where(c => Boss(c, req.Q("CodigoUsuarioCreador")))));
        app.MapGet("/obtenerClientesPorIdRuta", (HttpRequest req) => List(db, db.Set("clientes").Where(c => c.I("IdRuta") == req.QI("IdRuta"))));
        app.MapGet("/obtenerClientesPorNumeroDocumento", (HttpRequest req) =>
            List(db, db.Set("clientes").Where(c => Boss(c, req.Q("CodigoUsuarioCreador")) && c.S("NumDocCliente").Trim() == req.Q("NumDocCliente").Trim())));
        // Always Data: the callers read Data.MiSaldo unchecked. Computed from the loans and their payments (RecalcLoan's
        // formula), not from the stored balances, which the callers verify and write back with it.
        app.MapGet("/obtenerSaldoDelCliente", (HttpRequest req) => Json.Ok(new JObject
        {
            ["MiSaldo"] = Rules.Num(db.Tx(() => Rules.Loans(db, req.QI("IdCliente")).Sum(l => Math.Max(0m, Rules.TotalPagar(l) - Rules.PagadoCuota(db, l)))))
        }));
        app.MapPost("/actualizarSaldoEnCliente", async (HttpRequest req) => await SetField(db, req, "Saldo"));
        app.MapPost("/actualizarPosicionCliente", async (HttpRequest req) => await SetField(db, req, "PosicionCliente"));
        app.MapGet("/obtenerClientesConPagosHoy", (HttpRequest req) => List(db, db.Tx(() =>
        {
            var ids = db.Set("pagos").Where(Rules.PaidToday).Select(p => Rules.ClientOf(db, p)?.I("IdCliente") ?? 0).ToHashSet();
            return db.Set("clientes").Where(c => Boss(c, req.Q("CodigoUsuarioCreador")) && ids.Contains(c.I("IdCliente"))).ToList();
        })));
        app.MapGet("/obtenerClientesQuePaganHoy", (HttpRequest req) => List(db, db.Tx(() =>
            db.Set("clientes").Where(c => Boss(c, req.Q("CodigoUsuarioCreador")) && Rules.Loans(db, c.I("IdCliente")).Any(l => Rules.PaysToday(db, l))).ToList()),
            "No hay clientes con pagos pendientes para hoy"));
        // Moving a client to an earlier stop: PosicionNueva ≤ Posicion < PosicionVieja, ascending; Data=[] when none (iterated unchecked).
        app.MapGet("/obtenerClientesDesdePosicionNuevaAscendentePorRuta", (HttpRequest req) => Json.Ok(new JArray(Join(db,
            db.Set("clientes").Where(c => c.I("IdRuta") == req.QI("IdRuta") && c.I("PosicionCliente") >= req.QI("PosicionNueva") && c.I("PosicionCliente") < req.QI("PosicionVieja"))))));
        // Moving it later: PosicionVieja < Posicion ≤ PosicionNueva, descending.
        app.MapGet("/obtenerClientesDesdePosicionNuevaDescendentePorRuta", (HttpRequest req) => Json.Ok(new JArray(Join(db,
            db.Set("clientes").Where(c => c.I("IdRuta") == req.QI("IdRuta") && c.I("PosicionCliente") > req.QI("PosicionVieja") && c.I("PosicionCliente") <= req.QI("PosicionNueva"))).Reverse())));
        // Clients of the route (IdRuta ≤ 0: all the boss's routes, the reports hub's "all routes") with a loan past its due date that still has a balance.
        app.MapGet("/obtenerClientesMorososPorCodigoUsuarioCreadorYIdRuta", (HttpRequest req) => List(db, db.Tx(() =>
            db.Set("clientes").Where(c => Boss(c, req.Q("CodigoUsuarioCreador")) && (req.QI("IdRuta") <= 0 || c.I("IdRuta") == req.QI("IdRuta"))
                && Rules.Loans(db, c.I("IdCliente")).Any(l => Rules.Active(l) && l.D("Saldo") > 0 && l.Dt("FechaVencimiento") is DateTime v && v.Date < DateTime.Today)).ToList())));
        // Cascade: the client, its loans, their payments, schedules and exceptions. Refused while the client has payments today.
        app.MapPost("/eliminarClientePrestamosYPagos", async (HttpRequest req) =>
        {
            int id = (await Json.Body(req)).I("IdCliente");
            return db.Tx(() =>
            {
                if (Rules.Client(db, id) == null) return Resultado(false, "El cliente no existe");
                if (Rules.Loans(db, id).Any(l => Rules.Payments(db, l.I("IdPrestamo")).Any(Rules.PaidToday)))
                    return Resultado(false, "El cliente tiene pagos registrados hoy, no se puede eliminar hasta realizar el cierre de caja");
                var loans = Rules.Loans(db, id).Select(l => l.I("IdPrestamo")).ToHashSet();
                int pagos = db.Delete("pagos", p => loans.Contains(p.I("IdPrestamo")));
                PrestamoEndpoints.DeleteLoans(db, loans);
                db.Delete("clientes", c => c.I("IdCliente") == id);
                return Resultado(true, $"Se eliminó el cliente junto con {loans.Count} crédito(s) y {pagos} pago(s)");
            });
        });
        // Multipart: file part "imagen" ({idCliente}.jpg/.png/.webp) and text "idCliente"; answers the path relative to the base URL.
        app.MapPost("/subirImagenCliente", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var file = form.Files["imagen"];
            var cliente = Rules.Client(db, int.TryParse(form["idCliente"], out int id) ? id : 0);
            if (file == null || file.Length == 0 || cliente == null) return Json.Fail("No se recibió la imagen o el cliente no existe");
            string ext = Path.GetExtension(file.FileName) is ".png" or ".webp" ? Path.GetExtension(file.FileName) : ".jpg";
            string rel = $"archivos/Clientes/{id}{ext}";
            Directory.CreateDirectory(Path.Combine(db.FilesDir, "Clientes"));
            foreach (var old in Directory.GetFiles(Path.Combine(db.FilesDir, "Clientes"), $"{id}.*")) File.Delete(old);
            await using (var fs = File.Create(Path.Combine(db.FilesDir, "Clientes", id + ext))) await file.CopyToAsync(fs);
            db.Update("clientes", cliente, new JObject { ["ImagenCliente"] = Rules.BaseUrl(req) + rel });
            return Json.Ok(new JObject { ["RutaImagen"] = rel }, "Imagen subida correctamente");
        });
        // Body {idCliente, nombreArchivo}: deletes the file and puts the default avatar back. Deleting a client, the list
        // removes the photo after the client is gone: the file still goes.
        app.MapPost("/eliminarImagenCliente", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var cliente = Rules.Client(db, body.I("idCliente"));
            string name = Path.GetFileName(body.S("nombreArchivo"));
            string file = Path.Combine(db.FilesDir, "Clientes", name);
            if (name == "" || name == "iconocliente.png" || cliente == null && !File.Exists(file)) return Json.Fail("No se pudo eliminar la imagen", new JObject { ["Success"] = false, ["Error"] = "Imagen no encontrada" });
            File.Delete(file);
            if (cliente != null) db.Update("clientes", cliente, new JObject { ["ImagenCliente"] = Rules.BaseUrl(req) + Avatar });
            return Json.Ok(new JObject { ["Success"] = true, ["Error"] = null }, "Imagen eliminada correctamente");
        });
        app.MapGet("/verificarPagosHoy", (HttpRequest req) => Json.Ok(new JObject
        {
            ["PagosHoy"] = db.Tx(() => Rules.Loans(db, req.QI("IdCliente")).Any(l => Rules.Payments(db, l.I("IdPrestamo")).Any(Rules.PaidToday)))
        }));
    }

    static bool Boss(JObject c, string code) => c.S("CodigoUsuarioCreador").Equals(code, StringComparison.OrdinalIgnoreCase);

    /// <summary>Clients with the joined route name and full name, in route order.</summary>
    static IEnumerable<JToken> Join(Db db, IEnumerable<JObject> clientes) => db.Tx(() =>
        clientes.OrderBy(c => c.I("IdRuta")).ThenBy(c => c.I("PosicionCliente")).Select(c =>
        {
            var o = (JObject)c.DeepClone();
            o["NombreRuta"] = db.Set("rutas").FirstOrDefault(r => r.I("IdRuta") == c.I("IdRuta"))?.S("NombreRuta") ?? "";
            return o;
        }).ToList());

    static IResult List(Db db, IEnumerable<JObject> clientes, string empty = "No se encontraron registros")
    {
        var list = Join(db, clientes).ToList();
        return list.Count == 0 ? Json.Fail(empty) : Json.Ok(new JArray(list));
    }

    /// <summary>Writes one field of the client named in the body.</summary>
    static async Task<IResult> SetField(Db db, HttpRequest req, string field)
    {
        var body = await Json.Body(req);
        var cliente = Rules.Client(db, body.I("IdCliente"));
        if (cliente == null) return Json.Fail("El cliente no existe");
        db.Update("clientes", cliente, new JObject { [field] = body.Get(field)?.DeepClone() ?? 0 });
        return Json.Ok(null, "Cliente actualizado correctamente");
    }

    static IResult Resultado(bool ok, string msg) =>
        Json.Send(ok, msg, new JObject { ["Exito"] = ok, ["Mensaje"] = msg, ["MensajeLargo"] = msg });
}
