using System;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>o produto esta aberto e bloqueia a instalacao ate o cliente fecha-lo.</summary>
    public sealed class AppRunningException : Exception
    {
        public AppRunningException(string processo)
            : base(Messages.ProdutoEmExecucao(processo))
        {
            Processo = processo;
        }

        /// <summary>nome do processo que bloqueia.</summary>
        public string Processo { get; }
    }
}
