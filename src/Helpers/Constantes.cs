namespace JALRONO.Helpers
{
    public static class Constantes
    {
        /// <summary>
        /// Preferences key names; the same strings the rest of the code writes as literals.
        /// </summary>
        public static class Preferences
        {
            public const string PreRolLogueado = "PreRolLogueado";
            public const string PreCodUsuarioLogueado = "PreCodUsuarioLogueado";
            public const string PreIdUsuario = "PreIdUsuario";
            public const string PreCodigoJefe = "PreCodigoJefe";
            public const string PreIdCobradorLogueado = "PreIdCobradorLogueado";
        }

        /// <summary>
        /// Role values that LoginViewModel stores under "PreRolLogueado".
        /// </summary>
        public static class Roles
        {
            public const string Jefe = "Jefe";
            public const string Supervisor = "Supervisor";
        }
    }
}
