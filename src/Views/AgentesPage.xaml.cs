using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace EvteTo.Desktop.Views;

public sealed partial class AgentesPage : Page
{
    private const string Url = "http://127.0.0.1:8790/";
    private static Process? _sala;          // a sala dos agentes (que e' de onde o PAINEL busca os agentes),
                                            // so ligada UMA vez e NUNCA encerrada enquanto o app roda.
    private bool _travaNavegacao;

    public AgentesPage()
    {
        // O WebView2 se pinta de preto ao nascer ate a pagina carregar, e para "piscando" em troca -
        // fundo transparente na raiz; a propria pagina da' o preto.
        System.Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "00000000");
        this.InitializeComponent();
        // e o controle mostra esse mesmo fundo antes de a pagina carregar.
        Sala.DefaultBackgroundColor = Color.FromArgb(255, 15, 15, 19);

        Loaded += async (_, _) => await AbrirAsync();
        Sala.NavigationCompleted += (_, args) =>
        {
            Offline.Visibility = args.IsSuccess ? Visibility.Collapsed : Visibility.Visible;
            // aparece de uma vez, ja' repintada: sem isso o preto apaga e o painel surge.
            Sala.Visibility = args.IsSuccess ? Visibility.Visible : Visibility.Collapsed;
            // A failed load hides the browser completely, so only the reload panel is visible.
            Sala.Opacity = args.IsSuccess ? 1 : 0;
        };
    }

    private static async Task<bool> NoArAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            var r = await http.GetAsync(Url + "dados");
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static void LigarSala()
    {
        // Reuses the running process so repeated opens or reloads never start a second service; a
        // process that exited is replaced.
        if (_sala is { HasExited: false }) return;
        var repo = Services.PythonProcessBridge.FindRepoRoot();
        var dir = Path.Combine(repo, "evteto_pro");
        // Without the service folder nothing starts; the wait loop still runs and then the page
        // opens.
        if (!Directory.Exists(dir)) return;
        _sala = Process.Start(new ProcessStartInfo
        {
            FileName = Services.PythonProcessBridge.ResolvePython(),
            Arguments = "-u -m treino_ia.sala_agentes",
            WorkingDirectory = dir,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    private async Task AbrirAsync()
    {
        Status.Text = "abrindo a sala dos agentes...";
        if (!await NoArAsync())
        {
            try { LigarSala(); } catch { /* abre sem a sala */ }
            // Polls up to 20 times with 500 ms pauses, about 10 s plus the 2 s request timeouts,
            // then navigates anyway so a failure shows the reload option.
            for (int i = 0; i < 20 && !await NoArAsync(); i++) await Task.Delay(500);
        }
        Status.Text = "";
        try
        {
            await Sala.EnsureCoreWebView2Async();
            Sala.CoreWebView2.Settings.IsZoomControlEnabled = false;
            Sala.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            Sala.CoreWebView2.Settings.AreDevToolsEnabled = false;
            Sala.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            if (!_travaNavegacao)
            {
                // The page can open several times (Loaded, reload button), so the guard keeps the
                // handlers from being attached twice to the same core.
                _travaNavegacao = true;
                Sala.CoreWebView2.NavigationStarting += (_, a) =>
                {
                    // Only addresses under the local dashboard are allowed; any other navigation
                    // is cancelled.
                    if (!a.Uri.StartsWith(Url, StringComparison.OrdinalIgnoreCase)) a.Cancel = true;
                };
                // Marking it handled without providing a window means popups never open.
                Sala.CoreWebView2.NewWindowRequested += (_, a) => a.Handled = true;
            }
        }
        catch { /* navega mesmo assim - o proprio Navigate inicia o ambiente */ }
        // The tick count makes each address unique, so the dashboard is fetched again instead of
        // reused from cache.
        var alvo = Url + "?app=1&t=" + DateTime.Now.Ticks;
        if (Sala.CoreWebView2 is { } cw) cw.Navigate(alvo);
        else Sala.Source = new Uri(alvo);
    }

    private async void Recarregar_Click(object sender, RoutedEventArgs e)
    {
        Sala.Visibility = Visibility.Visible;
        Offline.Visibility = Visibility.Collapsed;
        await AbrirAsync();
    }
}
