namespace JALRONO.Services
{
    /// <summary>
    /// Const values are compiled into callers, so changing one needs a rebuild.
    /// </summary>
    public static class AdConfiguration
    {
        public const string AndroidAppId = "ca-app-pub-0000000000000000~0000000000";

        // Activa esto mientras estas haciendo pruebas de UI/debug.
        public const bool UseTestAds = false;

        public const string BannerId = "ca-app-pub-0000000000000000/0000000000";
    }
}
