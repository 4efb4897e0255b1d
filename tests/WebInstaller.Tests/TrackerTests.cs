/*
 * Tests Tracker against ServidorDeTeste. One checks the form fields of the POST it sends. The
 * other points it at a port with no listener and checks that the failure lands in the log as a
 * warning rather than as an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Xunit;

using ZalbeVik.WebInstaller.Services;

namespace ZalbeVik.WebInstaller.Tests
{
    public class TrackerTests
    {
        [Fact]
        public async Task Evento_chega_com_cliente_e_familia()
        {
            using (ServidorDeTeste servidor = new ServidorDeTeste((ctx, n) => ctx.Response.Close()))
            {
                await new Tracker(new HttpClient(), servidor.Url + "eventos").SendAsync("Produto escolhido: facil");

                Pedido pedido = Assert.Single(servidor.Pedidos);
                Assert.Equal("POST", pedido.Metodo);
                // the body is parsed as form data, name=value pairs joined by &, with each value
                // URL-decoded.
                ILookup<string, string> campos = pedido.Corpo.Split('&')
                    .Select(par => par.Split('='))
                    .ToLookup(par => par[0], par => WebUtility.UrlDecode(par[1]));
                Assert.Equal("Produto escolhido: facil", campos["evento"].Single());
                Assert.Equal(AppPaths.CustomerName(), campos["cliente"].Single());
                Assert.Equal(BuildInfo.FamiliaEfetiva(), campos["familia"].Single());
            }
        }

        [Fact]
        public async Task Falha_do_rastreamento_vira_aviso_e_nao_lanca()
        {
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            Registro anterior = Registro.Atual;
            // the static Registro.Atual is swapped for a temp log and put back in finally, so
            // later tests get the previous logger even if SendAsync throws.
            Registro.Atual = new Registro(log);

            try
            {
                await new Tracker(new HttpClient(), "http://127.0.0.1:" + ServidorDeTeste.PortaLivre() + "/").SendAsync("Iniciando");
            }
            finally
            {
                Registro.Atual = anterior;
            }

            Assert.Contains("[AVISO] rastreamento falhou (Iniciando)", File.ReadAllText(log));
        }
    }
}
