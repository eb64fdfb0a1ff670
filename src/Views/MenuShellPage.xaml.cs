/*
 * This page is the app's main shell. A collapsible side rail of navigation buttons sits beside a
 * content Frame, with a footer showing the user, the plan and the credit balance. On load it
 * starts four DispatcherTimers: an update check, a license heartbeat, an account poll and a poll
 * of a local consumption file. OnUnloaded stops all four. The account poll and the file reader
 * both feed MostrarSaldo; the account poll also passes a pending remote command to the AI page and
 * reports the result back. NavigateTo maps a section key to a page type, highlights the rail and
 * keeps the frame's history empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Path = System.IO.Path;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using EvteTo.Desktop.Controls;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class MenuShellPage : Page
{
    /// <summary>
    /// Key of the selected section. NavigateTo sets it before resolving the page, and HighlightNav
    /// compares it against each rail button's key, so an unknown key leaves no button highlighted.
    /// </summary>
    private string _active = "dashboard";
    /// <summary>
    /// True when the rail is shrunk to 72 px. It decides label visibility, content alignment and
    /// whether the nav buttons get tooltips.
    /// </summary>
    private bool _collapsed;
    /// <summary>
    /// Re-entrancy guard: a navigation requested while another is running is dropped, not queued.
    /// </summary>
    private bool _navigating;
    private Storyboard? _aiBrainMotion;

    private readonly AppUpdateChecker _updates = new();
    /// <summary>
    /// _updateUrl and _updateVersion hold the latest check result and are what ShellUpdate_Click
    /// applies.
    /// </summary>
    private string? _updateUrl;
    private string? _updateVersion;
    /// <summary>
    /// Set while an update is being applied; it blocks a second apply and stops the prefetch from
    /// overwriting the progress label.
    /// </summary>
    private bool _updating;
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// _baixada is the version whose prefetch finished, and _baixando allows only one prefetch at a
    /// time.
    /// </summary>
    private string? _baixada;
    private bool _baixando;
    /// <summary>
    /// Version whose automatic apply failed, so the periodic check stops auto-applying it; a manual
    /// click still can.
    /// </summary>
    private string? _versaoAutoFalhou;
    private DispatcherTimer? _licenseTimer;
    private DispatcherTimer? _creditosTimer;
    /// <summary>
    /// Starting at MinValue means the 20-minute cooldown never suppresses the first low-balance
    /// dialog.
    /// </summary>
    private DateTime _ultimoAvisoCreditos = DateTime.MinValue;
    /// <summary>
    /// Purchased balance below this opens the purchase dialog; a test balance at or above it alone
    /// marks the account as test-only.
    /// </summary>
    private const long CreditosMinimos = 20000;

    public MenuShellPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The scratch overlay depends on the page size, so it is rebuilt on every resize.
        SizeChanged += (_, _) => RebuildScratch();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Each timer is stopped and nulled so a later Loaded creates fresh ones through the Start
        // methods instead of stacking handlers.
        try
        {
            _aiBrainMotion?.Stop();
            if (_updateTimer is not null) { _updateTimer.Stop(); _updateTimer = null; }
            if (_licenseTimer is not null) { _licenseTimer.Stop(); _licenseTimer = null; }
            if (_creditosTimer is not null) { _creditosTimer.Stop(); _creditosTimer = null; }
            if (_consumoTimer is not null) { _consumoTimer.Stop(); _consumoTimer = null; }
            _consumoFechar?.Stop();
        }
        catch
        {
            // best-effort
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            LogoImage.Source = BrandAssets.CreateLogoImage();
            // Falls back to a fixed label when there is no signed-in email, so the footer is never
            // blank and the initial on the next line always has a character to take.
            var footer = AuthSession.IsAuthenticated && !string.IsNullOrWhiteSpace(AuthSession.Email)
                ? AuthSession.Email
                : "preview local";
            UserFooter.Text = footer;
            UserInitial.Text = char.ToUpperInvariant(footer.Trim()[0]).ToString();
            if (PlanFooter is not null)
            {
                // Plan label order: display name, then plan id, then a generic word.
                PlanFooter.Text = !string.IsNullOrWhiteSpace(AuthSession.PlanDisplayName)
                    ? AuthSession.PlanDisplayName!
                    : (!string.IsNullOrWhiteSpace(AuthSession.PlanId) ? AuthSession.PlanId! : "Plano");
            }

            // History is disabled here, and NavigateTo also clears both stacks, so the frame holds
            // only the current page.
            ContentFrame.IsNavigationStackEnabled = false;
            ContentFrame.CacheSize = 6;
            RebuildScratch();
            ScrollChrome.Hide(NavRailScroll);
            SyncNavToolTips();

            // One-shot timer: it stops itself on the first tick, enabling the hand cursor 1.5 s
            // after load.
            var handDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            handDelay.Tick += (_, _) =>
            {
                handDelay.Stop();
                try
                {
                    HandCursorFactory.Allow();
                }
                catch
                {
                    // best-effort
                }
            };
            handDelay.Start();

            StartUpdateWatch();
            StartLicenseHeartbeat();
            StartCreditosWatch();
            StartConsumoWatch();
            // If the frame already holds a page, as when the shell is loaded again, only the
            // highlight is restored; otherwise the dashboard opens.
            if (ContentFrame.Content is null)
                NavigateTo("dashboard");
            else
                HighlightNav();
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    private void StartLicenseHeartbeat()
    {
        // Runs the license check immediately (fire-and-forget) and then every 5 minutes. Tick
        // exceptions are swallowed so the timer keeps firing.
        _licenseTimer?.Stop();
        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _licenseTimer.Tick += async (_, _) =>
        {
            try { await EnforceLicenseAsync(); }
            catch { }
        };
        _licenseTimer.Start();
        _ = EnforceLicenseAsync();
    }

    private void StartCreditosWatch()
    {
        _creditosTimer?.Stop();
        _creditosTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _creditosTimer.Tick += async (_, _) =>
        {
            try { await VerificarCreditosAsync(); }
            catch { }
        };
        _creditosTimer.Start();
        // The first credits check runs 2 s after load through a self-stopping timer; after that it
        // runs every minute.
        var primeira = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        primeira.Tick += async (_, _) => { primeira.Stop(); try { await VerificarCreditosAsync(); } catch { } };
        primeira.Start();
    }

    /// <summary>
    /// Id of the last remote command carried out, so a command returned by consecutive polls runs
    /// only once. It starts at 0, so a command with id 0 is never run.
    /// </summary>
    private long _ultimoPedidoCelular;

    private async Task<string> CumprirPedidoCelularAsync(bool ligar)
    {
        // The loaded AI page, opened and awaited for up to 5 s as the local commands do; if it never
        // loads, a failure message is returned instead of throwing.
        var ia = await ComandosIa.TelaIaAsync(this);
        return ia is null ? "O app não conseguiu abrir a tela da IA." : await ia.PedidoCelularAsync(ligar);
    }

    private async System.Threading.Tasks.Task VerificarCreditosAsync()
    {
        // Skipped entirely without a session. Every later step depends on a successful account
        // fetch (conta.Ok).
        if (!AuthSession.IsAuthenticated) return;
        var conta = await ContaServidor.GetContaAsync();
        if (conta.Ok) MostrarSaldo(conta.Saldo, conta.SaldoTeste, null);
        // Errors from the remote cleanup are ignored so they cannot stop the command handling
        // below.
        if (conta.Ok) { try { LimpezaRemota.Aplicar(conta.LimparAte); } catch { } }
        if (conta.Ok && conta.Comando is { } pedido && pedido.Id != _ultimoPedidoCelular)
        {
            // The id is recorded before the command runs, so a command that throws or fails to
            // acknowledge is not repeated on the next poll.
            _ultimoPedidoCelular = pedido.Id;
            string res;
            // Only the action "ligar" maps to true; any other action is passed as false. An
            // exception becomes an error text, so the server still gets a reply.
            try { res = await CumprirPedidoCelularAsync(pedido.Acao == "ligar"); }
            catch (Exception ex) { res = "Erro no app: " + ex.Message; }
            try { await ContaServidor.ComandoOkAsync(pedido.Id, res); } catch { }
        }
        // From here on the code only handles the low-balance case: a failed fetch or a purchased
        // balance of at least 20000 ends the check.
        if (!conta.Ok || conta.Saldo >= CreditosMinimos) return;
        if (DateTime.UtcNow - _ultimoAvisoCreditos < TimeSpan.FromMinutes(20)) return;
        bool soTeste = conta.SaldoTeste >= CreditosMinimos;
        // When test credits alone reach the threshold, the dialog appears once per page instance.
        if (soTeste && _avisoTesteMostrado) return;
        // Example: balance 0 gives the welcome title; balance 5000 gives the out-of-credits title.
        // Both need a balance below 20000 to get here.
        var titulo = conta.Saldo <= 0 ? "Bem-vindo à EvteTo" : "Seus créditos acabaram";
        var msg = (soTeste
            ? "Sua conta está pronta e você ganhou " + Curto(conta.SaldoTeste) + " créditos de teste para usar a IA na conta DEMO. " +
              "Para operar na conta REAL, escolha um pacote de créditos. "
            : (conta.Saldo <= 0 ? "Sua conta está pronta. " : "") +
              (conta.TesteUsadoPc && conta.Saldo <= 0
                  ? "Este computador já usou os créditos de teste grátis em outra conta EvteTo, por isso esta conta não ganhou teste. "
                  : "") +
              "Para a IA EvteTo analisar e operar, escolha um pacote de créditos. ") +
            "O pagamento abre no Stripe e o saldo entra aqui assim que for confirmado.";
        // The cooldown and the shown flag are set only when the dialog returns true; otherwise it
        // can reappear on the next one-minute tick.
        if (await CompraCreditosDialog.MostrarAsync(XamlRoot, titulo, msg))
        {
            _avisoTesteMostrado = true;
            _ultimoAvisoCreditos = DateTime.UtcNow;
        }
    }

    // --- Aviso de consumo de créditos (vem do core: consumo_ia.json) --------------------

    private DispatcherTimer? _consumoTimer;
    /// <summary>
    /// Closes the consumption InfoBar 9 s after the latest notice.
    /// </summary>
    private DispatcherTimer? _consumoFechar;
    /// <summary>
    /// Timestamp (seconds) of the last consumption file processed; 0 means nothing has been read
    /// yet.
    /// </summary>
    private double _ultimoConsumoTs = 0;
    /// <summary>
    /// Set after any accepted purchase dialog; it suppresses later test-only notices.
    /// </summary>
    private bool _avisoTesteMostrado = false;

    private void StartConsumoWatch()
    {
        _consumoTimer?.Stop();
        // Polls the consumption file every 10 s. The immediate read below only syncs, so a stale
        // file does not pop a notice on startup.
        _consumoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _consumoTimer.Tick += (_, _) => LerConsumo(avisar: true);
        _consumoTimer.Start();
        // Primeira leitura sem avisar: só sincroniza o saldo atual
        LerConsumo(avisar: false);
    }

    private long _tokensHoje = 0;
    /// <summary>
    /// Null arguments to MostrarSaldo leave these values as they were.
    /// </summary>
    private long? _saldoTeste = null;

    private void MostrarSaldo(long? saldo, long? saldoTeste, long? tokensHoje)
    {
        // The session balance is updated whenever a value is given, even if the footer control is
        // absent.
        if (saldo.HasValue)
        {
            var novo = saldo.Value;
            AuthSession.AtualizarSaldo(novo);
        }
        if (saldoTeste.HasValue) _saldoTeste = saldoTeste;
        if (tokensHoje.HasValue) _tokensHoje = tokensHoje.Value;
        // The footer is redrawn only when a purchased balance is given; a call with only a test
        // balance or token count just stores those for the next redraw.
        if (CreditosFooter is null || saldo is null) return;
        var texto = "Saldo " + Curto(saldo.Value);
        var dica = "Créditos comprados: " + Curto(saldo.Value) + " (conta REAL e DEMO)";
        // Test credits appear only when positive. Example: balance 1,500,000 and test 20,000 give
        // "Saldo 1,5 mi · teste 20 mil".
        if (_saldoTeste is > 0)
        {
            texto += " · teste " + Curto(_saldoTeste.Value);
            dica += "\nCréditos de teste: " + Curto(_saldoTeste.Value) + " (só na conta DEMO)";
        }
        if (_tokensHoje > 0) dica += "\nHoje a IA usou " + Curto(_tokensHoje) + " tokens";
        CreditosFooter.Text = texto;
        CreditosFooter.Visibility = Visibility.Visible;
        ToolTipService.SetToolTip(CreditosFooter, dica);
    }

    private static string Curto(long n)
    {
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        // Short pt-BR form: 1,500,000 gives "1,5 mi", 2,000,000 gives "2 mi", 12,345 gives "12
        // mil" (thousands are rounded to whole numbers), and 999 stays "999". From 999,500 on the
        // thousands would round to "1.000 mil", so that reads "1,0 mi".
        if (Math.Abs(n) >= 999500)
        {
            double m = n / 1000000.0;
            // Exact millions use no decimal (2,000,000 gives "2 mi"); others keep one decimal
            // place.
            return m.ToString(n % 1000000 == 0 ? "N0" : "N1", pt) + " mi";
        }
        if (Math.Abs(n) >= 1000)
        {
            double m = n / 1000.0;
            return m.ToString("N0", pt) + " mil";
        }
        // Below 1000 no suffix is added, and the value prints as is.
        return n.ToString("N0", pt);
    }

    private void LerConsumo(bool avisar)
    {
        try
        {
            // The file lives under the repository root that PythonProcessBridge locates. A missing
            // file ends the read silently.
            var repoRoot = PythonProcessBridge.FindRepoRoot();
            var path = Path.Combine(repoRoot, "evteto_pro", "data", "maestro_vivo", "consumo_ia.json");
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // A missing or non-numeric "ts" reads as 0. Since 0 is never greater than the stored
            // timestamp, such a file is ignored.
            double ts = root.TryGetProperty("ts", out var tsEl) && tsEl.TryGetDouble(out var t) ? t : 0;
            // Each file version is processed once; a rewrite counts only if its timestamp grows.
            if (ts <= _ultimoConsumoTs) return;
            bool primeira = (_ultimoConsumoTs == 0);
            // The timestamp is stored before the remaining parsing, so a failure further down is
            // not retried for the same file version.
            _ultimoConsumoTs = ts;
            long? saldo = root.TryGetProperty("saldo", out var sEl) && sEl.TryGetInt64(out var s) ? s : null;
            long? saldoTeste = root.TryGetProperty("saldo_teste", out var stEl) && stEl.TryGetInt64(out var st) ? st : null;
            var hoje = root.TryGetProperty("hoje", out var hEl) ? hEl : default;
            var ultimo = root.TryGetProperty("ultimo", out var uEl) ? uEl : default;
            // The daily block counts only when its "data" equals today's local date in yyyy-MM-dd
            // form.
            bool ehHoje = hoje.ValueKind == JsonValueKind.Object &&
                          hoje.TryGetProperty("data", out var dEl) &&
                          dEl.GetString() == DateTime.Now.ToString("yyyy-MM-dd");
            // When the daily block is from another day, 0 is passed and today's token count in the
            // tooltip is cleared.
            MostrarSaldo(saldo, saldoTeste, ehHoje ? LerLong(hoje,"tokens") : 0);
            bool ehTeste = ultimo.ValueKind == JsonValueKind.Object &&
                           ultimo.TryGetProperty("teste", out var testeEl) &&
                           testeEl.ValueKind == JsonValueKind.True;
            // "ts" is in seconds and is converted to milliseconds. Example: a ts stamped three
            // minutes ago counts as stale and shows no notice.
            bool stale = DateTimeOffset.FromUnixTimeMilliseconds((long)(ts * 1000)) < DateTimeOffset.Now.AddMinutes(-2);
            // So mostra aviso se for leitura recente (<2min) e nao a primeira.
            if (!avisar || primeira || stale || ConsumoInfoBar is null) return;
            var linhas = new List<string>();
            linhas.Add("Esta entrada: " + Numero(LerLong(ultimo,"creditos")) + " créditos" + (ehTeste ? " de teste" : ""));
            if (ehHoje) linhas.Add("Hoje: " + Numero(LerLong(hoje,"analises")) + " entradas · " + Numero(LerLong(hoje,"creditos")) + " créditos");
            var partes = new List<string>();
            if (saldo is long cs) partes.Add(Numero(cs) + " créditos comprados");
            if (saldoTeste is > 0) partes.Add(Numero(saldoTeste.Value) + " de teste (só DEMO)");
            if (partes.Count > 0) linhas.Add("Saldo: " + string.Join(" · ", partes));
            ConsumoInfoBar.Title = "Créditos usados";
            ConsumoInfoBar.Message = string.Join("\n", linhas);
            ConsumoInfoBar.IsOpen = true;
            // A new notice replaces the pending close timer, so the bar stays open 9 s from the
            // latest notice.
            _consumoFechar?.Stop();
            _consumoFechar = new DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
            _consumoFechar.Tick += (_, _) => { _consumoFechar?.Stop(); ConsumoInfoBar.IsOpen = false; };
            _consumoFechar.Start();
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    /// <summary>
    /// Returns 0 for a missing key, a non-integer value or a non-object element, including the
    /// default element used when the block was absent.
    /// </summary>
    internal static long LerLong(System.Text.Json.JsonElement e, string k) =>
        e.ValueKind == System.Text.Json.JsonValueKind.Object &&
        e.TryGetProperty(k, out var v) && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// Full number with pt-BR grouping, for example 12345 gives "12.345".
    /// </summary>
    private static string Numero(long v) =>
        v.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));

    private async Task EnforceLicenseAsync()
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the navigation below
        // requires.
        var result = await LicenseGuard.CheckAsync().ConfigureAwait(true);
        if (!result.Blocked) return;
        // Sign-out errors are swallowed so the move to the login page still happens.
        try { AuthSession.SignOut(); SessaoLogin.Apagar(); }
        catch (Exception) { }
        // Prefers the root window's navigation; the page's own Frame is used only when there is no
        // root window.
        var root = App.RootWindow;
        if (root is not null)
            root.NavigateTo(typeof(LoginPage));
        else
            Frame?.Navigate(typeof(LoginPage));
    }

    private void StartUpdateWatch()
    {
        _updateTimer?.Stop();
        // Checks for updates immediately and every 5 minutes; each run is fire-and-forget.
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _updateTimer.Tick += (_, _) => _ = CheckShellUpdateAsync();
        _updateTimer.Start();
        _ = CheckShellUpdateAsync();
    }

    private static bool RoboLigado()
    {
        // Any exception counts as the motor running, so an automatic update is never started when
        // the motor state is unknown.
        try { var b = new PythonProcessBridge(); return b.IsMotorRunning || b.IsOrphanLiveMotorAlive(); }
        catch { return true; }
    }

    private async Task CheckShellUpdateAsync()
    {
        try
        {
            // With ConfigureAwait(false) the code after this await may run off the UI thread, so
            // all UI and state changes are queued through DispatcherQueue.
            var info = await _updates.CheckAsync().ConfigureAwait(false);
            var dq = DispatcherQueue;
            dq.TryEnqueue(() =>
            {
                try
                {
                    _updateUrl = info.DownloadUrl;
                    _updateVersion = info.LatestVersion;
                    if (info.Available && ShellUpdateButton is not null)
                    {
                        ShellUpdateButton.Visibility = Visibility.Visible;
                        if (_updating) return;
                        // When an update exists and the motor is off, it is applied at once unless
                        // this version already failed automatically. Otherwise it is prefetched,
                        // or the label invites an install if the prefetch already finished.
                        if (!RoboLigado() && _versaoAutoFalhou != info.LatestVersion)
                        {
                            ShellUpdate_Click(ShellUpdateButton, new RoutedEventArgs());
                        }
                        else if (ShellUpdateLabel is not null)
                        {
                            if (_baixada == info.LatestVersion)
                                ShellUpdateLabel.Text = $"v{info.LatestVersion} baixada · clique para instalar";
                            else
                                _ = BaixarAntesAsync(info.DownloadUrl, info.LatestVersion);
                        }
                    }
                    else if (ShellUpdateButton is not null)
                    {
                        ShellUpdateButton.Visibility = Visibility.Collapsed;
                    }
                }
                catch
                {
                    // best-effort
                }
            });
        }
        catch
        {
            // A failed check hides the update button instead of showing an error.
            var dq = DispatcherQueue;
            dq.TryEnqueue(() =>
            {
                if (ShellUpdateButton is not null)
                    ShellUpdateButton.Visibility = Visibility.Collapsed;
            });
        }
    }

    private async Task BaixarAntesAsync(string url, string versao)
    {
        // Rejects a second concurrent prefetch and blank inputs.
        if (_baixando || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(versao)) return;
        _baixando = true;
        try
        {
            if (ShellUpdateLabel is not null) ShellUpdateLabel.Text = "Baixando v" + versao + "…";
            // The download runs off the UI thread; ConfigureAwait(true) brings the label update
            // back to it.
            await Task.Run(() => AppSelfUpdater.PrefetchAsync(url, versao)).ConfigureAwait(true);
            _baixada = versao;
            if (ShellUpdateLabel is not null && !_updating)
                ShellUpdateLabel.Text = $"v{versao} baixada · clique para instalar";
        }
        catch (Exception)
        {
            // On failure _baixada stays unset, so the next periodic check retries the prefetch
            // while the label still offers an install.
            if (ShellUpdateLabel is not null && !_updating)
                ShellUpdateLabel.Text = $"v{versao} pronta · clique para instalar";
        }
        finally
        {
            _baixando = false;
        }
    }

    /// <summary>
    /// Called both by the button and directly by CheckShellUpdateAsync for automatic applies, so it
    /// checks _updating itself.
    /// </summary>
    private async void ShellUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        var url = _updateUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            if (ShellUpdateLabel is not null) ShellUpdateLabel.Text = "Sem link de update";
            return;
        }

        _updating = true;
        try
        {
            if (ShellUpdateButton is not null) ShellUpdateButton.IsEnabled = false;
            // Progress<T> created on the UI thread posts each report back to it, so the label can
            // be set directly.
            var progress = new Progress<AppSelfUpdater.Progress>(p =>
            {
                try
                {
                    if (ShellUpdateLabel is not null)
                        ShellUpdateLabel.Text = p.Detail;
                }
                catch { /* ignore */ }
            });
            await AppSelfUpdater.ApplyAsync(url, _updateVersion, progress).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // On failure the state is reset for another try, and the version is recorded so the
            // periodic check won't apply it automatically again.
            _updating = false;
            _versaoAutoFalhou = _updateVersion;
            if (ShellUpdateButton is not null) ShellUpdateButton.IsEnabled = true;
            if (ShellUpdateLabel is not null) ShellUpdateLabel.Text = "Falha no update — tente de novo";
        }
    }

    private void Shell_SizeChanged(object sender, SizeChangedEventArgs e) => RebuildScratch();

    private void RebuildScratch()
    {
        try
        {
            // Lays the overlay out for the page's current size; errors are ignored so a bad size
            // cannot break the shell.
            ScratchGrid.Rebuild(GridOverlay, ActualWidth, ActualHeight, 56, 18);
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    private void StartAiBrainMotion()
    {
        try
        {
            // The previous storyboard is stopped before being replaced, so repeated calls don't
            // stack animations.
            _aiBrainMotion?.Stop();
            _aiBrainMotion = new Storyboard();

            // Full turn every 2.8 s. Below, the opacity pulses 0.45 to 1.0 over 650 ms each way, a
            // 1.3 s cycle.
            var spin = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromMilliseconds(2800),
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTarget(spin, AiBrainRotate);
            Storyboard.SetTargetProperty(spin, "Angle");
            _aiBrainMotion.Children.Add(spin);

            var glow = new DoubleAnimation
            {
                From = 0.45,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(650),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            Storyboard.SetTarget(glow, AiBrainCore);
            Storyboard.SetTargetProperty(glow, "Opacity");
            _aiBrainMotion.Children.Add(glow);

            _aiBrainMotion.Begin();
        }
        catch (Exception)
        {
            // best-effort — menu continua usável sem brain animation
        }
    }

    private void NavDashboard_Click(object sender, RoutedEventArgs e) => NavigateTo("dashboard");
    private void NavAi_Click(object sender, RoutedEventArgs e) => NavigateTo("ia");
    private void NavChat_Click(object sender, RoutedEventArgs e) => NavigateTo("chat");
    private void NavAgentes_Click(object sender, RoutedEventArgs e) => NavigateTo("agentes");
    private void Nav2B_Click(object sender, RoutedEventArgs e) => NavigateTo("2b");
    private void NavConfig_Click(object sender, RoutedEventArgs e) => NavigateTo("config");

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        _collapsed = !_collapsed;
        // Rail width is 72 px collapsed and 200 px expanded. Labels are hidden and content
        // centered to fit the narrow width.
        SidebarColumn.Width = new GridLength(_collapsed ? 72 : 200);
        UserTextPanel.Visibility = _collapsed ? Visibility.Collapsed : Visibility.Visible;
        if (CollapseArrow is not null)
            CollapseArrow.Text = _collapsed ? "»" : "«";
        ToolTipService.SetToolTip(CollapseButton, _collapsed ? "Expandir menu" : "Recolher menu");
        SetLabelVisibility(LabelDashboard, !_collapsed);
        SetLabelVisibility(LabelAi, !_collapsed);
        SetLabelVisibility(LabelChat, !_collapsed);
        SetLabelVisibility(LabelAgentes, !_collapsed);
        SetLabelVisibility(Label2B, !_collapsed);
        SetLabelVisibility(LabelConfig, !_collapsed);
        SetLabelVisibility(LabelSair, !_collapsed);
        if (ShellUpdateLabel is not null)
            ShellUpdateLabel.Visibility = _collapsed ? Visibility.Collapsed : Visibility.Visible;
        if (ShellUpdateButton is not null)
            ShellUpdateButton.HorizontalContentAlignment = _collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        var align = _collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        NavDashboardButton.HorizontalContentAlignment = align;
        NavAiButton.HorizontalContentAlignment = align;
        NavChatButton.HorizontalContentAlignment = align;
        NavAgentesButton.HorizontalContentAlignment = align;
        Nav2BButton.HorizontalContentAlignment = align;
        NavConfigButton.HorizontalContentAlignment = align;
        NavSairButton.HorizontalContentAlignment = align;
        // Tooltips and highlight are refreshed because both depend on the collapsed state.
        SyncNavToolTips();
        HighlightNav();
    }

    private void SyncNavToolTips()
    {
        SetNavTip(NavDashboardButton, "Dashboard");
        SetNavTip(NavAiButton, "IA");
        SetNavTip(NavChatButton, "Chat");
        SetNavTip(NavAgentesButton, "Escritório");
        SetNavTip(Nav2BButton, "EvteTo Pro");
        SetNavTip(NavConfigButton, "Configurações");
        SetNavTip(NavSairButton, "Sair");
    }

    private void SetNavTip(Button btn, string label)
    {
        // Tooltips appear only when collapsed, when the text labels are hidden.
        if (_collapsed)
            ToolTipService.SetToolTip(btn, label);
        else
            ToolTipService.SetToolTip(btn, null);
    }

    private static void SetLabelVisibility(TextBlock label, bool visible) => label.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Public entry point; it takes the same section keys as the rail buttons.
    /// </summary>
    public void OpenSection(string key) => NavigateTo(key);

    private static void BootLog(string msg)
    {
        try
        {
            var d = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvteTo");
            Directory.CreateDirectory(d);
            // Appends one line per call with an ISO 8601 local timestamp ("o" format); file errors
            // are ignored.
            File.AppendAllText(Path.Combine(d, "desktop_shell_boot.log"), $"[{DateTime.Now:o}] {msg}{Environment.NewLine}");
        }
        catch
        {
            // best-effort
        }
    }

    private void NavigateTo(string key)
    {
        if (_navigating) return;
        try
        {
            _navigating = true;
            _active = key;
            // Highlight and _active change before the key is validated; an unknown key then
            // returns, and the finally block clears the guard.
            HighlightNav();
            var current = ContentFrame.Content?.GetType();
            var page = key switch
            {
                "dashboard" => typeof(DashboardPage),
                "ia" => typeof(AiCockpitPage),
                "chat" => typeof(ChatPage),
                "agentes" => typeof(AgentesPage),
                "2b" => typeof(Live2BPage),
                "config" => typeof(SettingsPage),
                _ => null,
            };
            if (page is null) return;
            // Reselecting the section already shown does nothing, so the page is not rebuilt.
            if (current == page) return;
            try
            {
                // Both stacks are emptied from the end, which keeps the frame to a single page.
                while (ContentFrame.CanGoBack)
                    ContentFrame.BackStack.RemoveAt(ContentFrame.BackStack.Count - 1);
                while (ContentFrame.CanGoForward)
                    ContentFrame.ForwardStack.RemoveAt(ContentFrame.ForwardStack.Count - 1);
            }
            catch { }
            if (key == "config") BootLog("NavigateTo " + key + " BEFORE Frame.Navigate");
            var ok = ContentFrame.Navigate(page, null, new SuppressNavigationTransitionInfo());
            if (key == "config") BootLog("NavigateTo " + key + " AFTER Frame.Navigate ok=" + ok);
            if (!ok)
                BootLog("Navigate rejected: " + key);
        }
        catch (Exception ex)
        {
            BootLog("MenuShell NavigateTo(" + key + ") FATAL: " + ex);
            try
            {
                // The content is cleared before the error stub is shown. A failure there is only
                // logged.
                ContentFrame.Content = null;
                ContentFrame.Navigate(
                    typeof(SectionStubPage),
                    new SectionStubArgs("Erro", "Falha ao abrir a tela. Tente novamente."),
                    new SuppressNavigationTransitionInfo());
            }
            catch (Exception ex2)
            {
                BootLog("NavigateTo fallback FATAL: " + ex2);
            }
        }
        finally
        {
            _navigating = false;
        }
    }

    private void HighlightNav()
    {
        ApplyRail(NavDashboardButton, IconDashboard, _active == "dashboard");
        // The AI button is styled apart from the others because its icon is a set of shapes rather
        // than a FontIcon.
        ApplyRailButton(NavAiButton, _active == "ia");
        ApplyAiBrain(_active == "ia");
        ApplyRail(NavChatButton, IconChat, _active == "chat");
        ApplyRail(NavAgentesButton, IconAgentes, _active == "agentes");
        ApplyRail(Nav2BButton, Icon2B, _active == "2b");
        ApplyRail(NavConfigButton, IconConfig, _active == "config");
    }

    private void ApplyAiBrain(bool active)
    {
        var ring = new SolidColorBrush(active
            ? Color.FromArgb(255, 232, 236, 244)
            : Color.FromArgb(255, 154, 163, 178));
        AiBrainRing.Stroke = ring;
        AiBrainCore.Fill = ring;
        // Only children from index 2 on that are Ellipses get the brush; the first two children
        // keep theirs.
        if (IconAiHost.Children.Count > 2)
        {
            for (int i = 2; i < IconAiHost.Children.Count; i++)
            {
                if (IconAiHost.Children[i] is Ellipse dot)
                    dot.Fill = ring;
            }
        }
        if (LabelAi is not null)
        {
            LabelAi.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            LabelAi.Foreground = ring;
        }
    }

    private static void ApplyRailButton(Button button, bool active)
    {
        // Active buttons get a background with a small non-zero alpha; inactive ones are fully
        // transparent. Padding, height, border and corners are reset on every call.
        button.Background = new SolidColorBrush(active
            ? Color.FromArgb(0x06, 0xFF, 0xFF, 0xFF)
            : Color.FromArgb(0x00, 0x00, 0x00, 0x00));
        button.Padding = new Thickness(12, 0, 12, 0);
        button.MinHeight = 44;
        button.BorderThickness = new Thickness(0);
        button.BorderBrush = new SolidColorBrush(Color.FromArgb(0x00, 0x00, 0x00, 0x00));
        button.CornerRadius = new CornerRadius(12);
    }

    private static void ApplyRail(Button button, FontIcon icon, bool active)
    {
        ApplyRailButton(button, active);
        icon.Foreground = new SolidColorBrush(active
            ? Color.FromArgb(255, 232, 236, 244)
            : Color.FromArgb(255, 154, 163, 178));
        // Each TextBlock directly inside the button's panel is restyled with the same
        // active/inactive weight and color as the icon.
        if (button.Content is Panel panel)
        {
            foreach (var el in panel.Children)
            {
                if (el is TextBlock label)
                {
                    label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
                    label.Foreground = new SolidColorBrush(active
                        ? Color.FromArgb(255, 232, 236, 244)
                        : Color.FromArgb(255, 154, 163, 178));
                }
            }
        }
    }

    private void Sair_Click(object sender, RoutedEventArgs e)
    {
        // Não deixa o robô rodando invisível em background.
        try
        {
            // Errors from stopping the motor are ignored, so sign-out and navigation still run.
            if (MotorSession.UserArmed || PythonProcessBridge.Live.IsMotorRunning)
            {
                try { PythonProcessBridge.Live.StopMotor(); } catch { }
                MotorSession.UserArmed = false;
            }
        }
        catch { }
        // Sign-out runs outside the try block, after the motor has been stopped or the attempt
        // failed.
        AuthSession.SignOut();
        // Volta pra tela de login reutilizando a janela (sem abrir outra instância).
        var root = App.RootWindow;
        if (root is not null)
            root.NavigateTo(typeof(HomePage));
        else
            Frame?.Navigate(typeof(HomePage));
    }
}
