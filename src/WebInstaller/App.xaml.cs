using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;

using ZalbeVik.WebInstaller.Model;
using ZalbeVik.WebInstaller.Services;

namespace ZalbeVik.WebInstaller
{
    public partial class App : Application
    {
        private InstanciaUnica _instancia;

        protected override void OnStartup(StartupEventArgs e)
        {
            // The OR keeps the protocols already enabled and adds TLS 1.2. It runs before any
            // window or HttpClient exists, so every request made by the process sees it.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // antes das checagens: mesmo uma saida antecipada (mutex ocupado) deixa rastro no log.
            IniciarRegistro();

            // Null means the single-instance slot is held by another run. This path shuts down
            // before the hooks and the window are set up.
            _instancia = InstanciaUnica.Obter();
            if (_instancia == null)
            {
                Registro.Atual.Aviso("ja existe outra instancia em execucao; encerrando");
                MessageBox.Show(
                    "O instalador já está em execução. Verifique a barra de tarefas.",
                    "ZalbeVik", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // sem estes hooks uma excecao nao tratada encerrava o processo sem rastro.
            DispatcherUnhandledException += AoFalharSemTratamento;
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
                Registro.Atual.Erro("falha nao tratada fora da interface", ex.ExceptionObject as Exception);

            // Called after the hooks are registered, so a failure raised from the Startup event
            // already lands in the log.
            base.OnStartup(e);
        }

        /// <summary>
        /// abre o log antes de qualquer outra coisa, com um cabecalho identificando a execucao.
        /// falha de escrita e engolida: registro a mais nao deve derrubar quem esta instalando.
        /// </summary>
        private static void IniciarRegistro()
        {
            try
            {
                string pasta = AppPaths.WorkFolder();
                Directory.CreateDirectory(pasta);
                Registro.Atual = new Registro(Path.Combine(pasta, "webinstaller.log"));

                Registro.Atual.Bruto(Registro.Cabecalho(
                    Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    BuildInfo.FamiliaEfetiva(),
                    AppPaths.CustomerName(),
                    DateTime.Now));
            }
            catch (Exception)
            {
                // o log e informativo por definicao: se a pasta nao aceita escrita, a
                // instalacao nao deve deixar de rodar por causa dele
            }
        }

        /// <summary>
        /// e.Handled stays false, so WPF still ends the process. This handler only leaves the
        /// trace.
        /// </summary>
        private void AoFalharSemTratamento(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Registro.Atual.Erro("falha nao tratada na interface", e.Exception);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Registro.Atual.Info("instalador encerrado");
            // Null-conditional because the early shutdown path in OnStartup leaves _instancia
            // null.
            _instancia?.Dispose();
            base.OnExit(e);
        }
    }
}
