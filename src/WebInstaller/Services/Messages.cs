/*
 * builds every text the customer reads, in Brazilian Portuguese. The fixed reasons are what
 * ErroDeRede.MensagemParaUsuario returns, and TentandoNovamente wraps them in the retry notice.
 * EspacoInsuficiente, RespostaHttp and ProdutoEmExecucao become the messages of the matching
 * exceptions. The step texts follow the order InstallOrchestrator announces them: preparing,
 * downloading, installing, checking, opening. Only Baixando formats through the fixed culture; the
 * others concatenate numbers with default conversion.
 */
using System.Globalization;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// os textos que o cliente le, em portugues. o log e o rastreamento recebem os mesmos.
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// bytes per MB, as a double so the fractions survive: 5242880 bytes gives 5.0 before
        /// formatting.
        /// </summary>
        private const double Mb = 1024d * 1024d;

        /// <summary>
        /// fixed culture so the decimal separator is a comma whatever the machine's settings: 1.5
        /// MB/s shows as "1,5 MB/s".
        /// </summary>
        private static readonly CultureInfo Cultura = new CultureInfo("pt-BR");

        public const string MotivoConexao = "a conexão com a internet falhou";

        public const string MotivoSemResposta = "o servidor parou de responder";

        public const string MotivoServidor = "o servidor está indisponível no momento";

        public const string MotivoArquivoMudou = "o arquivo foi atualizado no servidor e será baixado do início";

        public const string NenhumProdutoEscolhido = "Nenhum produto foi escolhido. Selecione o produto que deseja instalar.";

        public static string TentandoNovamente(int tentativa, string motivo)
        {
            // the attempt number is printed as passed in; nothing here counts attempts.
            return "Falha no download (" + motivo + "). Tentando novamente, tentativa " + tentativa + "...";
        }

        /// <summary>-1 quando o total e desconhecido: sem porcentagem.</summary>
        public static string Retomando(int percentual)
        {
            // any negative value takes the branch without a percentage, not only -1.
            return percentual < 0
                ? "Retomando o download de onde parou..."
                : "Retomando o download de onde parou (" + percentual + "%)...";
        }

        public static string RespostaHttp(int codigo, string url)
        {
            return "O servidor respondeu com o erro " + codigo + " ao baixar " + url + ".";
        }

        public static string EspacoInsuficiente(long faltaMb, long disponivelMb)
        {
            // both values arrive already in MB: EspacoInsuficienteException rounds the missing
            // amount up and the free space down.
            return "Espaço em disco insuficiente: são necessários " + faltaMb + " MB e há " + disponivelMb + " MB livres.";
        }

        /// <summary>
        /// progresso do download. "Baixando:" marca o texto como progresso, que a janela
        /// mantem fora do log e do rastreamento. sem o total (-1), os bytes recebidos.
        /// </summary>
        public static string Baixando(int percentual, long recebidos, double bytesPorSegundo)
        {
            // worked case: percent 42 at 1572864 bytes/s gives "Baixando: 42% (1,5 MB/s)"; percent
            // -1 with 10485760 bytes received gives "Baixando: 10,0 MB recebidos (…)".
            return percentual < 0
                ? string.Format(Cultura, "Baixando: {0:0.0} MB recebidos ({1:0.0} MB/s)", recebidos / Mb, bytesPorSegundo / Mb)
                : string.Format(Cultura, "Baixando: {0}% ({1:0.0} MB/s)", percentual, bytesPorSegundo / Mb);
        }

        public static string Preparando(string label)
        {
            return "Preparando a instalação do " + label + "...";
        }

        public static string ProdutoEmExecucao(string processo)
        {
            // the name comes from ProcessGuard, so it lacks the .exe extension.
            return "O programa " + processo + " está aberto. Feche-o e clique em Continuar.";
        }

        public static string BaixandoArquivos(string label)
        {
            return "Baixando os arquivos do " + label + "...";
        }

        public static string Instalando(string label)
        {
            return "Instalando o " + label + ". Isso pode levar alguns minutos...";
        }

        public static string InstaladorFalhou(string label, int codigo)
        {
            // InstallOrchestrator calls this for any nonzero exit code of the setup.
            return "A instalação do " + label + " falhou (código " + codigo + ").";
        }

        public static string VerificandoInstalacao(string label)
        {
            return "Verificando a instalação do " + label + "...";
        }

        public static string ProdutoNaoInstalado(string label)
        {
            return "O instalador terminou, mas o " + label + " não foi encontrado no computador.";
        }

        public static string AbrindoProduto(string label)
        {
            return "Abrindo o " + label + "...";
        }

        public static string ProdutoNaoAbriu(string label)
        {
            return "O " + label + " foi instalado, mas não abriu sozinho. Abra-o pelo menu Iniciar.";
        }

        /// <summary>evento de rastreamento da escolha no seletor.</summary>
        public static string TrackEscolhido(string family)
        {
            return "Produto escolhido: " + family;
        }
    }
}
