/*
 * xUnit tests for the startup services. Registro must write a header and tagged lines to a file,
 * keep lines whole under parallel writes and not throw on an unwritable path. InstanciaUnica must
 * allow one holder at a time, BuildInfo must choose the product family, and AppPaths must derive
 * the customer name from the executable's file name.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Xunit;

using ZalbeVik.WebInstaller.Services;

namespace ZalbeVik.WebInstaller.Tests
{
    public class StartTests
    {
        [Fact]
        public void Registro_grava_cabecalho_e_linhas_no_arquivo()
        {
            // a fresh temp file name per test keeps runs from reading each other's lines.
            string caminho = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            Registro registro = new Registro(caminho);

            registro.Bruto(Registro.Cabecalho("1.2.3.4", "facil", "Padaria", new DateTime(2026, 12, 1, 8, 30, 0)));
            registro.Info("inicio");
            registro.Aviso("atencao");
            // the exception's message must appear in the text too, and a null exception still logs
            // the line.
            registro.Erro("falhou", new InvalidOperationException("detalhe"));
            registro.Erro("sem excecao", null);

            string texto = File.ReadAllText(caminho);
            Assert.Contains("1.2.3.4", texto);
            Assert.Contains("facil", texto);
            Assert.Contains("Padaria", texto);
            Assert.Contains("2026-12-01 08:30:00", texto);
            Assert.Contains("[INFO] inicio", texto);
            Assert.Contains("[AVISO] atencao", texto);
            Assert.Contains("[ERRO] falhou", texto);
            Assert.Contains("detalhe", texto);
            Assert.Contains("[ERRO] sem excecao", texto);
        }

        [Fact]
        public void Registro_de_varias_threads_mantem_linhas_inteiras_e_caminho_invalido_nao_lanca()
        {
            string caminho = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            Registro registro = new Registro(caminho);

            // 400 parallel writes of long lines; if writes interleaved, some lines would be split
            // or merged and the count or the suffix check would fail.
            Parallel.For(0, 400, i => registro.Info("linha " + i + " " + new string('x', 200)));

            string[] linhas = File.ReadAllLines(caminho);
            Assert.Equal(400, linhas.Length);
            Assert.All(linhas, l => Assert.EndsWith(new string('x', 200), l));
            // the test expects word index 4 of each line to be the loop number i, so 400 distinct
            // values show that each line is a separate write.
            Assert.Equal(400, linhas.Select(l => l.Split(' ')[4]).Distinct().Count());

            // the directory does not exist; the test passes only if Info and Bruto return without
            // throwing.
            Registro invalido = new Registro(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "nao", "existe.log"));
            invalido.Info("ninguem ve");
            invalido.Bruto("nem isto");
        }

        [Fact]
        public void InstanciaUnica_recusa_a_segunda_ate_a_primeira_soltar()
        {
            using (InstanciaUnica primeira = InstanciaUnica.Obter())
            {
                Assert.NotNull(primeira);
                // while the first is held, Obter returns null instead of throwing.
                Assert.Null(InstanciaUnica.Obter());
            }

            // once Dispose releases the first, a new one can be taken; it is disposed so later
            // tests can take it too.
            InstanciaUnica depois = InstanciaUnica.Obter();
            Assert.NotNull(depois);
            depois.Dispose();
        }

        [Theory]
        [InlineData("facil", "gourmet", "facil")]
        [InlineData("   ", " varejo ", "varejo")]
        [InlineData(null, "  ", "generico")]
        public void BuildInfo_Escolher_ambiente_depois_binario_depois_generico(string ambiente, string binario, string esperado)
        {
            // a non-blank ambiente wins; a whitespace-only one falls through to binario, which is
            // trimmed (" varejo " gives varejo); when both are null or blank the result is
            // generico.
            Assert.Equal(esperado, BuildInfo.Escolher(ambiente, binario));
        }

        [Fact]
        public void Familia_gravada_no_binario_pelo_csproj()
        {
            // reads the family stored as assembly metadata in the built binary; this test build
            // carries generico.
            Assert.Equal("generico", BuildInfo.LerMetadado(typeof(BuildInfo).Assembly, BuildInfo.ChaveFamilia));
        }

        [Theory]
        [InlineData("Loja.v2.exe", "Loja.v2")]
        [InlineData("SemExtensao", "SemExtensao")]
        public void CustomerNameFrom_e_o_nome_do_exe_sem_extensao(string arquivo, string esperado)
        {
            // only the last extension is removed: Loja.v2.exe gives Loja.v2, and a name without an
            // extension comes back unchanged.
            Assert.Equal(esperado, AppPaths.CustomerNameFrom(Path.Combine(Path.GetTempPath(), arquivo)));
        }
    }
}
