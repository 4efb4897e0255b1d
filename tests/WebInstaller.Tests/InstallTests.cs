/*
 * Tests InstallOrchestrator with injected fakes that record download URLs, setup runs and product
 * launches, plus every status message, and once with a real Downloader against a local
 * ServidorDeTeste. It also runs InstallerRunner, RegistryProbe and ProcessGuard for real, using
 * shell scripts named .exe, a temporary Uninstall key under CurrentUser and a renamed copy of
 * /bin/sleep. Every instance points AppPaths at its own temp folder, where the downloaded .iss and
 * setup land.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Win32;
using Xunit;

using ZalbeVik.WebInstaller.Services;

namespace ZalbeVik.WebInstaller.Tests
{
    public class InstallTests
    {
        private const string IssUrl = "https://downloads.test/setup/setup_facil.iss";
        private const string ExeName = "produto.exe";
        /// <summary>
        /// what the fake install-location lookup returns, so the product is opened at this folder
        /// joined with ExeName.
        /// </summary>
        private const string Local = "/opt/produto";

        private readonly string _pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly List<string> _baixados = new List<string>();
        private readonly List<string> _rodados = new List<string>();
        private readonly List<string> _abertos = new List<string>();
        private readonly List<string> _status = new List<string>();

        public InstallTests()
        {
            // redirects AppPaths' work folder to this instance's temp folder; the assertions below
            // expect the .iss under its Ini subfolder and the setup directly inside it.
            AppPaths.WorkFolderOverride = _pasta;
        }

        /// <summary>
        /// defaults give the success path: nothing blocking, exit code 0, product reported
        /// installed, and a download that only records its URL and writes nothing.
        /// </summary>
        private InstallOrchestrator Orquestrador(string bloqueando = null, int codigo = 0, bool instalado = true, DownloadDelegate baixar = null)
        {
            InstallOrchestrator orq = new InstallOrchestrator(
                baixar ?? ((url, destino, progresso, ct) =>
                {
                    _baixados.Add(url);
                    return Task.CompletedTask;
                }),
                exe => instalado,
                exe => Local,
                (exe, iss) =>
                {
                    _rodados.Add(exe + " " + iss);
                    return Task.FromResult(codigo);
                },
                (exe, cliente) =>
                {
                    _abertos.Add(exe + " " + cliente);
                    return Task.FromResult(true);
                },
                exe => bloqueando);
            orq.StatusChanged += _status.Add;
            return orq;
        }

        [Fact]
        public async Task Instalacao_baixa_roda_confere_e_abre_o_produto()
        {
            byte[] respostas = Encoding.ASCII.GetBytes("[Setup]\n");
            byte[] setup = new byte[200000];
            new Random(3).NextBytes(setup);

            // o .iss sem tamanho (chunked); o setup cai no meio da primeira vez
            using (ServidorDeTeste servidor = new ServidorDeTeste((ctx, n) =>
            {
                // requests are numbered in arrival order: n is 1 for the .iss, 2 for the first
                // setup request, which is cut at 100000 bytes, and 3 for the resumed one.
                if (ctx.Request.Url.AbsolutePath == "/setup/setup_facil.iss")
                {
                    // chunked, so the .iss response carries no length and progress can only report
                    // megabytes received, not a percentage.
                    ctx.Response.SendChunked = true;
                    ctx.Response.OutputStream.Write(respostas, 0, respostas.Length);
                    ctx.Response.Close();
                }
                else if (ctx.Request.Url.AbsolutePath == "/setup/setup_facil.exe")
                {
                    ServidorDeTeste.Servir(ctx, setup, "\"v1\"", n == 2 ? 100000 : -1);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            }))
            {
                // the bound DownloadAsync method of a real Downloader serves as the
                // DownloadDelegate, with no wait between attempts.
                InstallOrchestrator orq = Orquestrador(baixar: new Downloader(new HttpClient(), t => TimeSpan.Zero).DownloadAsync);

                await orq.RunAsync(servidor.Url + "setup/setup_facil.iss", ExeName, "Fácil", "Padaria");

                string iss = Path.Combine(_pasta, "Ini", "setup_facil.iss");
                string exe = Path.Combine(_pasta, "setup_facil.exe");
                Assert.True(orq.ProdutoAberto);
                Assert.Equal(respostas, File.ReadAllBytes(iss));
                Assert.Equal(setup, File.ReadAllBytes(exe));
                Assert.Equal(new[] { exe + " " + iss }, _rodados);
                // the product path is Local joined with ExeName, and the customer name reaches the
                // launcher unchanged.
                Assert.Equal(new[] { Path.Combine(Local, ExeName) + " Padaria" }, _abertos);
                Assert.Contains(_status, s => s.StartsWith("Baixando: 0,0 MB recebidos", StringComparison.Ordinal));
                // this notice comes from DownloadProgress.Aviso, which AoProgredir prefers over
                // the percentage text.
                Assert.Contains(_status, s => s.StartsWith("Retomando o download", StringComparison.Ordinal));
                Assert.Contains(_status, s => s.StartsWith("Baixando: 100%", StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// rows trace the RunAsync checks in order: an empty URL fails before anything; a blocking
        /// process fails before downloading; exit code 2 fails after both downloads and one run; an
        /// uninstalled product fails at verification after the same work.
        /// </summary>
        [Theory]
        [InlineData("", null, 0, true, 0, 0)]
        [InlineData(IssUrl, "produto", 0, true, 0, 0)]
        [InlineData(IssUrl, null, 2, true, 2, 1)]
        [InlineData(IssUrl, null, 0, false, 2, 1)]
        public async Task Falha_interrompe_a_instalacao_sem_abrir_o_produto(
            string issUrl, string bloqueando, int codigo, bool instalado, int baixados, int rodados)
        {
            InstallOrchestrator orq = Orquestrador(bloqueando, codigo, instalado);

            Exception ex = await Record.ExceptionAsync(() => orq.RunAsync(issUrl, ExeName, "Fácil", "Padaria"));

            // only the blocking row expects AppRunningException; the empty URL, failed setup and
            // missing install all throw InvalidOperationException.
            Assert.IsType(bloqueando != null ? typeof(AppRunningException) : typeof(InvalidOperationException), ex);
            Assert.Equal(baixados, _baixados.Count);
            Assert.Equal(rodados, _rodados.Count);
            Assert.Empty(_abertos);
            Assert.False(orq.ProdutoAberto);
            if (codigo != 0)
            {
                // the setup-failure message must carry both the family label and the exit code.
                Assert.Contains("Fácil", ex.Message);
                Assert.Contains(codigo.ToString(), ex.Message);
            }
        }

        /// <summary>
        /// writes an executable shell script under the given name, so a path ending in .exe can be
        /// started directly without the shell.
        /// </summary>
        private string Script(string nome, string corpo)
        {
            Directory.CreateDirectory(_pasta);
            string caminho = Path.Combine(_pasta, nome);
            File.WriteAllText(caminho, "#!/bin/sh\n" + corpo + "\n");
            Process.Start("chmod", "+x \"" + caminho + "\"").WaitForExit();
            return caminho;
        }

        [Fact]
        public async Task InstallerRunner_roda_em_silencio_e_devolve_o_codigo_de_saida()
        {
            string saida = Path.Combine(_pasta, "args.txt");
            // the fake setup echoes its arguments into args.txt and exits with 7, which RunAsync
            // must hand back.
            string setup = Script("setup.exe", "echo \"$@\" > \"" + saida + "\"\nexit 7");

            int codigo = await new InstallerRunner().RunAsync(setup, "/tmp/setup facil.iss");

            Assert.Equal(7, codigo);
            string args = File.ReadAllText(saida);
            Assert.Contains("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-", args);
            // argument parsing consumes the quotes around the .iss path, so the echoed text shows
            // the path with its space and without quotes.
            Assert.Contains("/LOADINF=/tmp/setup facil.iss", args);
        }

        [Fact]
        public async Task AbrirProduto_so_conta_o_que_segue_aberto()
        {
            // both are started before either is awaited, so the 3-second check runs once in
            // parallel; a 5-second sleep outlives it, an immediate exit does not.
            Task<bool> fica = InstallerRunner.AbrirProdutoAsync(Script("fica.exe", "sleep 5"), "Padaria");
            Task<bool> fecha = InstallerRunner.AbrirProdutoAsync(Script("fecha.exe", "exit 0"), "Padaria");

            Assert.True(await fica);
            Assert.False(await fecha);
            // a missing file returns false before any process is started.
            Assert.False(await InstallerRunner.AbrirProdutoAsync(Path.Combine(_pasta, "nao-existe.exe"), "Padaria"));
        }

        [Fact]
        public void RegistryProbe_acha_a_pasta_pela_entrada_de_desinstalacao()
        {
            // a fresh suffix makes both the exe name and the Uninstall key unique, so no existing
            // entry can match and the first check must be false.
            string sufixo = Guid.NewGuid().ToString("N");
            string exe = "produto_" + sufixo + ".exe";
            string chave = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalbeVikTeste_" + sufixo;
            Directory.CreateDirectory(_pasta);
            File.WriteAllText(Path.Combine(_pasta, exe), "exe");
            Assert.False(RegistryProbe.IsInstalled(exe));

            using (RegistryKey entrada = Registry.CurrentUser.CreateSubKey(chave))
            {
                // the entry only counts because this folder really holds the exe;
                // GetInstallLocation checks the file exists.
                entrada.SetValue("InstallLocation", _pasta);
            }

            try
            {
                Assert.True(RegistryProbe.IsInstalled(exe));
                Assert.Equal(_pasta, RegistryProbe.GetInstallLocation(exe));
                // the same entry does not match another exe, since that file is not in the folder.
                Assert.Null(RegistryProbe.GetInstallLocation("outro.exe"));
            }
            finally
            {
                // the key is deleted even when an assertion fails, so no entry remains under
                // CurrentUser.
                Registry.CurrentUser.DeleteSubKeyTree(chave);
            }
        }

        [Fact]
        public void ProcessGuard_nomeia_o_processo_aberto()
        {
            Directory.CreateDirectory(_pasta);
            // a renamed copy of sleep gives the test process a name nothing else uses;
            // FindBlockingRunning drops the .exe to search for "zvbloqueio".
            string copia = Path.Combine(_pasta, "zvbloqueio");
            File.Copy("/bin/sleep", copia);
            Process.Start("chmod", "+x \"" + copia + "\"").WaitForExit();
            Assert.Null(ProcessGuard.FindBlockingRunning("zvbloqueio.exe"));

            using (Process processo = Process.Start(copia, "10"))
            {
                try
                {
                    Assert.Equal("zvbloqueio", ProcessGuard.FindBlockingRunning("zvbloqueio.exe"));
                }
                finally
                {
                    // killed in finally so the 10-second sleep never outlives a failed assertion.
                    processo.Kill();
                }
            }
        }
    }
}
