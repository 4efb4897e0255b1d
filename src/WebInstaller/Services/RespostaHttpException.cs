/*
 * wraps a non-success HTTP reply, keeping its status so ErroDeRede retries only 408, 429 and 5xx
 * codes.
 */
using System;
using System.Net;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>o servidor respondeu, mas sem sucesso (404, 503...).</summary>
    public sealed class RespostaHttpException : Exception
    {
        public RespostaHttpException(HttpStatusCode statusCode, string url)
            : base(Messages.RespostaHttp((int)statusCode, url))
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
