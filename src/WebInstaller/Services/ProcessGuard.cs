using System.Diagnostics;
using System.IO;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>acha o produto aberto, que impediria o setup de substituir os arquivos.</summary>
    public static class ProcessGuard
    {
        /// <summary>nome de um processo em execucao desse exe, ou null.</summary>
        public static string FindBlockingRunning(string exeName)
        {
            string nome = Path.GetFileNameWithoutExtension(exeName);
            if (string.IsNullOrEmpty(nome))
            {
                return null;
            }

            Process[] processos = Process.GetProcessesByName(nome);
            try
            {
                return processos.Length > 0 ? processos[0].ProcessName : null;
            }
            finally
            {
                foreach (Process processo in processos)
                {
                    processo.Dispose();
                }
            }
        }
    }
}
