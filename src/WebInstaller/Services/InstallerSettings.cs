namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// valores fixos do instalador, iguais para toda familia.
    /// </summary>
    public static class InstallerSettings
    {
        /// <summary>pasta de trabalho (log, .iss e setup) dentro do AppData do usuario.</summary>
        public const string WorkFolderName = "ZalbeVikWebInstaller";

        /// <summary>endereco que recebe cada etapa do rastreamento.</summary>
        public const string TrackingUrl = "https://tracking.example/webinstaller/eventos";
    }
}
