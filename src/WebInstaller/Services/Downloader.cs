using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// A new instance is built for every report, so an observer can hold on to one without it
    /// changing afterwards.
    /// </summary>
    public sealed class DownloadProgress
    {
        /// <summary>-1 quando o servidor nao informou o tamanho total.</summary>
        public int Percent { get; set; }

        public long BytesReceived { get; set; }

        /// <summary>nulo quando o servidor nao informou o tamanho total (chunked transfer).</summary>
        public long? TotalBytes { get; set; }

        public double BytesPerSecond { get; set; }

        /// <summary>
        /// por que o download reiniciou ou retomou. nulo em todo evento de progresso comum.
        /// </summary>
        public string Aviso { get; set; }
    }

    /// <summary>
    /// baixa o instalador/atualizador da web. nao depende de URL fixa: recebe a URL pronta
    /// (vinda da familia escolhida), porque cada produto fica em endereco diferente.
    /// a barra avanca pelos bytes efetivamente gravados, nunca por fração de arquivo concluído.
    /// </summary>
    public sealed class Downloader
    {
        /// <summary>intervalo maximo entre reportes de progresso.</summary>
        private const int IntervaloReporteMs = 250;

        /// <summary>intervalo minimo entre reportes quando a porcentagem muda.</summary>
        private const int PisoReporteMs = 100;

        /// <summary>tamanho do buffer de leitura e de gravacao.</summary>
        private const int TamanhoBuffer = 81920;

        /// <summary>peso dado a amostra mais recente na media exponencial da velocidade.</summary>
        private const double Suavizacao = 0.3;
        private readonly HttpClient _http;

        /// <summary>
        /// espera entre tentativas da janela de recuperacao. injetavel para os testes nao
        /// gastarem tempo real.
        /// </summary>
        private readonly Func<int, TimeSpan> _espera;

        /// <summary>
        /// tempo maximo entre um pedaco e o proximo antes de o download ser dado como morto.
        /// aplica-se ao pedaco, nao ao download inteiro: um arquivo grande passa de qualquer
        /// teto seguro, e o que mata o processo e so o servidor parado.
        /// </summary>
        public TimeSpan TimeoutDeInatividade { get; set; }

        /// <summary>
        /// quanto tempo o download aguenta falhas de rede antes de desistir.
        /// </summary>
        public TimeSpan JanelaDeTentativas { get; set; }

        /// <summary>folga exigida acima do que falta receber antes de iniciar.</summary>
        public long FolgaDeDisco { get; set; }

        public Downloader(HttpClient http) : this(http, null)
        {
        }

        /// <summary>construtor dos testes: injeta a espera para nao gastar tempo de parede.</summary>
        public Downloader(HttpClient http, Func<int, TimeSpan> espera)
        {
            _http = http;
            _espera = espera ?? EsperaPadrao;
            TimeoutDeInatividade = TimeSpan.FromSeconds(30);
            JanelaDeTentativas = TimeSpan.FromMinutes(5);
            // 50 MiB, or 52,428,800 bytes, is demanded on top of what is still missing.
            FolgaDeDisco = 50L * 1024 * 1024;
        }

        /// <summary>
        /// exponencial simples: 1s e dobra ate 30s. valores abaixo de 1 caem no piso de 1s,
        /// para nunca se pedir uma espera negativa.
        /// </summary>
        public static TimeSpan EsperaPadrao(int tentativa)
        {
            // Worked values: 1 gives 1s, 2 gives 2s, 3 gives 4s, and 5 gives 16s. From 6 on (32s)
            // the 30s cap applies.
            if (tentativa < 1)
            {
                tentativa = 1;
            }

            double segundos = Math.Pow(2, tentativa - 1);
            double espera = 1000d * segundos;
            return TimeSpan.FromMilliseconds(Math.Min(espera, 30 * 1000d));
        }

        /// <summary>
        /// o ETag do recurso, exatamente como o servidor mandou. sem cabecalho, null: o header
        /// nao e obrigatorio e um valor ausente nao pode virar "".
        /// </summary>
        private static string LerETag(HttpResponseMessage resp)
        {
            System.Collections.Generic.IEnumerable<string> valores;
            // The first non-blank value is used. It is kept verbatim, because it is sent back as
            // is in If-Range.
            if (resp.Headers.TryGetValues("ETag", out valores))
            {
                foreach (string bruto in valores)
                {
                    if (!string.IsNullOrWhiteSpace(bruto))
                    {
                        return bruto.Trim();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// estado de um download, mantido entre as tentativas.
        /// </summary>
        private sealed class Estado
        {
            public string Temp;
            public string ETag;
            public long Lidos;
            public long? Total;
            public double Velocidade;
        }

        /// <summary>
        /// Repeats attempts until one succeeds, or until a non-retryable error, cancellation or the
        /// end of the failure window. destino only ever receives a complete file.
        /// </summary>
        public async Task DownloadAsync(string url, string destino, IProgress<DownloadProgress> progresso, CancellationToken ct = default)
        {
            // grava em arquivo temporario e só renomeia ao concluir, para nunca deixar um instalador inteiro mas corrompido no lugar.
            Estado e = new Estado { Temp = destino + ".part" };
            Stopwatch relogioFalhas = new Stopwatch();
            // -1 never equals a byte count, so the first failure always starts the window clock.
            long lidosNaFalha = -1;
            int tentativa = 0;

            try
            {
                // cada tentativa retoma sozinha do Temp, porque UmaTentativa relê o arquivo a cada entrada
                while (true)
                {
                    try
                    {
                        // Estado persists across attempts. The ETag from an earlier response is
                        // what lets a later attempt ask for a range.
                        await UmaTentativa(url, e, progresso, ct).ConfigureAwait(false);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // cancelamento pelo ct e pedido de quem chamou: nao se repete.
                        ct.ThrowIfCancellationRequested();

                        if (!ErroDeRede.EhRetentavel(ex))
                        {
                            // erros que repetir nao resolve.
                            throw;
                        }

                        // teto por tempo, nao por quantidade de tentativas, contado da primeira falha
                        // sem bytes novos desde a anterior: um download longo nao gasta a janela.
                        if (e.Lidos != lidosNaFalha)
                        {
                            // The clock restarts only when bytes advanced. With a 5-minute window,
                            // a link that drops every minute but still makes progress never gives
                            // up. Failures with no new bytes end the download 5 minutes after the
                            // first of them.
                            lidosNaFalha = e.Lidos;
                            relogioFalhas.Restart();
                        }

                        if (relogioFalhas.Elapsed >= JanelaDeTentativas)
                        {
                            throw;
                        }

                        // tentativa never resets, so after several failures the wait stays at the
                        // 30s cap even once progress resumes.
                        tentativa++;
                        Avisar(progresso, e, Messages.TentandoNovamente(tentativa, ErroDeRede.MensagemParaUsuario(ex)));
                        await Task.Delay(_espera(tentativa), ct).ConfigureAwait(false);
                    }
                }

                // File.Move fails when the target exists, so the previous file is removed first.
                if (File.Exists(destino))
                {
                    File.Delete(destino);
                }

                File.Move(e.Temp, destino);
            }
            catch
            {
                // arquivo temporário de um download que falhou nunca vira "retomável":
                // truncado no meio geraria um instalador inválido.
                try
                {
                    // This runs on every failure, cancellation included, so the next DownloadAsync
                    // starts from zero.
                    if (File.Exists(e.Temp))
                    {
                        File.Delete(e.Temp);
                    }
                }
                catch
                {
                    // limpeza melhor-esforço: se o arquivo já foi removido ou está em uso, o erro real da tentativa é o que importa.
                }

                throw;
            }
        }

        /// <summary>
        /// uma conexao. sem Temp: GET simples. com Temp e ETag conhecido: pede so o que falta
        /// e decide entre retomar e recomecar pela resposta do servidor.
        /// </summary>
        private async Task UmaTentativa(string url, Estado e, IProgress<DownloadProgress> progresso, CancellationToken ct)
        {
            // The resume point is the length on disk, not e.Lidos, because only bytes that reached
            // the file count.
            long retomarDe = File.Exists(e.Temp) ? new FileInfo(e.Temp).Length : 0;

            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Without a known ETag the attempt is a plain GET, and the non-206 answer
                // recreates the file.
                if (retomarDe > 0 && e.ETag != null)
                {
                    req.Headers.Range = new RangeHeaderValue(retomarDe, null);
                    // If-Range makes the server answer with the full body instead of a 206 when
                    // the validator no longer matches. That answer drops into FileMode.Create
                    // below.
                    req.Headers.TryAddWithoutValidation("If-Range", e.ETag);
                }

                // ResponseHeadersRead: le so os cabecalhos. o corpo e bombeado por streaming,
                // em vez de carregado inteiro na memoria.
                using (HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new RespostaHttpException(resp.StatusCode, url);
                    }

                    string etag = LerETag(resp);
                    // so um 206 permite acrescentar ao Temp; qualquer outra resposta recomeca do zero.
                    bool retomando = resp.StatusCode == System.Net.HttpStatusCode.PartialContent;

                    // A 206 whose ETag differs from the stored one means the bytes on disk belong
                    // to another version. They are discarded, Lidos returns to 0 and the attempt
                    // fails.
                    if (retomando && e.ETag != null && etag != null && etag != e.ETag)
                    {
                        try
                        {
                            File.Delete(e.Temp);
                        }
                        catch
                        {
                            // arquivo em uso: o chamador recomeca do zero de todo modo.
                        }

                        e.ETag = etag;
                        e.Lidos = 0;
                        throw new ArquivoMudouException();
                    }

                    // The ETag is kept from the first response that carried one. Later responses
                    // only replace it in the branch above.
                    if (e.ETag == null)
                    {
                        e.ETag = etag;
                    }

                    e.Lidos = retomando ? retomarDe : 0;
                    // On a 206, ContentLength covers only the remaining part, while
                    // ContentRange.Length is the whole file. Resuming at 40 MB of 100 MB gives
                    // ContentLength 60 MB and Total 100 MB.
                    e.Total = !retomando
                        ? resp.Content.Headers.ContentLength
                        : (resp.Content.Headers.ContentRange != null
                            ? resp.Content.Headers.ContentRange.Length
                            : null);

                    // Runs after Lidos is set, so a resume only needs room for what is still
                    // missing.
                    ConferirEspaco(e, Path.GetDirectoryName(Path.GetFullPath(e.Temp)));

                    if (retomando)
                    {
                        Avisar(progresso, e, Messages.Retomando(Percentual(e.Lidos, e.Total)));
                    }

                    // Append continues the partial file on a 206. Create truncates it on any other
                    // success.
                    FileMode modo = retomando ? FileMode.Append : FileMode.Create;
                    using (Stream origem = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        using (FileStream saida = new FileStream(e.Temp, modo, FileAccess.Write, FileShare.None, TamanhoBuffer, useAsync: true))
                        {
                            await Bombear(origem, saida, e, progresso, ct).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// copia o corpo para o Temp acompanhando o progresso. um CancellationToken rearmado a
        /// cada pedaco aborta a leitura que parar de responder, e ela vira TimeoutException.
        /// </summary>
        private async Task Bombear(Stream origem, Stream saida, Estado e, IProgress<DownloadProgress> progresso, CancellationToken ct)
        {
            byte[] buffer = new byte[TamanhoBuffer];
            Stopwatch relogio = Stopwatch.StartNew();
            long lidosNaJanela = 0;
            TimeSpan inicioJanela = TimeSpan.Zero;
            int ultimoPct = -1;

            using (CancellationTokenSource inatividade = new CancellationTokenSource())
            using (CancellationTokenSource ligado = CancellationTokenSource.CreateLinkedTokenSource(ct, inatividade.Token))
            {
                // The first read gets the full TimeoutDeInatividade before any data arrives.
                inatividade.CancelAfter(TimeoutDeInatividade);

                while (true)
                {
                    int n;
                    try
                    {
                        n = await origem.ReadAsync(buffer, 0, buffer.Length, ligado.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // o token foi disparado e quem pediu nao: foi a inatividade, nao o cliente.
                        throw new TimeoutException("sem dados por " + (int)TimeoutDeInatividade.TotalSeconds + "s");
                    }

                    if (n <= 0)
                    {
                        break;
                    }

                    // Rearmed as soon as a chunk arrives, so the timer measures only the wait
                    // between reads.
                    inatividade.CancelAfter(TimeoutDeInatividade);

                    // The write uses ct alone, so a slow disk does not count as network
                    // inactivity.
                    await saida.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                    e.Lidos += n;
                    lidosNaJanela += n;

                    if (progresso != null)
                    {
                        // reporta no intervalo maximo ou, se a porcentagem mudou, depois do piso
                        TimeSpan agora = relogio.Elapsed;
                        double decorridoMs = (agora - inicioJanela).TotalMilliseconds;
                        int pct = Percentual(e.Lidos, e.Total);
                        // Example: 300 ms after the last report it always reports. At 150 ms it
                        // reports only if the whole percent changed. Under 100 ms it never
                        // reports.
                        if (decorridoMs >= IntervaloReporteMs || (pct != ultimoPct && decorridoMs >= PisoReporteMs))
                        {
                            e.Velocidade = Media(e.Velocidade, lidosNaJanela, decorridoMs);
                            lidosNaJanela = 0;
                            inicioJanela = agora;
                            ultimoPct = pct;
                            Reportar(progresso, e, null);
                        }
                    }
                }
            }

            // ultimo reporte incondicional: sem ele a barra encerrava no ultimo reporte em vez
            // de fechar em 100%
            if (progresso != null)
            {
                // download concluido em menos de um reporte: sem isto a velocidade sai zerada
                double s = relogio.Elapsed.TotalSeconds;
                // Falls back to the average over the whole elapsed time, but only when no windowed
                // average was ever taken.
                if (e.Velocidade <= 0 && s > 0)
                {
                    e.Velocidade = e.Lidos / s;
                }

                Reportar(progresso, e, null);
            }
        }

        /// <summary>
        /// recusa antes da primeira escrita o que sabidamente nao cabe. com o total
        /// desconhecido (chunked) nao ha previsao do que falta, e o download segue.
        /// </summary>
        private void ConferirEspaco(Estado e, string pasta)
        {
            // A zero or unknown total skips the check, because there is nothing to compare
            // against.
            if (!e.Total.HasValue || e.Total.Value <= 0)
            {
                return;
            }

            try
            {
                // Example: with a total of 100 MB and 40 MB already read, falta = 60 MB + 50 MB of
                // slack = 110 MB.
                long falta = e.Total.Value - e.Lidos + FolgaDeDisco;
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(pasta));
                if (!drive.IsReady)
                {
                    // unidade indisponivel: sem dado confiavel, nao ha recusa.
                    return;
                }

                if (drive.AvailableFreeSpace < falta)
                {
                    throw new EspacoInsuficienteException(falta, drive.AvailableFreeSpace);
                }
            }
            catch (EspacoInsuficienteException)
            {
                // Rethrown on its own so that the catch-all below does not swallow the refusal.
                throw;
            }
            catch (Exception)
            {
                // sem como consultar o volume (UNC, SUBST, permissao): sem dado confiavel nao ha
                // recusa valida, e o download segue.
            }
        }

        private static void Reportar(IProgress<DownloadProgress> progresso, Estado e, string aviso)
        {
            // progresso is dereferenced directly. Every caller checks it for null first.
            progresso.Report(new DownloadProgress
            {
                Percent = Percentual(e.Lidos, e.Total),
                BytesReceived = e.Lidos,
                TotalBytes = e.Total,
                BytesPerSecond = e.Velocidade,
                Aviso = aviso
            });
        }

        // reporta um aviso junto com o progresso atual, quando ha quem observe
        private static void Avisar(IProgress<DownloadProgress> progresso, Estado e, string aviso)
        {
            if (progresso != null)
            {
                Reportar(progresso, e, aviso);
            }
        }

        /// <summary>
        /// -1 sem o tamanho total: o chamador mostra contagem, nao porcentagem chutada.
        /// </summary>
        public static int Percentual(long lidos, long? total)
        {
            if (!total.HasValue || total.Value <= 0)
            {
                return -1;
            }

            // Integer division truncates, so 999 of 1000 bytes gives 99 and 100 appears only at
            // the end. The product lidos * 100 is computed in long.
            return (int)((lidos * 100L) / total.Value);
        }

        /// <summary>
        /// media exponencial dos bytes por segundo na janela corrente. a velocidade nao se
        /// mede nos bytes totais: um pedaco no buffer inflaria o resultado.
        /// </summary>
        public static double Media(double anterior, long bytesNaJanela, double janelaMs)
        {
            if (janelaMs <= 0)
            {
                return anterior;
            }

            double instantanea = bytesNaJanela / (janelaMs / 1000d);
            // The first sample is taken as is. After that the result is 0.3 of the new sample plus
            // 0.7 of the old value. For example, with anterior 1000 B/s and 500 bytes in 250 ms,
            // the instant rate is 2000 and the result is 0.3×2000 + 0.7×1000 = 1300 B/s.
            return anterior <= 0 ? instantanea : (Suavizacao * instantanea) + ((1d - Suavizacao) * anterior);
        }

        /// <summary>tamanho remoto sem baixar (HEAD). null quando o servidor nao informa.</summary>
        public async Task<long?> RemoteSizeAsync(string url, CancellationToken ct = default)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Head, url))
            using (HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
            {
                // A failing status also yields null, the same as a missing Content-Length.
                return resp.IsSuccessStatusCode ? resp.Content.Headers.ContentLength : null;
            }
        }
    }
}
