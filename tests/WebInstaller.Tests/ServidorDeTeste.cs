/*
 * An in-process HTTP server for the tests, on a loopback port found by PortaLivre. The constructor
 * starts an HttpListener and a background loop, Atender. That loop records each incoming request
 * as a Pedido under a lock, numbers it by its place in that list, and hands the context to the
 * responder passed in. Servir is a helper a responder can call to send a byte array whole or from
 * a Range offset, optionally dropping the connection partway. Pedidos hands out a snapshot copy,
 * and Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZalbeVik.WebInstaller.Tests
{
    /// <summary>
    /// servidor HTTP dos testes, em 127.0.0.1: anota cada pedido e o entrega, com o numero
    /// dele (1, 2...), a quem responde.
    /// </summary>
    internal sealed class ServidorDeTeste : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Action<HttpListenerContext, int> _responder;
        /// <summary>
        /// shared between the Atender loop and the Pedidos getter, so every access goes through
        /// lock (_pedidos).
        /// </summary>
        private readonly List<Pedido> _pedidos = new List<Pedido>();

        public ServidorDeTeste(Action<HttpListenerContext, int> responder)
        {
            _responder = responder;
            // the port is picked before the listener starts so the prefix can name it exactly; the
            // URL ends in a slash, as HttpListener prefixes require.
            Url = "http://127.0.0.1:" + PortaLivre() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // the accept loop runs on the thread pool and is not awaited; it stops once Dispose
            // closes the listener.
            Task.Run(Atender);
        }

        public string Url { get; }

        public List<Pedido> Pedidos
        {
            get
            {
                lock (_pedidos)
                {
                    // a copy, so callers can enumerate it while new requests keep arriving.
                    return new List<Pedido>(_pedidos);
                }
            }
        }

        /// <summary>uma porta de 127.0.0.1 onde ninguem escuta.</summary>
        public static int PortaLivre()
        {
            // port 0 makes the OS assign a free port, which is read back and then released.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            return porta;
        }

        /// <summary>
        /// serve os dados a partir do Range pedido (206) ou inteiros (200); com cortarEm, a
        /// conexao cai depois desse byte.
        /// </summary>
        public static void Servir(HttpListenerContext ctx, byte[] dados, string etag, int cortarEm = -1)
        {
            int inicio = 0;
            string range = ctx.Request.Headers["Range"];
            if (range != null)
            {
                // only the open-ended form bytes=N- is parsed: for "bytes=100-" inicio is 100, and
                // with 300 bytes of data the reply is 206 with Content-Range bytes 100-299/300 and
                // Content-Length 200.
                inicio = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                ctx.Response.StatusCode = 206;
                ctx.Response.AddHeader("Content-Range", "bytes " + inicio + "-" + (dados.Length - 1) + "/" + dados.Length);
            }

            ctx.Response.AddHeader("ETag", etag);
            ctx.Response.ContentLength64 = dados.Length - inicio;
            // cortarEm is an absolute offset into dados, not a count: with inicio 100 and cortarEm
            // 150 only 50 bytes are written, fewer than the declared length.
            int fim = cortarEm < 0 ? dados.Length : cortarEm;
            ctx.Response.OutputStream.Write(dados, inicio, fim - inicio);
            if (cortarEm < 0)
            {
                ctx.Response.Close();
            }
            else
            {
                // the flush pushes the written bytes out before Abort drops the connection instead
                // of closing the response normally.
                ctx.Response.OutputStream.Flush();
                ctx.Response.Abort();
            }
        }

        private async Task Atender()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // GetContextAsync throws once Dispose closes the listener, and that is how the
                    // loop ends.
                    return;
                }

                int numero;
                lock (_pedidos)
                {
                    _pedidos.Add(new Pedido(ctx.Request));
                    // numbers start at 1 and follow arrival order, because the add and the count
                    // happen under the same lock.
                    numero = _pedidos.Count;
                }

                try
                {
                    _responder(ctx, numero);
                }
                catch (Exception)
                {
                    // a responder that throws gets its connection aborted, so the client sees it
                    // drop, and the loop goes on accepting.
                    ctx.Response.Abort();
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    internal sealed class Pedido
    {
        public Pedido(HttpListenerRequest req)
        {
            Metodo = req.HttpMethod;
            Range = req.Headers["Range"];
            IfRange = req.Headers["If-Range"];
            // the body is read in full here, when the request is recorded, before the responder
            // sees it.
            using (StreamReader leitor = new StreamReader(req.InputStream))
            {
                Corpo = leitor.ReadToEnd();
            }
        }

        public string Metodo { get; }

        public string Range { get; }

        public string IfRange { get; }

        public string Corpo { get; }
    }
}
