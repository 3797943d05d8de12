// Stand-in for the app's REST backend (not available here): the boss's account (usuarios), login look-up, profile, e-mail and password codes, referral programme.
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class UsuarioEndpoints
{
    // Reward terms this stand-in offers; they are copied into the owner's referral record when he accepts the terms.
    static readonly JObject Premio = new() { ["ModoPremio"] = "fijo", ["PremioFijoCOP"] = 20000, ["PremioPorcentaje"] = 0, ["SaldoMinimoRetiroCOP"] = 50000 };

    public static void Map(WebApplication app, Db db)
    {
        // Licence fields (TieneAcceso, AccesoRutaX, TipoLicencia, FechaCorte) are stored exactly as the app sends them.
        app.MapPost("/crearUsuario", async (HttpRequest req) =>
        {
            var u = await Json.Body(req);
            return db.Tx(() =>
            {
                var set = db.Set("usuarios");
                if (set.Any(o => Igual(o.S("NombreUsuario"), u.S("NombreUsuario"))))
                    return Json.Fail("El nombre de usuario ya se encuentra registrado, por favor ingresa otro.");
                if (set.Any(o => EnUso(o, u.S("Email")) || EnUso(o, u.S("CodigoUsuario"))))
                    return Json.Fail("El correo electrónico ya se encuentra registrado.");
                // The plain password is not kept; a referral code is kept only when it is an owner's code.
                u.Remove("PasswordPlano");
                u.Remove("FechaServidor");
                u["CodigoReferido"] = Referido(db, u.S("CodigoReferido"))?.S("Codigo") is { } codigo ? (JToken)codigo : JValue.CreateNull();
                u["FechaCreacion"] = Json.Fmt(DateTime.Now);
                db.Insert("usuarios", u, "IdUsuario");
                return Json.Ok(null, "Usuario registrado correctamente.");
            });
        });

        // Bad credentials: Success=false and Data=null (LoginViewModel shows "Datos incorrectos" only then).
        app.MapGet("/obtenerUsuario", (HttpRequest req) => db.Tx(() =>
        {
            var u = db.Set("usuarios").FirstOrDefault(o => Igual(o.S("NombreUsuario"), req.Q("Usuario").Trim()) && Igual(o.S("Password"), req.Q("Password")));
            if (u == null) return Json.Fail("Datos incorrectos");
            var data = Publico(u);
            data["FechaServidor"] = Json.Fmt(DateTime.Today);
            return Json.Ok(data);
        }));

        // PerfilViewModel looks the account up by its e-mail, or by the owner code when no e-mail is cached.
        app.MapGet("/obtenerUsuarioPorEmail", (HttpRequest req) => db.Tx(() =>
        {
            var set = db.Set("usuarios");
            var u = set.FirstOrDefault(o => Igual(o.S("Email"), req.Q("Email"))) ?? set.FirstOrDefault(o => Igual(o.S("CodigoUsuario"), req.Q("Email")));
            if (u == null) return Json.Fail("No se encontraron registros");
            var data = Publico(u);
            data.Remove("Password");
            return Json.Ok(new JObject { ["Usuario"] = data });
        }));

        // The app sends only IdUsuario, CodigoUsuario and the new Password hash here; the rest of the model arrives empty.
        app.MapPost("/actualizarUsuario", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var u = Buscar(db, b.S("IdUsuario"), b.S("CodigoUsuario"));
                if (u == null) return Json.Fail("No se encontró el usuario");
                db.Update("usuarios", u, new JObject { ["Password"] = b.S("Password") });
                return Json.Ok(null, "Contraseña actualizada correctamente.");
            });
        });

        // NombreUsuario null = unchanged; a new one must be free.
        app.MapPost("/actualizarPerfil", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var u = Buscar(db, b.S("IdUsuario"), b.S("CodigoUsuario"));
                if (u == null) return Json.Fail("No se encontró el usuario");
                string nombre = b.S("NombreUsuario").Trim();
                if (nombre.Length > 0 && db.Set("usuarios").Any(o => o != u && Igual(o.S("NombreUsuario"), nombre)))
                    return Json.Fail("El nombre de usuario ya se encuentra registrado, por favor ingresa otro.");
                var v = Campos(b, "TitularCuenta", "NumeroContacto", "FechaNacimiento", "CorreoAlternativo");
                if (nombre.Length > 0) v["NombreUsuario"] = nombre;
                db.Update("usuarios", u, v);
                return Json.Ok(null, "Perfil actualizado correctamente.");
            });
        });

        app.MapPost("/solicitarCambioEmail", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var u = Buscar(db, b.S("IdUsuario"), b.S("CodigoUsuario"));
                if (u == null) return Json.Fail("No se encontró el usuario");
                string nuevo = b.S("EmailNuevo").Trim();
                if (db.Set("usuarios").Any(o => o != u && EnUso(o, nuevo)))
                    return Json.Fail("El correo electrónico ya se encuentra registrado.");
                string codigo = NuevoCodigo(4); // PerfilView asks for a 4-digit code and its field takes 4
                db.Update("usuarios", u, new JObject { ["_EmailNuevo"] = nuevo, ["_CodigoEmail"] = codigo });
                db.Mail(nuevo, "Código de verificación", $"Hola {u.S("NombreUsuario")}, tu código para confirmar el cambio de correo electrónico es {codigo}.");
                return Json.Ok(null, "Te enviamos un código de verificación a tu nuevo correo electrónico.");
            });
        });

        // The e-mail changes but CodigoUsuario stays: it is the owner key of all the account's data.
        app.MapPost("/verificarCambioEmail", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var u = Buscar(db, b.S("IdUsuario"), b.S("CodigoUsuario"));
                if (u == null || !Igual(u.S("_CodigoEmail"), b.S("Codigo").Trim())) return Json.Fail("El código no es válido.");
                var v = new JObject { ["Email"] = u.S("_EmailNuevo") };
                if (u.S("CodigoUsuario").Length == 0) v["CodigoUsuario"] = u.S("Email");
                u.Remove("_EmailNuevo");
                u.Remove("_CodigoEmail");
                db.Update("usuarios", u, v);
                return Json.Ok(null, "Correo electrónico actualizado correctamente.");
            });
        });

        // Identificador is the user name or the e-mail; the code goes to the account's e-mail (outbox).
        app.MapPost("/solicitarRecuperacionPassword", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var u = PorIdentificador(db, b.S("Identificador"));
                if (u == null) return Json.Fail("No encontramos una cuenta con ese usuario o correo electrónico.");
                string codigo = NuevoCodigo();
                db.Update("usuarios", u, new JObject { ["_CodigoRecuperacion"] = codigo });
                db.Mail(u.S("Email"), "Recuperación de contraseña", $"Hola {u.S("NombreUsuario")}, tu código para restablecer la contraseña es {codigo}.");
                return Json.Ok(null, "Te enviamos un código de verificación al correo electrónico de tu cuenta.");
            });
        });

        app.MapPost("/restablecerPassword", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var u = PorIdentificador(db, b.S("Identificador"));
                if (u == null || !Igual(u.S("_CodigoRecuperacion"), b.S("Codigo").Trim())) return Json.Fail("El código no es válido.");
                u.Remove("_CodigoRecuperacion");
                db.Update("usuarios", u, new JObject { ["Password"] = b.S("PasswordNueva") });
                return Json.Ok(null, "Contraseña restablecida correctamente.");
            });
        });

        // Collectors and supervisors log in under the account, so their logins go with it; so does everything stored under
        // the owner code (the app's warning says the account's data goes): routes, clients and their photos, loans with their
        // schedules, exceptions and payments, expenses, cash bases and movements, company and logo, configuration.
        app.MapPost("/eliminarCuenta", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var u = db.Set("usuarios").FirstOrDefault(o => Igual(o.S("NombreUsuario"), b.S("NombreUsuario")) && Dueno(o) == b.S("CodigoUsuario"));
                if (u == null) return Json.Fail("No se encontró la cuenta");
                string codigo = Dueno(u), id = u.S("IdUsuario");
                db.Delete("usuarios", o => o == u);
                db.Delete("cobradores", o => o.S("CodigoJefe") == codigo);
                db.Delete("supervisores", o => o.S("CodigoJefe") == codigo);
                db.Delete("referidos", o => o.S("IdUsuario") == id);
                bool Suyo(JObject o) => Igual(o.S("CodigoUsuarioCreador"), codigo);
                var clientes = db.Set("clientes").Where(Suyo).Select(c => c.I("IdCliente")).ToHashSet();
                var prestamos = db.Set("prestamos").Where(l => Suyo(l) || clientes.Contains(l.I("IdCliente"))).Select(l => l.I("IdPrestamo")).ToHashSet();
                db.Delete("pagos", p => Suyo(p) || prestamos.Contains(p.I("IdPrestamo")));
                PrestamoEndpoints.DeleteLoans(db, prestamos);
                string fotos = Path.Combine(db.FilesDir, "Clientes");
                foreach (var foto in Directory.Exists(fotos) ? clientes.SelectMany(c => Directory.GetFiles(fotos, $"{c}.*")) : [])
                    File.Delete(foto);
                foreach (var empresa in db.Set("empresas").Where(Suyo).Select(e => Path.Combine(db.FilesDir, "empresas", e.S("IdEmpresa"))).Where(Directory.Exists))
                    Directory.Delete(empresa, true);
                foreach (var nombre in new[] { "clientes", "rutas", "gastos", "bases", "movimientosCaja", "empresas", "configGeneral", "configInicial" })
                    db.Delete(nombre, Suyo);
                return Json.Ok(null, "Cuenta eliminada correctamente.");
            });
        });

        app.MapGet("/validarCodigoReferido", (HttpRequest req) => db.Tx(() =>
            Json.Ok(new JObject { ["Valido"] = Referido(db, req.Q("codigo").Trim()) != null })));

        app.MapGet("/misReferidos", (HttpRequest req) => db.Tx(() =>
        {
            var u = Buscar(db, req.Q("IdUsuario"), req.Q("CodigoUsuario"));
            if (u == null) return Json.Fail("No se encontró el usuario");
            var r = db.Set("referidos").FirstOrDefault(o => o.S("IdUsuario") == u.S("IdUsuario"));
            string codigo = r?.S("Codigo") ?? "";
            var terminos = r ?? Premio;
            var movimientos = (r?.Get("Movimientos") as JArray ?? new JArray()).OfType<JObject>().ToList();
            // Referred users are those who registered with the owner's code: "registrado" (pending) until their licence is paid, then "premiado".
            var referidos = db.Set("usuarios").Where(o => Igual(o.S("CodigoReferido"), codigo)).ToList();
            var porEstado = new JObject();
            foreach (var g in referidos.GroupBy(o => o.S("TipoLicencia") == "pago" ? "premiado" : "registrado"))
                porEstado[g.Key] = g.Count();
            // Each paid referral credits the fixed prize ("abono"); the stored movements hold the withdrawals support paid out ("redencion").
            movimientos.AddRange(referidos.Where(o => o.S("TipoLicencia") == "pago").Select(o => new JObject { ["Tipo"] = "abono", ["Monto"] = terminos.D("PremioFijoCOP"), ["Fecha"] = o.S("FechaCreacion") }));
            return Json.Ok(new JObject
            {
                ["TieneCodigo"] = codigo.Length > 0,
                ["Codigo"] = codigo.Length > 0 ? (JToken)codigo : JValue.CreateNull(),
                // Balance = rewards ("abono") minus withdrawals ("redencion").
                ["Saldo"] = movimientos.Sum(m => m.S("Tipo") switch { "abono" => m.D("Monto"), "redencion" => -m.D("Monto"), _ => 0m }),
                ["ModoPremio"] = terminos.S("ModoPremio"),
                ["PremioFijoCOP"] = terminos.D("PremioFijoCOP"),
                ["PremioPorcentaje"] = terminos.D("PremioPorcentaje"),
                ["SaldoMinimoRetiroCOP"] = terminos.D("SaldoMinimoRetiroCOP"),
                ["TerminosAceptados"] = r?.B("TerminosAceptados") ?? false,
                ["ReferidosPorEstado"] = porEstado,
                ["Movimientos"] = new JArray(movimientos.OrderByDescending(m => Json.ParseDate(m.S("Fecha"))).Select(m => m.DeepClone())),
            });
        }));

        // Accepting the terms is where the app first needs the owner's code (AceptarTerminosReferidosModel), so it is generated here once.
        app.MapPost("/aceptarTerminosReferidos", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            return db.Tx(() =>
            {
                var u = Buscar(db, b.S("IdUsuario"), b.S("CodigoUsuario"));
                if (u == null) return Json.Fail("No se encontró el usuario");
                var set = db.Set("referidos");
                var r = set.FirstOrDefault(o => o.S("IdUsuario") == u.S("IdUsuario"));
                if (r == null)
                {
                    r = (JObject)Premio.DeepClone();
                    r["IdUsuario"] = u.S("IdUsuario");
                    r["Movimientos"] = new JArray();
                    set.Add(r);
                }
                if (r.S("Codigo").Length == 0) r["Codigo"] = NuevoCodigoReferido(set);
                r["TerminosAceptados"] = true;
                r["VersionTerminos"] = b.S("Version");
                r["FechaAceptacion"] = Json.Fmt(DateTime.Now);
                db.Save("referidos");
                return Json.Ok(null, "Aceptaste los términos del programa de referidos.");
            });
        });
    }

    static bool Igual(string a, string b) => a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static bool EnUso(JObject u, string correo) => Igual(u.S("Email"), correo) || Igual(u.S("CodigoUsuario"), correo);
    /// <summary>The owner code the app uses for the account: CodigoUsuario, or the e-mail when empty.</summary>
    static string Dueno(JObject u) => u.S("CodigoUsuario") is { Length: > 0 } c ? c : u.S("Email");
    static JObject? Buscar(Db db, string id, string codigo) =>
        db.Set("usuarios").FirstOrDefault(u => id.Length > 0 && u.S("IdUsuario") == id && Dueno(u) == codigo);
    static JObject? PorIdentificador(Db db, string id) =>
        db.Set("usuarios").FirstOrDefault(u => Igual(u.S("NombreUsuario"), id.Trim()) || Igual(u.S("Email"), id.Trim()));
    static JObject? Referido(Db db, string codigo) => db.Set("referidos").FirstOrDefault(r => Igual(r.S("Codigo"), codigo));
    /// <summary>A copy without the pending codes (fields starting with "_").</summary>
    static JObject Publico(JObject u) => new(u.Properties().Where(p => !p.Name.StartsWith('_')).Select(p => new JProperty(p.Name, p.Value.DeepClone())));
    static JObject Campos(JObject b, params string[] nombres) =>
        new(nombres.Where(n => b.Get(n) != null).Select(n => new JProperty(n, b.Get(n)!.DeepClone())));
    static string NuevoCodigo(int digitos = 6) => RandomNumberGenerator.GetInt32(0, (int)Math.Pow(10, digitos)).ToString("D" + digitos);
    static string NuevoCodigoReferido(List<JObject> set)
    {
        const string letras = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string codigo;
        do codigo = new string(Enumerable.Range(0, 6).Select(_ => letras[RandomNumberGenerator.GetInt32(letras.Length)]).ToArray());
        while (set.Any(r => Igual(r.S("Codigo"), codigo)));
        return codigo;
    }
}
