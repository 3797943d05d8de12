// Stand-in for the app's REST backend (not available here): payment schedules, holidays, exceptions and country.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class FechasPagoEndpoints
{
    public static void Map(WebApplication app, Db db)
    {
        // The app generates the dates (PrestamoViewModel/PagoViewModel) and sends them: stored as sent.
        app.MapPost("/crearFechasPago", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            db.Tx(() => { Store(db, body.I("IdPrestamo"), body.S("Fechas"), body.B("OmitirSabados"), body.B("OmitirDomingos")); return 0; });
            return Json.Ok(null, "Fechas de pago registradas correctamente");
        });
        // After a loan edit: stored as sent, unless the loan skips holidays or has exceptions, which are applied again.
        app.MapPost("/actualizarFechasPago", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Tx(() =>
            {
                int id = body.I("IdPrestamo");
                Store(db, id, body.S("Fechas"), body.B("OmitirSabados"), body.B("OmitirDomingos"));
                var prestamo = Rules.Loan(db, id);
                if (prestamo != null && (prestamo.B("OmitirFestivos") || Excepciones(db, id).Count > 0))
                    Regenerar(db, prestamo, body.B("OmitirSabados"), body.B("OmitirDomingos"));
                return Json.Ok(null, "Fechas de pago actualizadas correctamente");
            });
        });
        // Success=false with Data=null when the loan has no schedule (PagoViewModel then creates it).
        app.MapGet("/obtenerFechasPagoPorIdPrestamo", (HttpRequest req) =>
            db.Tx(() => db.Set("fechasPago").FirstOrDefault(f => f.I("IdPrestamo") == req.QI("IdPrestamo"))?.DeepClone()) is JToken f ? Json.Ok(f) : Json.Fail("El crédito no tiene fechas de pago"));
        // Holidays of the loan's country inside its span (up to where its schedule would end when skipping them), the current dates and the flag.
        app.MapGet("/festivosDelCredito", (HttpRequest req) => db.Tx(() =>
        {
            var prestamo = Rules.Loan(db, req.QI("IdPrestamo"));
            if (prestamo == null) return Json.Fail("El crédito no existe");
            var festivos = Festivos(Pais(db, prestamo.S("CodigoUsuarioCreador"), prestamo.I("IdCobrador")));
            var inicio = (prestamo.Dt("FechaPrimerCobro") ?? prestamo.Dt("FechaPrestamo") ?? DateTime.Today).Date;
            var conFestivos = Plan(db, prestamo, bool.TryParse(req.Q("OmitirSabados"), out bool s) && s, bool.TryParse(req.Q("OmitirDomingos"), out bool d) && d, true);
            var fin = conFestivos.Count > 0 ? conFestivos[^1] : inicio;
            return Json.Ok(new JObject
            {
                ["Festivos"] = new JArray(festivos.Where(f => f >= inicio && f <= fin).OrderBy(f => f).Select(f => new JObject { ["Fecha"] = Json.Fmt(f) })),
                ["FechasProgramadas"] = new JArray(Rules.Schedule(db, prestamo.I("IdPrestamo")).Select(Json.Fmt)),
                ["OmitirFestivos"] = prestamo.B("OmitirFestivos")
            });
        }));
        // Success=true even when empty (otherwise the app hides the feature).
        app.MapGet("/excepcionesFechaPago", (HttpRequest req) =>
            Json.Ok(new JArray(db.Tx(() => Excepciones(db, req.QI("IdPrestamo"))).Select(f => new JObject { ["Fecha"] = Json.Fmt(f) }))));
        app.MapPost("/agregarExcepcionFechaPago", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Tx(() =>
            {
                var prestamo = Rules.Loan(db, body.I("IdPrestamo"));
                if (prestamo == null) return Json.Fail("El crédito no existe");
                var ya = Excepciones(db, prestamo.I("IdPrestamo"));
                foreach (var f in (body.Get("Fechas") as JArray ?? new JArray()).Select(t => Json.ParseDate(t.ToString())).OfType<DateTime>().Select(f => f.Date).Distinct().Where(f => !ya.Contains(f)))
                    db.Insert("excepcionesFechaPago", new JObject { ["IdPrestamo"] = prestamo.I("IdPrestamo"), ["Fecha"] = Json.Fmt(f) }, "IdExcepcion");
                Regenerar(db, prestamo, body.B("OmitirSabados"), body.B("OmitirDomingos"));
                return Json.Ok(new JObject(), "Días sin cobro guardados; se recalcularon las fechas de pago");
            });
        });
        app.MapPost("/quitarExcepcionFechaPago", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Tx(() =>
            {
                var prestamo = Rules.Loan(db, body.I("IdPrestamo"));
                if (prestamo == null) return Json.Fail("El crédito no existe");
                var fecha = body.Dt("Fecha")?.Date;
                db.Delete("excepcionesFechaPago", e => e.I("IdPrestamo") == prestamo.I("IdPrestamo") && e.Dt("Fecha")?.Date == fecha);
                Regenerar(db, prestamo, body.B("OmitirSabados"), body.B("OmitirDomingos"));
                return Json.Ok(new JObject(), "Día sin cobro quitado; se recalcularon las fechas de pago");
            });
        });
        // The flag is kept on the loan (OmitirFestivos) and the schedule is generated again.
        app.MapPost("/actualizarOmitirFestivosCredito", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            return db.Tx(() =>
            {
                var prestamo = Rules.Loan(db, body.I("IdPrestamo"));
                if (prestamo == null) return Json.Fail("El crédito no existe");
                prestamo["OmitirFestivos"] = body.B("OmitirFestivos");
                Regenerar(db, prestamo, body.B("OmitirSabados"), body.B("OmitirDomingos"));
                return Json.Ok(new JObject(), "Se actualizaron las fechas de pago del crédito");
            });
        });
        // Plainest reading: the account is "migrated" (uses the stored schedules with exceptions/holidays) when it exists here.
        app.MapGet("/cuentaMigradaFechasPago", (HttpRequest req) =>
            Json.Ok(new JObject { ["Disponible"] = Usuario(db, req.Q("CodigoUsuario")) != null }));
        // Holidays of the collector's country (IdCobrador given) or of the account's, within the range.
        app.MapGet("/festivosEnRango", (HttpRequest req) =>
        {
            var desde = Json.ParseDate(req.Q("FechaInicio")) ?? DateTime.Today;
            var hasta = Json.ParseDate(req.Q("FechaFin")) ?? desde;
            var festivos = Festivos(db.Tx(() => Pais(db, req.Q("CodigoUsuario"), req.QI("IdCobrador"))));
            return Json.Ok(new JObject { ["Festivos"] = new JArray(festivos.Where(f => f >= desde.Date && f <= hasta.Date).OrderBy(f => f).Select(f => new JObject { ["Fecha"] = Json.Fmt(f) })) });
        });
        app.MapPost("/actualizarPaisCuenta", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            if (Usuario(db, body.S("CodigoUsuario")) is not JObject u) return Json.Fail("La cuenta no existe");
            db.Update("usuarios", u, new JObject { ["Pais"] = body.S("Pais").ToUpperInvariant() });
            return Json.Ok(null, "País de la cuenta actualizado");
        });
        app.MapPost("/actualizarPaisCobrador", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            if (db.Set("cobradores").FirstOrDefault(c => c.I("IdCobrador") == body.I("IdCobrador")) is not JObject c) return Json.Fail("El cobrador no existe");
            db.Update("cobradores", c, new JObject { ["Pais"] = body.S("Pais").ToUpperInvariant() });
            return Json.Ok(null, "País del cobrador actualizado");
        });
    }

    static void Store(Db db, int id, string fechas, bool sabados, bool domingos)
    {
        var rec = db.Set("fechasPago").FirstOrDefault(f => f.I("IdPrestamo") == id);
        var values = new JObject { ["IdPrestamo"] = id, ["Fechas"] = fechas, ["OmitirSabados"] = sabados, ["OmitirDomingos"] = domingos };
        if (rec == null) db.Insert("fechasPago", values, "IdFechasPago"); else db.Update("fechasPago", rec, values);
    }

    /// <summary>Generates the loan's schedule again skipping its exceptions (and holidays when OmitirFestivos); stores it and FechaVencimiento.</summary>
    static void Regenerar(Db db, JObject prestamo, bool sabados, bool domingos)
    {
        var fechas = Plan(db, prestamo, sabados, domingos, prestamo.B("OmitirFestivos"));
        Store(db, prestamo.I("IdPrestamo"), Rules.JoinFechas(fechas), sabados, domingos);
        if (fechas.Count > 0) prestamo["FechaVencimiento"] = Json.Fmt(fechas[^1]);
        db.Save("prestamos");
    }

    /// <summary>The loan's dates as PrestamoViewModel builds them: from FechaPrimerCobro (itself the first one) or FechaPrestamo (not one).</summary>
    static List<DateTime> Plan(Db db, JObject prestamo, bool sabados, bool domingos, bool festivos)
    {
        var excluir = Excepciones(db, prestamo.I("IdPrestamo")).ToHashSet();
        if (festivos) excluir.UnionWith(Festivos(Pais(db, prestamo.S("CodigoUsuarioCreador"), prestamo.I("IdCobrador"))));
        var primer = prestamo.Dt("FechaPrimerCobro");
        return Generar((primer ?? prestamo.Dt("FechaPrestamo") ?? DateTime.Today).Date, prestamo.S("TipoCobro"), prestamo.I("CantidadCuotasPrestamo"), sabados, domingos, primer != null, excluir);
    }

    /// <summary>Same rules as PrestamoViewModel.GenerarFechasLocalPreview: only "Cobro diario" skips days.</summary>
    static List<DateTime> Generar(DateTime inicio, string tipoCobro, int cuotas, bool sabados, bool domingos, bool inicioEsPrimera, HashSet<DateTime> excluir)
    {
        var fechas = new List<DateTime>();
        bool Salta(DateTime f) => (domingos && f.DayOfWeek == DayOfWeek.Sunday) || (sabados && f.DayOfWeek == DayOfWeek.Saturday) || excluir.Contains(f.Date);
        var f = inicio;
        switch (tipoCobro)
        {
            case "Cobro diario":
                if (inicioEsPrimera && !Salta(f)) fechas.Add(f);
                for (int intentos = 0; fechas.Count < cuotas && intentos < cuotas * 3; intentos++)
                {
                    f = f.AddDays(1);
                    if (!Salta(f)) fechas.Add(f);
                }
                break;
            case "Cobro semanal":
            case "Cobro quincenal":
                if (inicioEsPrimera) fechas.Add(f);
                while (fechas.Count < cuotas) fechas.Add(f = f.AddDays(tipoCobro == "Cobro semanal" ? 7 : 15));
                break;
            case "Cobro mensual" when inicioEsPrimera:
                for (int i = 0; fechas.Count < cuotas; i++) fechas.Add(inicio.AddMonths(i));
                break;
            default:
                for (int i = 0; i < cuotas; i++) fechas.Add(f = f.AddDays(30));
                break;
        }
        return fechas;
    }

    static List<DateTime> Excepciones(Db db, int idPrestamo) =>
        db.Set("excepcionesFechaPago").Where(e => e.I("IdPrestamo") == idPrestamo).Select(e => e.Dt("Fecha")).OfType<DateTime>().Select(d => d.Date).Distinct().OrderBy(d => d).ToList();

    static JObject? Usuario(Db db, string code) => code == "" ? null : db.Set("usuarios").FirstOrDefault(u =>
        u.S("CodigoUsuario").Equals(code, StringComparison.OrdinalIgnoreCase) || (u.S("CodigoUsuario") == "" && u.S("Email").Equals(code, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The collector's country when set, else the account's, else "CO".</summary>
    static string Pais(Db db, string code, int idCobrador)
    {
        string pais = idCobrador > 0 ? db.Set("cobradores").FirstOrDefault(c => c.I("IdCobrador") == idCobrador)?.S("Pais") ?? "" : "";
        if (pais == "") pais = Usuario(db, code)?.S("Pais") ?? "";
        return pais == "" ? "CO" : pais;
    }

    /// <summary>The holiday catalogue shipped in Data/Festivos.json ({Pais, Fecha, Nombre}).</summary>
    static HashSet<DateTime> Festivos(string pais)
    {
        var list = JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Festivos.json")), Json.Settings)!;
        return list.Where(f => f.S("Pais").Equals(pais, StringComparison.OrdinalIgnoreCase)).Select(f => f.Dt("Fecha")).OfType<DateTime>().Select(d => d.Date).ToHashSet();
    }
}
