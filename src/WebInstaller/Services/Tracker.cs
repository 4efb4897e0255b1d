using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// envia cada etapa da instalacao ao rastreamento. nunca lanca e nunca segura o
    /// instalador: falha vira aviso no log.
    /// </summary>
    public sealed class Tracker
    {
        /// <summary>o HttpClient compartilhado espera 30 minutos; o rastreamento, so isto.</summary>
        private static readonly TimeSpan TempoMaximo = TimeSpan.FromSeconds(5);

        private readonly HttpClient _http;
        private readonly string _endereco;

        public Tracker(HttpClient http) : this(http, InstallerSettings.TrackingUrl)
        {
        }

        /// <summary>construtor dos testes: aponta o rastreamento para outro endereco.</summary>
        public Tracker(HttpClient http, string endereco)
        {
            _http = http;
            _endereco = endereco;
        }

        /// <summary>um POST com o evento, o cliente e a familia.</summary>
        public async Task SendAsync(string evento)
        {
            try
            {
                using (CancellationTokenSource limite = new CancellationTokenSource(TempoMaximo))
                using (FormUrlEncodedContent corpo = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "evento", evento },
                    { "cliente", AppPaths.CustomerName() },
                    { "familia", BuildInfo.FamiliaEfetiva() }
                }))
                using (HttpResponseMessage resp = await _http.PostAsync(_endereco, corpo, limite.Token).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                Registro.Atual.Aviso("rastreamento falhou (" + evento + "): " + ex.Message);
            }
        }
    }
}
