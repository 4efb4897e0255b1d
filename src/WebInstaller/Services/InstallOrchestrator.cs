using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using ZalbeVik.WebInstaller.Model;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// a instalacao de ponta a ponta: confere o produto aberto, baixa o .iss e o setup, roda o
    /// setup, confere a instalacao e abre o produto. cada parte vem de fora, para ser trocada
    /// nos testes.
    /// </summary>
    public sealed class InstallOrchestrator
    {
        private readonly DownloadDelegate _baixar;
        private readonly Func<string, bool> _estaInstalado;
        private readonly Func<string, string> _localDaInstalacao;
        private readonly Func<string, string, Task<int>> _rodarInstalador;
        private readonly Func<string, string, Task<bool>> _abrirProduto;
        private readonly Func<string, string> _processoBloqueando;

        public InstallOrchestrator(
            DownloadDelegate baixar,
            Func<string, bool> estaInstalado,
            Func<string, string> localDaInstalacao,
            Func<string, string, Task<int>> rodarInstalador,
            Func<string, string, Task<bool>> abrirProduto,
            Func<string, string> processoBloqueando)
        {
            _baixar = baixar;
            _estaInstalado = estaInstalado;
            _localDaInstalacao = localDaInstalacao;
            _rodarInstalador = rodarInstalador;
            _abrirProduto = abrirProduto;
            _processoBloqueando = processoBloqueando;
        }

        /// <summary>cada etapa e cada progresso do download, no texto que o cliente le.</summary>
        public event Action<string> StatusChanged;

        /// <summary>true quando o produto abriu ao final: so entao a instalacao deu certo.</summary>
        public bool ProdutoAberto { get; private set; }

        public Task RunAsync(FamilyConfig config, string customerName)
        {
            return RunAsync(config.IssUrl, config.ExeName, config.Label, customerName);
        }

        /// <summary>
        /// o trabalho, so com os textos da familia: FamilyConfig carrega as cores do WPF, e os
        /// testes chegam por aqui.
        /// </summary>
        public async Task RunAsync(string issUrl, string exeName, string label, string customerName)
        {
            ProdutoAberto = false;

            // familia do seletor sem escolha: nao ha o que baixar
            if (string.IsNullOrEmpty(issUrl))
            {
                throw new InvalidOperationException(Messages.NenhumProdutoEscolhido);
            }

            Anunciar(Messages.Preparando(label));
            AppPaths.EnsureFolders();

            // com o produto aberto o setup nao substitui os arquivos
            string processo = _processoBloqueando(exeName);
            if (processo != null)
            {
                throw new AppRunningException(processo);
            }

            // o setup fica no mesmo endereco do .iss, com a extensao .exe
            Uri enderecoIss = new Uri(issUrl);
            string nomeIss = Path.GetFileName(enderecoIss.AbsolutePath);
            string nomeExe = Path.ChangeExtension(nomeIss, ".exe");
            string iss = Path.Combine(AppPaths.IniFolder(), nomeIss);
            string exe = Path.Combine(AppPaths.WorkFolder(), nomeExe);

            Anunciar(Messages.BaixandoArquivos(label));
            IProgress<DownloadProgress> progresso = new ProgressoDireto(AoProgredir);
            await _baixar(issUrl, iss, progresso, CancellationToken.None).ConfigureAwait(false);
            await _baixar(new Uri(enderecoIss, nomeExe).AbsoluteUri, exe, progresso, CancellationToken.None).ConfigureAwait(false);

            Anunciar(Messages.Instalando(label));
            int codigo = await _rodarInstalador(exe, iss).ConfigureAwait(false);
            if (codigo != 0)
            {
                throw new InvalidOperationException(Messages.InstaladorFalhou(label, codigo));
            }

            Anunciar(Messages.VerificandoInstalacao(label));
            if (!_estaInstalado(exeName))
            {
                throw new InvalidOperationException(Messages.ProdutoNaoInstalado(label));
            }

            Anunciar(Messages.AbrindoProduto(label));
            ProdutoAberto = await _abrirProduto(Path.Combine(_localDaInstalacao(exeName), exeName), customerName).ConfigureAwait(false);
        }

        private void AoProgredir(DownloadProgress p)
        {
            Anunciar(p.Aviso ?? Messages.Baixando(p.Percent, p.BytesReceived, p.BytesPerSecond));
        }

        private void Anunciar(string mensagem)
        {
            StatusChanged?.Invoke(mensagem);
        }

        /// <summary>
        /// entrega o progresso na hora, na thread do download: um Progress comum postaria
        /// depois, e um "Baixando" atrasado cobriria a etapa seguinte.
        /// </summary>
        private sealed class ProgressoDireto : IProgress<DownloadProgress>
        {
            private readonly Action<DownloadProgress> _acao;

            public ProgressoDireto(Action<DownloadProgress> acao)
            {
                _acao = acao;
            }

            public void Report(DownloadProgress value)
            {
                _acao(value);
            }
        }
    }
}
