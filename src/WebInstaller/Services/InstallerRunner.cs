using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>roda o setup do Inno Setup em silencio e abre o produto instalado.</summary>
    public sealed class InstallerRunner
    {
        /// <summary>quanto o produto precisa ficar de pe para contar como aberto.</summary>
        private static readonly TimeSpan EsperaAbertura = TimeSpan.FromSeconds(3);

        /// <summary>
        /// roda o setup com as respostas do .iss, sem o shell, e devolve o codigo de saida.
        /// a espera e pelo evento Exited: nenhuma thread fica presa ate o setup terminar.
        /// </summary>
        public Task<int> RunAsync(string exe, string iss)
        {
            TaskCompletionSource<int> fim = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            Process processo = new Process
            {
                StartInfo = new ProcessStartInfo(exe, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /LOADINF=\"" + iss + "\"")
                {
                    UseShellExecute = false
                },
                EnableRaisingEvents = true
            };

            // ligado antes do Start: um setup rapido nao termina sem avisar
            processo.Exited += (s, e) =>
            {
                fim.TrySetResult(processo.ExitCode);
                processo.Dispose();
            };

            processo.Start();
            return fim.Task;
        }

        /// <summary>
        /// abre o produto com o nome do cliente. true quando ele segue aberto depois de uns
        /// segundos; false quando o arquivo nao existe, nao inicia ou fecha logo.
        /// </summary>
        public static async Task<bool> AbrirProdutoAsync(string caminhoExe, string cliente)
        {
            if (!File.Exists(caminhoExe))
            {
                return false;
            }

            try
            {
                ProcessStartInfo info = new ProcessStartInfo(caminhoExe, "\"" + cliente + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(caminhoExe)
                };

                using (Process processo = Process.Start(info))
                {
                    if (processo == null)
                    {
                        return false;
                    }

                    await Task.Delay(EsperaAbertura).ConfigureAwait(false);
                    return !processo.HasExited;
                }
            }
            catch (Exception)
            {
                // exe corrompido ou bloqueado: o produto nao abriu, e a janela diz isso
                return false;
            }
        }
    }
}
