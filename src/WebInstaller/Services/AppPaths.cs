using System;
using System.IO;
using System.Reflection;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// caminhos de trabalho do instalador. o nome do cliente vem do proprio executavel,
    /// nunca hardcoded.
    /// </summary>
    public static class AppPaths
    {
        /// <summary>o nome do cliente e o nome do executavel que esta rodando.</summary>
        public static string CustomerName() => CustomerNameFrom(CurrentExePath());

        /// <summary>
        /// nome do cliente a partir do caminho completo do executavel: o nome do arquivo sem a
        /// extensao. separado para poder ser testado com um caminho qualquer.
        /// </summary>
        public static string CustomerNameFrom(string exePath)
        {
            if (string.IsNullOrEmpty(exePath))
            {
                return string.Empty;
            }

            string file = Path.GetFileName(exePath);
            int dot = file.LastIndexOf('.');
            // dot > 0 keeps a file name whose only dot comes first as a whole. For example,
            // "C:\apps\Loja.Setup.exe" gives "Loja.Setup", ".exe" gives ".exe", and "Loja" gives
            // "Loja".
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        /// <summary>
        /// caminho do executavel cujo nome identifica o cliente: o entry assembly ou, na falta
        /// dele, a assembly do instalador.
        /// </summary>
        public static string CurrentExePath() => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;

        /// <summary>
        /// pasta de trabalho forcada. quando vazia, vale InstallerSettings.WorkFolderName
        /// dentro do AppData do usuario.
        /// </summary>
        public static string WorkFolderOverride { get; set; }

        public static string WorkFolder()
        {
            // Null and empty both fall back to the folder inside AppData.
            if (!string.IsNullOrEmpty(WorkFolderOverride))
            {
                return WorkFolderOverride;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                InstallerSettings.WorkFolderName);
        }

        public static string IniFolder() => Path.Combine(WorkFolder(), "Ini");

        public static void EnsureFolders()
        {
            // CreateDirectory does nothing when the folder already exists, so this is safe to
            // repeat on every run.
            Directory.CreateDirectory(WorkFolder());
            Directory.CreateDirectory(IniFolder());
        }
    }
}
