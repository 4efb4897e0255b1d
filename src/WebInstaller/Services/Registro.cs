using System;
using System.IO;
using System.Text;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// log do instalador: cada linha com a hora e o nivel, acrescentada ao arquivo.
    /// sem caminho, nao grava em lugar nenhum.
    /// </summary>
    public sealed class Registro
    {
        private readonly string _caminho;

        // o progresso do download e a janela escrevem ao mesmo tempo: uma escrita por vez
        private readonly object _trava = new object();

        public Registro(string caminho)
        {
            _caminho = caminho;
        }

        /// <summary>
        /// o log em uso. ate o App abrir o arquivo, ou quando nao conseguiu, um registro que
        /// nao grava nada: quem chama nunca precisa testar nulo.
        /// </summary>
        public static Registro Atual { get; set; } = new Registro(null);

        public void Info(string mensagem)
        {
            Linha("INFO", mensagem);
        }

        public void Aviso(string mensagem)
        {
            Linha("AVISO", mensagem);
        }

        /// <summary>a excecao, quando ha, vai inteira abaixo da mensagem.</summary>
        public void Erro(string mensagem, Exception ex)
        {
            Linha("ERRO", ex == null ? mensagem : mensagem + Environment.NewLine + ex);
        }

        /// <summary>grava o texto como esta, sem hora nem nivel.</summary>
        public void Bruto(string texto)
        {
            if (_caminho == null)
            {
                return;
            }

            try
            {
                lock (_trava)
                {
                    File.AppendAllText(_caminho, texto, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // o log e informativo: falha de escrita nao derruba a instalacao
            }
        }

        /// <summary>bloco que abre cada execucao no log.</summary>
        public static string Cabecalho(string versao, string familia, string cliente, DateTime inicio)
        {
            string nl = Environment.NewLine;
            return nl + "==== ZalbeVik WebInstaller " + versao + " ====" + nl
                   + "inicio:  " + inicio.ToString("yyyy-MM-dd HH:mm:ss") + nl
                   + "familia: " + familia + nl
                   + "cliente: " + cliente + nl;
        }

        private void Linha(string nivel, string mensagem)
        {
            Bruto(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + nivel + "] " + mensagem + Environment.NewLine);
        }
    }
}
