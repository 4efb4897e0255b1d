/*
 * Exercises Downloader and ErroDeRede against a ServidorDeTeste whose handler gets each request's
 * context and a request counter n, which the tests use to cut, delay or relabel a response. Each
 * test downloads a fixed block of random bytes to its own temp file and checks the result against
 * the shown classes: exact bytes at the destination, the .part file gone, the requests the server
 * logged (Range, If-Range) and the DownloadProgress reports collected in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

using ZalbeVik.WebInstaller.Services;

namespace ZalbeVik.WebInstaller.Tests
{
    public class DownloaderTests
    {
        /// <summary>
        /// cut offset, one third of the 300000-byte body; a resumed request must ask for bytes from
        /// here on.
        /// </summary>
        private const int Corte = 100000;

        /// <summary>
        /// fixed seed 7, so every test instance gets the same bytes and a byte-for-byte comparison
        /// is meaningful.
        /// </summary>
        private readonly byte[] _dados = new byte[300000];
        /// <summary>
        /// a fresh Guid path per test instance, so the destination and its .part neighbour never
        /// collide between tests.
        /// </summary>
        private readonly string _destino = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        private readonly List<DownloadProgress> _progresso = new List<DownloadProgress>();

        public DownloaderTests()
        {
            new Random(7).NextBytes(_dados);
        }

        /// <summary>
        /// builds a Downloader whose second argument returns TimeSpan.Zero for every input; the
        /// disk margin and the retry window come from the caller, with a 300000 ms window when it
        /// passes none.
        /// </summary>
        private Task Baixar(ServidorDeTeste servidor, long folgaDeDisco = 0, int janelaMs = 300000)
        {
            Downloader downloader = new Downloader(new HttpClient(), t => TimeSpan.Zero)
            {
                FolgaDeDisco = folgaDeDisco,
                JanelaDeTentativas = TimeSpan.FromMilliseconds(janelaMs)
            };
            return downloader.DownloadAsync(servidor.Url + "setup.exe", _destino, new Coletor(_progresso));
        }

        [Fact]
        public async Task Download_completo_chega_ao_destino_em_100_por_cento()
        {
            using (ServidorDeTeste servidor = new ServidorDeTeste((ctx, n) => ServidorDeTeste.Servir(ctx, _dados, "\"v1\"")))
            {
                await Baixar(servidor);

                Assert.Equal(_dados, File.ReadAllBytes(_destino));
                Assert.False(File.Exists(_destino + ".part"));
                Assert.Equal(100, _progresso[_progresso.Count - 1].Percent);
                // RemoteSizeAsync on the same URL must report the full body length, 300000.
                Assert.Equal(_dados.Length, await new Downloader(new HttpClient()).RemoteSizeAsync(servidor.Url + "setup.exe"));
            }
        }

        [Fact]
        public async Task Corpo_cortado_retoma_com_Range_e_If_Range()
        {
            using (ServidorDeTeste servidor = new ServidorDeTeste((ctx, n) =>
            {
                if (n == 1)
                {
                    // a conexao cai quando o download ja dura mais que a janela de tentativas
                    Thread.Sleep(500);
                }

                // request 1 gets the body cut at 100000 bytes; any later request gets the whole
                // resource with ETag "v1".
                ServidorDeTeste.Servir(ctx, _dados, "\"v1\"", n == 1 ? Corte : -1);
            }))
            {
                await Baixar(servidor, 0, 200);

                List<Pedido> pedidos = servidor.Pedidos;
                Assert.Equal(2, pedidos.Count);
                // the second request must resume at the cut, "bytes=100000-", and send the first
                // response's ETag in If-Range.
                Assert.Equal("bytes=" + Corte + "-", pedidos[1].Range);
                Assert.Equal("\"v1\"", pedidos[1].IfRange);
                Assert.Equal(_dados, File.ReadAllBytes(_destino));
                // an Aviso in a progress report stands for the retry notice the orchestrator shows
                // instead of a percentage.
                Assert.Contains(_progresso, p => p.Aviso != null);
            }
        }

        [Fact]
        public async Task Retomada_com_outro_ETag_recomeca_do_zero()
        {
            using (ServidorDeTeste servidor = new ServidorDeTeste((ctx, n) =>
                ServidorDeTeste.Servir(ctx, _dados, n == 1 ? "\"v1\"" : "\"v2\"", n == 1 ? Corte : -1)))
            {
                await Baixar(servidor);

                List<Pedido> pedidos = servidor.Pedidos;
                // three requests: the first is cut, the second resumes with Range and is rejected
                // for the new ETag, the third starts over with no Range.
                Assert.Equal(3, pedidos.Count);
                Assert.NotNull(pedidos[1].Range);
                Assert.Null(pedidos[2].Range);
                Assert.Equal(_dados, File.ReadAllBytes(_destino));
            }
        }

        [Fact]
        public async Task Erro_404_falha_na_hora_sem_sobras()
        {
            using (ServidorDeTeste servidor = new ServidorDeTeste((ctx, n) =>
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }))
            {
                // 404 is not in the retryable set (408, 429, 5xx), so the first response fails the
                // download.
                RespostaHttpException ex = await Assert.ThrowsAsync<RespostaHttpException>(() => Baixar(servidor));

                Assert.Equal(404, (int)ex.StatusCode);
                Assert.Single(servidor.Pedidos);
                Assert.False(File.Exists(_destino + ".part"));
                Assert.False(File.Exists(_destino));
            }
        }

        [Fact]
        public async Task Sem_espaco_em_disco_falha_antes_de_gravar()
        {
            using (ServidorDeTeste servidor = new ServidorDeTeste((ctx, n) => ServidorDeTeste.Servir(ctx, _dados, "\"v1\"")))
            {
                // a disk margin of long.MaxValue / 2 exceeds any free space, so the space check
                // throws after the single request and before any byte or progress report.
                await Assert.ThrowsAsync<EspacoInsuficienteException>(() => Baixar(servidor, long.MaxValue / 2));

                Assert.Single(servidor.Pedidos);
                Assert.Empty(_progresso);
                Assert.False(File.Exists(_destino + ".part"));
            }
        }

        [Fact]
        public void So_falhas_passageiras_sao_repetidas()
        {
            // traced against EhRetentavel: 429 and 503 are retried and 403 is not;
            // EspacoInsuficienteException is rejected before the IOException rule;
            // UnauthorizedAccessException matches no listed type.
            Assert.True(ErroDeRede.EhRetentavel(new HttpRequestException()));
            Assert.True(ErroDeRede.EhRetentavel(new TimeoutException()));
            Assert.True(ErroDeRede.EhRetentavel(new RespostaHttpException((System.Net.HttpStatusCode)429, "u")));
            Assert.True(ErroDeRede.EhRetentavel(new RespostaHttpException(System.Net.HttpStatusCode.ServiceUnavailable, "u")));
            Assert.False(ErroDeRede.EhRetentavel(new RespostaHttpException(System.Net.HttpStatusCode.Forbidden, "u")));
            Assert.False(ErroDeRede.EhRetentavel(new EspacoInsuficienteException(10, 1)));
            Assert.False(ErroDeRede.EhRetentavel(new UnauthorizedAccessException()));
        }

        /// <summary>guarda cada progresso na hora, na ordem em que chega.</summary>
        private sealed class Coletor : IProgress<DownloadProgress>
        {
            private readonly List<DownloadProgress> _lista;

            public Coletor(List<DownloadProgress> lista)
            {
                _lista = lista;
            }

            /// <summary>
            /// runs synchronously on the reporting thread, unlike Progress&lt;T&gt;, so every
            /// report is already in the list when the awaited download returns.
            /// </summary>
            public void Report(DownloadProgress value)
            {
                _lista.Add(value);
            }
        }
    }
}
