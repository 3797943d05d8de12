/*
 * Holds the key names for stored settings. Each constant is its own name through nameof, so
 * renaming a constant also changes the stored key, and values saved under the old key are no
 * longer read.
 */
namespace JALRONO.Helpers
{
    /// <summary>
    /// Preferences/SecureStorage key names. Each value equals its name, so
    /// nameof(AppPreferences.X) and the literal "X" used elsewhere read the same entry.
    /// </summary>
    public static class AppPreferences
    {
        /// <summary>
        /// These first four keys have the same text as the constants in Constantes.Preferences, so
        /// both classes address the same stored entries.
        /// </summary>
        public const string PreRolLogueado = nameof(PreRolLogueado);
        public const string PreCodUsuarioLogueado = nameof(PreCodUsuarioLogueado);
        public const string PreCodigoJefe = nameof(PreCodigoJefe);
        public const string PreIdCobradorLogueado = nameof(PreIdCobradorLogueado);
        public const string PreFechaUltimoCierreDeCaja = nameof(PreFechaUltimoCierreDeCaja);
        public const string PreRefrescarListaClientes = nameof(PreRefrescarListaClientes);
        public const string PrePorcentajeInteresPorAtraso = nameof(PrePorcentajeInteresPorAtraso);
        public const string PreNombreEmpresa = nameof(PreNombreEmpresa);
        public const string PreDireccionEmpresa = nameof(PreDireccionEmpresa);
        public const string PreTelefonoEmpresa = nameof(PreTelefonoEmpresa);
        public const string PreMostrarEmpresaEnEstadoCuenta = nameof(PreMostrarEmpresaEnEstadoCuenta);
        public const string PreColorEncabezadoEstadoCuenta = nameof(PreColorEncabezadoEstadoCuenta);
        public const string PreRutaLogoEmpresaEstadoCuenta = nameof(PreRutaLogoEmpresaEstadoCuenta);
        public const string PrePasswordJefeLogueado = nameof(PrePasswordJefeLogueado);
        public const string PreEditaCliente = nameof(PreEditaCliente);
    }
}
