using System;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>o arquivo no servidor mudou durante uma retomada: o download recomeca do zero.</summary>
    public sealed class ArquivoMudouException : Exception
    {
        public ArquivoMudouException()
            : base(Messages.MotivoArquivoMudou)
        {
        }
    }
}
