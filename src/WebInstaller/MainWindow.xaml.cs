using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ZalbeVik.WebInstaller.Model;
using ZalbeVik.WebInstaller.Services;

namespace ZalbeVik.WebInstaller
{
    public partial class MainWindow : Window
    {
        private readonly HttpClient _http;
        private readonly Tracker _tracker;
        private readonly Downloader _downloader;

        private FamilyConfig _config;
        private readonly string _customerName;

        public MainWindow()
        {
            InitializeComponent();

            // One client is shared by the tracker, the downloader and the background image. The
            // 30-minute timeout bounds a whole request. A stall in the middle of a download is
            // caught sooner by the Downloader's own inactivity timeout.
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            _tracker = new Tracker(_http);
            _downloader = new Downloader(_http);
            _customerName = AppPaths.CustomerName();

            BotaoConcluir.Content = "Concluir";
            BotaoContinuar.Content = "Continuar";
            BotaoConfirmar.Content = "Confirmar seleção";
            TituloSeletor.Text = "Selecione qual produto deseja instalar";

            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // a familia vem de fora, nao da interface: a ENV_CONFIG da maquina ou, na falta
            // dela, a marca gravada no binario. com o seletor, a escolha fica com o cliente.
            await _tracker.SendAsync("Iniciando");
            // The family comes from BuildInfo.FamiliaEfetiva, so the same binary installs another
            // product when ENV_CONFIG is set.
            _config = FamilyCatalog.Get(BuildInfo.FamiliaEfetiva());

            MontarOpcoes();
            // ConfigureAwait(true) keeps the continuation on the UI thread. The visibility change
            // and Instalar below need that thread.
            await AplicarConfig(_config).ConfigureAwait(true);

            if (_config.IsChooser)
            {
                // a loja pede uma escolha: mostra o seletor e aguarda a confirmacao
                Seletor.Visibility = Visibility.Visible;
            }
            else
            {
                await Instalar().ConfigureAwait(true);
            }
        }

        /// <summary>monta um radio por produto disponivel no seletor.</summary>
        private void MontarOpcoes()
        {
            Style estilo = (Style)FindResource("ProdutoRadio");
            const double Esquerda = 454;   // alinha as opcoes sob o titulo do seletor
            const double Topo = 190;
            const double Passo = 24;

            for (int i = 0; i < FamilyCatalog.SelectableFamilies.Length; i++)
            {
                FamilyConfig cfg = FamilyCatalog.Get(FamilyCatalog.SelectableFamilies[i]);

                RadioButton radio = new RadioButton
                {
                    Style = estilo,
                    Content = cfg.Label,
                    Tag = cfg.Family,   // qual produto este radio escolhe
                    GroupName = "produto"
                };
                radio.Checked += Radio_Checked;
                Canvas.SetLeft(radio, Esquerda);
                // Option i sits at Topo + i * Passo. The third option (i = 2) lands at 190 + 48 =
                // 238.
                Canvas.SetTop(radio, Topo + i * Passo);
                Seletor.Children.Add(radio);
            }
        }

        private async void Radio_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton radio = (RadioButton)sender;
            // Tag holds the family key set in MontarOpcoes. Replacing _config here is what makes
            // Instalar install the chosen product.
            FamilyConfig escolhida = FamilyCatalog.Get((string)radio.Tag);
            _config = escolhida;

            await _tracker.SendAsync(Messages.TrackEscolhido(escolhida.Family));
            await AplicarConfig(escolhida).ConfigureAwait(true);
        }

        /// <summary>
        /// pinta a janela com a descricao, as cores dos botoes e o fundo da familia escolhida.
        /// </summary>
        private async Task AplicarConfig(FamilyConfig config)
        {
            Descricao.Text = config.Description;

            Resources["ButtonBg"] = new SolidColorBrush(config.ButtonBackground);
            Resources["ButtonFg"] = new SolidColorBrush(config.ButtonForeground);

            await CarregarFundo(config.BackgroundImageUrl).ConfigureAwait(true);
        }

