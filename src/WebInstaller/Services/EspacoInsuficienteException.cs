using System.IO;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>o disco nao tem espaco para o que falta baixar.</summary>
    public sealed class EspacoInsuficienteException : IOException
    {
        private const long Mb = 1024L * 1024;

        public EspacoInsuficienteException(long falta, long disponivel)
            : base(Messages.EspacoInsuficiente((falta + Mb - 1) / Mb, disponivel / Mb))
        {
        }
    }
}
