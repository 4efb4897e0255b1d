using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// classifica as falhas do download: quais outra tentativa pode resolver, e como
    /// conta-las ao cliente.
    /// </summary>
    public static class ErroDeRede
    {
        /// <summary>
        /// sim para rede, inatividade, arquivo que mudou e respostas 408, 429 e 5xx;
        /// nao para disco cheio, demais respostas do servidor e qualquer outra falha.
        /// </summary>
        public static bool EhRetentavel(Exception ex)
        {
            // deriva de IOException, mas repetir nao libera espaco
            if (ex is EspacoInsuficienteException)
            {
                return false;
            }

            RespostaHttpException resposta = ex as RespostaHttpException;
            if (resposta != null)
            {
                int codigo = (int)resposta.StatusCode;
                return codigo == 408 || codigo == 429 || codigo >= 500;
            }

            return ex is HttpRequestException
                   || ex is WebException
                   || ex is SocketException
                   || ex is IOException
                   || ex is TimeoutException
                   || ex is ArquivoMudouException;
        }

        /// <summary>o motivo da falha numa frase curta, para o aviso de nova tentativa.</summary>
        public static string MensagemParaUsuario(Exception ex)
        {
            if (ex is TimeoutException)
            {
                return Messages.MotivoSemResposta;
            }

            if (ex is ArquivoMudouException)
            {
                return Messages.MotivoArquivoMudou;
            }

            if (ex is RespostaHttpException)
            {
                return Messages.MotivoServidor;
            }

            return Messages.MotivoConexao;
        }
    }
}