        private async Task CarregarFundo(string url)
        {
            // An empty url keeps whatever background is already shown, including the image of a
            // previously chosen family.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            try
            {
                // imagem e pincel sao criados fora da thread da interface; congelados,
                // podem ser atribuidos a ela pelo dispatcher.
                byte[] bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);

                BitmapImage imagem = new BitmapImage();
                imagem.BeginInit();
                // OnLoad decodes the bytes during EndInit, so the MemoryStream is not read again
                // after this method.
                imagem.CacheOption = BitmapCacheOption.OnLoad;
                imagem.StreamSource = new MemoryStream(bytes);
                imagem.EndInit();
                imagem.Freeze();

                ImageBrush brush = new ImageBrush(imagem)
                {
                    Stretch = Stretch.UniformToFill,     // cobre a tela toda, cortando folga
                    AlignmentX = AlignmentX.Center,      // sem isso o corte sai no canto
                    AlignmentY = AlignmentY.Center
                };
                brush.Freeze();

                await Dispatcher.InvokeAsync(() => Raiz.Background = brush);
            }
            catch (Exception)
            {
                // fundo ausente ou fora do ar: a janela preta do Raiz segue como fallback
            }
        }

        private async void BotaoConfirmar_Click(object sender, RoutedEventArgs e)
        {
            Seletor.Visibility = Visibility.Collapsed;
            await Instalar().ConfigureAwait(true);
        }

        /// <summary>
        /// baixa e instala o produto escolhido, com os valores da familia escolhida.
        /// </summary>
        private async Task Instalar()
        {
            Descricao.Text = string.Empty;
            BotaoContinuar.Visibility = Visibility.Collapsed;

            // A new orchestrator is built on every call, so a retry from "Continuar" starts fresh
            // with the current _config.
            InstallOrchestrator orq = new InstallOrchestrator(
                _downloader.DownloadAsync,
                RegistryProbe.IsInstalled,
                RegistryProbe.GetInstallLocation,
                (exe, iss) => new InstallerRunner().RunAsync(exe, iss),
                InstallerRunner.AbrirProdutoAsync,
                ProcessGuard.FindBlockingRunning);

            // StatusChanged may fire off the UI thread. Dispatcher.Invoke marshals it so that
            // DefinirStatus can touch Status.
            orq.StatusChanged += s => Dispatcher.Invoke(() => DefinirStatus(s));

            // AppRunningException is caught before the general Exception, so only a blocking
            // process shows the retry button.
            try
            {
                await orq.RunAsync(_config, _customerName).ConfigureAwait(true);

                // a instalacao so e concluida quando o produto abre: e a prova de que tudo deu
                // certo. se nao abriu, e erro, mesmo que cada passo anterior tenha "sucedido".
                if (orq.ProdutoAberto)
                {
                    Registro.Atual.Info("produto no ar; fechando o instalador");
                    Close();
                    return;
                }

                DefinirStatus(Messages.ProdutoNaoAbriu(_config.Label));
                BotaoConcluir.Visibility = Visibility.Visible;
            }
            catch (AppRunningException ex)
            {
                // um processo aberto bloqueia a instalacao: o botao "Continuar" tenta de novo
                // depois que o cliente o fechar.
                Registro.Atual.Aviso("bloqueado pelo processo aberto: " + ex.Processo);
                DefinirStatus(ex.Message);
                BotaoContinuar.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Registro.Atual.Erro("instalacao interrompida", ex);
                DefinirStatus(ex.Message);
            }
        }

        private void DefinirStatus(string mensagem)
        {
            // A null message clears the status text and skips logging and tracking. The
            // "Baixando:" check is ordinal, so it is case-sensitive.
            Status.Text = mensagem;

            // ignora os eventos de progresso, ruidosos demais para o log e o rastreamento.
            if (mensagem != null && mensagem.IndexOf("Baixando:", StringComparison.Ordinal) < 0)
            {
                Registro.Atual.Info(mensagem);
                // The task is not awaited, so a slow tracker never holds up the UI. Its failures
                // are not observed here.
                _tracker.SendAsync(mensagem);   // rastreamento em segundo plano
            }
        }

        private void BotaoConcluir_Click(object sender, RoutedEventArgs e) => Close();

        private async void BotaoContinuar_Click(object sender, RoutedEventArgs e)
        {
            await _tracker.SendAsync("Tentando novamente");
            await Instalar().ConfigureAwait(true);
        }

        private async void BotaoFechar_Click(object sender, RoutedEventArgs e)
        {
            // The default answer is No, so pressing Enter by accident does not cancel the
            // installation.
            MessageBoxResult r = MessageBox.Show(
                this,
                "Tem certeza de que deseja cancelar a instalação?",
                "Cancelar?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (r != MessageBoxResult.Yes)
            {
                return;
            }

            await _tracker.SendAsync("Instalador fechado");
            Close();
        }

        private void Raiz_Drag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // DragMove needs the left button held down. The check keeps other buttons from
                // calling it.
                DragMove();
            }
        }
    }
}
