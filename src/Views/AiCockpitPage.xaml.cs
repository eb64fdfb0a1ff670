/*
 * Holds the AI cockpit's state: whether the AI is on, the chosen broker and account mode, the
 * timers, the visuals of the brain drawing and the operations list. On load, the page restores the
 * broker and account choice. It then either resumes a live session or stops a leftover motor, and
 * starts a 1-second countdown timer and a 15-second result-recovery timer. Broker or account
 * changes from the menu or from outside commands all go through BrokerFlyout_Click, which saves
 * them, refreshes the labels and stops the motor if the selection really changed. The static Atual
 * gives outside code access to the internal members of the most recently constructed page.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace EvteTo.Desktop.Views
{
    public sealed partial class AiCockpitPage : Page
    {
        /// <summary>
        /// The only flag the page treats as "AI on"; PedidoCelularAsync confirms a request by
        /// polling it, not by assuming the click worked.
        /// </summary>
        private bool _aiOn;
        private SolidColorBrush _brushOrange;
        private SolidColorBrush _brushSoft;
        private SolidColorBrush _brushLine;
        private SolidColorBrush _brushAccent;

        private DispatcherTimer _liveTimer;
        private DispatcherTimer _brainTimer;
        private Services.IDotVisual _dotBrain;
        private static bool _vozTesteFeito;

        /// <summary>
        /// Assigned in the constructor, so it points at the last page instance created.
        /// </summary>
        internal static AiCockpitPage Atual { get; private set; }

        // Expõe o estado do cockpit e os mesmos handlers que os botões da tela
        // usam.
        internal bool IaLigada => _aiOn;
        /// <summary>
        /// Normally "demo" or "real" as set on load, but after a menu click it is whatever text
        /// followed "mode:" in the item's tag.
        /// </summary>
        internal string ContaAtual => _accountMode;

        // Troca de corretora/conta por comando: reaproveita o handler do menu do
        // topo (`BrokerFlyout_Click`), que decide sozinho se precisa desligar a IA.
        internal void TrocarPeloComando(string tag) => BrokerFlyout_Click(
            new MenuFlyoutItem { Tag = tag }, new RoutedEventArgs());

        // Pedido vindo do celular: reaproveita o MESMO toque do botão de força e
        // confirma olhando o estado, nunca por estimativa.
        internal async Task<string> PedidoCelularAsync(bool ligar)
        {
            // The power handler is only invoked when the state differs, so a repeated request just
            // reports the current state.
            if (ligar == _aiOn)
                return ligar ? "A IA já estava ligada." : "A IA já estava desligada.";
            PowerButton_Click(this, new RoutedEventArgs());
            // Polls up to 60 times at 250 ms, about 15 seconds, and exits early once _aiOn matches
            // the request.
            for (var i = 0; i < 60 && _aiOn != ligar; i++)
                await Task.Delay(250);
            if (_aiOn == ligar)
                return ligar ? "IA ligada pelo celular." : "IA desligada pelo celular.";
            // When the state never matched, the open GateBar's title and message are used as the
            // reason, since the power handler reports refusals there.
            var recusa = GateBar.IsOpen ? GateBar.Title + ": " + GateBar.Message : "o app não confirmou";
            return (ligar ? "Não ligou - " : "Não desligou - ") + recusa;
        }
        /// <summary>
        /// The shared live bridge instance; motor start, stop and liveness checks all go through
        /// it.
        /// </summary>
        private readonly Services.PythonProcessBridge _bridge = Services.PythonProcessBridge.Live;
        private string _opsFilter = string.Empty;
        private readonly List<Ellipse> _nodes = new();
        private readonly List<TranslateTransform> _nodeTransforms = new();
        private readonly List<byte> _nodeAlphas = new();
        private readonly List<SolidColorBrush> _nodeBrushes = new();
        private readonly List<Ellipse> _nodeHalos = new();
        private readonly List<SolidColorBrush> _haloBrushes = new();
        private readonly List<Ellipse> _nodeSpecs = new();
        private readonly List<SolidColorBrush> _specBrushes = new();
        private readonly List<(double phase, double amp, double speed)> _nodeMotion = new();
        private readonly List<(double X, double Y)> _brainBase = new();
        private readonly List<(int from, int to, Line Line, double fase, double vel)> _brainEdges = new();
        private readonly List<(int edgeIndex, Ellipse core, Ellipse glow, TranslateTransform transform, bool orange)> _packets = new();
        private readonly List<OpRow> _ops = new();
        private string _lastOpsSig = "";
        private string _lastOpsChartSig = "";
        private readonly Dictionary<string, TextBlock> _countdownLabels = new();
        private readonly List<Action> _priceTraceRefreshers = new();
        private readonly Random _rng = new();
        private double _decisionPulseT = -1;
        /// <summary>
        /// Ordinal comparison, so keys that differ only in case count as different trades.
        /// </summary>
        private readonly HashSet<string> _knownOpenKeys = new(StringComparer.Ordinal);
        private Services.DesktopPrefs _prefs = new();
        private string _accountMode = "demo";
        private string _brokerFilter = "iq";
        private string _loginHelpBroker = "bullex";
        private WriteableBitmap _dotBitmap;
        private DispatcherTimer _recoveryTimer;
        private DispatcherTimer _countdownTimer;
        private bool _recoveringResults;
        private double _animT;
        private bool _openKeysSeeded;
        private string _openDetailsKey;
        private string _openDetailsRenderSig;
        private ScrollViewer _openDetailsScroll;

        private string _openDetailsAsset;
        private string _openDetailsTime;
        private string _openDetailsSide;
        private long? _openDetailsOrderId;
        private DateTime _displayOpsDay = DateTime.Today;
        /// <summary>
        /// Returns null for a null trade; otherwise it reads the clock skew for the current broker
        /// on every call and passes it to CountdownSeconds.
        /// </summary>
        private int? OpenCountdown(Services.LiveTradeRow trade)
        {
            if (trade == null)
                return null;
            var skew = Services.LiveTradesReader.TryReadClockSkew(_brokerFilter);
            return Services.LiveTradesReader.CountdownSeconds(trade, null, skew);
        }
        private double _sessionStartTs;
        private bool _liveSession;
        private Path _brainFill;
        private Path _brainRim;
        private SolidColorBrush _brushSoftGlow;

        private bool _signalLightHold;
        private bool _codigoAberto;

        private bool _showingReconnect;

        /// <summary>
        /// The constructor resumes a saved voice conversation that is not already running,
        /// attaching ContextoConversa before Ligar so the context is in place when it starts.
        /// </summary>
        public AiCockpitPage()
        {
            InitializeComponent();
            Atual = this;
            if (Services.ConversaVoz.Salva && !Services.ConversaVoz.Ativa)
            {
                Services.ConversaVoz.Contexto = ContextoConversa;
                Services.ConversaVoz.Ligar();
            }
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // CodigoPedido is a static event, so it is attached on Loaded and detached on
            // Unloaded; each display of the page then holds exactly one handler.
            Loaded += (_, _) => Services.PythonProcessBridge.CodigoPedido += OnCodigoPedido;
            Unloaded += (_, _) => Services.PythonProcessBridge.CodigoPedido -= OnCodigoPedido;
        }

        /// <summary>
        /// When the user has armed the motor, the live and recovery timers are left running so
        /// results keep arriving while the page is hidden; the countdown timer is always stopped
        /// because it only updates this page's labels.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                StopBrainTimer(true);
                if (!Services.MotorSession.UserArmed)
                {
                    _liveTimer?.Stop();
                    _liveTimer = null;
                    _recoveryTimer?.Stop();
                    _recoveryTimer = null;
                }
                _countdownTimer?.Stop();
                _countdownTimer = null;
            }
            catch
            {
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    // A failure building the brain drawing is ignored so that broker selection,
                    // timers and the table still load.
                    BuildNeuralBrain();
                }
                catch (Exception)
                {
                }
                // The broker and account must be loaded before the sync, labels and icon below,
                // because they all read _brokerFilter and _accountMode.
                LoadBrokerSelection();
                SyncActiveSequenceBroker();
                ApplyBrokerUi();
                LoadBrokerMenuIcon();
                // An orphan motor left alive by an earlier run also counts as running.
                var motorVivo = _bridge.IsMotorRunning || _bridge.IsOrphanLiveMotorAlive();
                // A live session resumes only when the user armed it and there is evidence of
                // activity: a running motor, an active auto sequence, a motor limit, or a
                // daily-limit record for the current broker and account.
                if (Services.MotorSession.UserArmed
                    && (motorVivo
                        || _bridge.IsAutoSequenceActive
                        || _bridge.MotorLimit != null
                        || Services.DailyTradingLimit.Read(_brokerFilter, null, _accountMode) != null))
                {
                    _aiOn = true;
                    _liveSession = true;
                    // The session start is only set once, backdated 2 seconds; for example, a load
                    // at 1000 seconds gives 998.
                    if (_sessionStartTs <= 0)
                        _sessionStartTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 2;
                    StartLiveOpsFeed();
                }
                else if (!Services.MotorSession.UserArmed && motorVivo)
                {
                    _ops.Clear();
                    try
                    {
                        _bridge.StopMotor();
                    }
                    catch (Exception)
                    {
                    }
                    _aiOn = false;
                    _liveSession = false;
                    try
                    {
                        GateBar.Title = "Motor residual parado";
                        GateBar.Message = "A IA não liga sozinha. Toque em Ligar quando quiser operar.";
                        GateBar.Severity = InfoBarSeverity.Informational;
                        GateBar.IsOpen = true;
                    }
                    catch
                    {
                    }
                }
                else
                {
                    _ops.Clear();
                    _aiOn = false;
                    _liveSession = false;
                }
                // Runs after one of the three branches has fixed _aiOn, so the button reflects the
                // chosen state.
                ApplyPowerUi();
                StartBrainTimer();
                _opsFilter = string.Empty;
                if (OpsSearchBox != null)
                {
                    OpsSearchBox.Text = "";
                    OpsSearchBox.PlaceholderText = "Buscar ativo";
                }
                PullLiveTrades();
                RebuildOpsTable();
                SetupOpsFilterMenu();
                // Any earlier timer is stopped before a new one is made, so loading the page again
                // does not stack two tickers.
                _countdownTimer?.Stop();
                _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _countdownTimer.Tick += (_, _) => RefreshOpenCountdownsOnly();
                _countdownTimer.Start();
                Services.HandCursor.Apply(PowerButton);
                Services.HandCursor.Apply(BrokerMenuButton);
                if (OpsFilterButton != null)
                    Services.HandCursor.Apply(OpsFilterButton);
                // A recovery timer kept alive through an armed unload is replaced here rather than
                // duplicated.
                _recoveryTimer?.Stop();
                _recoveryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                _recoveryTimer.Tick += async (_, _) => await RecoverResultsAsync(false);
                _recoveryTimer.Start();
                // Runs one recovery now instead of waiting the first 15 seconds; the returned task
                // is discarded.
                _ = RecoverResultsAsync(false);
            }
            catch (Exception)
            {
                // If loading fails, the button and table are still redrawn from whatever state was
                // reached.
                try
                {
                    ApplyPowerUi();
                    RebuildOpsTable();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Three layers, each overriding the last: saved prefs, then the session's broker, then
        /// broker rotation. For example, saved "IQ_Option" becomes "iq_option" and maps to "iq"; a
        /// session broker "bullex-x" contains "bullex" and becomes "bullex"; unknown names fall
        /// back to "iq".
        /// </summary>
        private void LoadBrokerSelection()
        {
            try
            {
                _prefs = Services.LocalPrefsStore.LoadPrefs();
                // The account mode is set first because the rotation callback below reads the
                // daily limit for this mode.
                _accountMode = string.Equals(_prefs.AccountMode, "REAL", StringComparison.OrdinalIgnoreCase) ? "real" : "demo";
                _brokerFilter = (_prefs.Broker ?? "iq").Trim().ToLowerInvariant() switch
                {
                    "iq" or "iqoption" or "iq_option" => "iq",
                    "bullex" => "bullex",
                    "casa" or "casatrader" => "casatrader",
                    "quotex" => "quotex",
                    "binomo" => "binomo",
                    "pocket" or "pocketoption" => "pocketoption",
                    _ => "iq",
                };
                if (!string.IsNullOrWhiteSpace(Services.AuthSession.Broker))
                {
                    var sessao = Services.AuthSession.Broker.Trim().ToLowerInvariant();
                    if (sessao is "iq" or "iq_option" or "iqoption")
                        _brokerFilter = "iq";
                    else if (sessao.Contains("bullex"))
                        _brokerFilter = "bullex";
                    else if (sessao.Contains("casa"))
                        _brokerFilter = "casatrader";
                    else if (sessao is "quotex" or "binomo" or "pocketoption")
                        _brokerFilter = sessao;
                }
                var ops = Services.LocalPrefsStore.LoadOperationPrefs();
                if (IsBrokerRotationEnabled(ops))
                {
                    // The callback lets the sequence check each candidate broker's daily limit; a
                    // returned "iq_option" is mapped to the page's "iq" name.
                    var proxima = Services.BrokerSequence.Next(ops.AutoBrokerRotationOrder, null,
                        broker => Services.DailyTradingLimit.Read(broker, null, _accountMode));
                    if (proxima != null)
                        _brokerFilter = proxima == "iq_option" ? "iq" : proxima;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tags have the form "mode:&lt;mode&gt;" or "broker:&lt;name&gt;"; items without a string
        /// tag are ignored. Saving and refreshing happen even when the value did not change.
        /// </summary>
        private void BrokerFlyout_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuFlyoutItem item || item.Tag is not string tag)
                return;
            var brokerAntes = _brokerFilter;
            var contaAntes = _accountMode;
            if (tag.StartsWith("mode:", StringComparison.Ordinal))
                _accountMode = tag.Substring("mode:".Length);
            else if (tag.StartsWith("broker:", StringComparison.Ordinal))
                _brokerFilter = tag.Substring("broker:".Length);
            PersistBrokerSelection();
            ApplyBrokerUi();
            LoadBrokerMenuIcon();
            PullLiveTrades();
            RebuildOpsTable();
            if (!string.Equals(brokerAntes, _brokerFilter, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(contaAntes, _accountMode, StringComparison.OrdinalIgnoreCase))
            {
                // The motor is stopped only when the broker or account actually changed and the AI
                // is on or the motor is running.
                if (_aiOn || _bridge.IsMotorRunning)
                {
                    string resultado;
                    try
                    {
                        resultado = _bridge.StopMotor();
                    }
                    catch (Exception ex)
                    {
                        resultado = "ERRO: " + ex.Message;
                    }
                    // UserArmed is cleared so the next OnLoaded does not resume the session.
                    Services.MotorSession.UserArmed = false;
                    _aiOn = false;
                    _liveSession = false;
                    _liveTimer?.Stop();
                    ApplyPowerUi();
                    RebuildOpsTable();
                    // A StopMotor result beginning with "ERRO", including a caught exception,
                    // turns the notice into a warning that the motor may still be running.
                    var falhou = resultado.StartsWith("ERRO", StringComparison.OrdinalIgnoreCase);
                    GateBar.Title = "IA desligada";
                    GateBar.Message = falhou
                        ? "Mudou a corretora/conta, mas o motor ainda pode estar ligado. Toque em Desligar de novo."
                        : "Você mudou a corretora/conta — a IA foi desligada. Ligue de novo se quiser continuar.";
                    GateBar.Severity = falhou ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
                    GateBar.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Maps the page's broker name to the stored name ("pocket" becomes "pocketoption", unknown
        /// names become "iq") without changing _brokerFilter, then saves it and passes the same
        /// name to the auth session.
        /// </summary>
        private void PersistBrokerSelection()
        {
            try
            {
                _prefs ??= Services.LocalPrefsStore.LoadPrefs();
                _prefs.AccountMode = _accountMode.Equals("real", StringComparison.OrdinalIgnoreCase) ? "REAL" : "DEMO";
                _prefs.Broker = _brokerFilter switch
                {
                    "iq" => "iq",
                    "bullex" => "bullex",
                    "casatrader" => "casatrader",
                    "quotex" => "quotex",
                    "binomo" => "binomo",
                    "pocket" or "pocketoption" => "pocketoption",
                    _ => "iq",
                };
                Services.LocalPrefsStore.SavePrefs(_prefs);
                Services.AuthSession.SetBroker(_prefs.Broker);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unknown broker names display as IQ Option; the REAL label uses the StatusOn color and
        /// DEMO uses Soft.
        /// </summary>
        private void ApplyBrokerUi()
        {
            var nome = _brokerFilter switch
            {
                "iq" => "IQ Option",
                "bullex" => "Bullex",
                "casatrader" => "CasaTrader",
                "quotex" => "Quotex",
                "binomo" => "Binomo",
                "pocketoption" => "Pocket Option",
                _ => "IQ Option",
            };
            var modo = _accountMode.Equals("real", StringComparison.OrdinalIgnoreCase) ? "REAL" : "DEMO";
            if (BrokerModeLabel != null)
            {
                BrokerModeLabel.Text = modo;
                BrokerModeLabel.Foreground = new SolidColorBrush(modo == "REAL" ? StatusOn : Soft);
            }
            if (BrokerNameLabel != null)
                BrokerNameLabel.Text = nome;
        }

        /// <summary>
        /// Unknown broker names fall back to the generic logo; nothing happens if the brush is
        /// absent.
        /// </summary>
        private void LoadBrokerMenuIcon()
        {
            try
            {
                if (BrokerMenuIconBrush == null)
                    return;
                BrokerMenuIconBrush.ImageSource = _brokerFilter switch
                {
                    "iq" => Services.BrandAssets.CreateIqLogo(),
                    "bullex" => Services.BrandAssets.CreateBullexLogo(),
                    "casatrader" => Services.BrandAssets.CreateCasaTraderLogo(),
                    "quotex" => Services.BrandAssets.CreateQuotexLogo(),
                    "binomo" => Services.BrandAssets.CreateBinomoLogo(),
                    "pocketoption" => Services.BrandAssets.CreatePocketOptionLogo(),
                    _ => Services.BrandAssets.CreateLogoImage(),
                };
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each brush is created once and reused; the soft glow is Soft with alpha 85 out of 255,
        /// about one third opacity.
        /// </summary>
        private void EnsureBrainBrushes()
        {
            _brushOrange ??= new SolidColorBrush(Node);
            _brushSoft ??= new SolidColorBrush(Soft);
            _brushSoftGlow ??= new SolidColorBrush(Windows.UI.Color.FromArgb(85, Soft.R, Soft.G, Soft.B));
            _brushLine ??= new SolidColorBrush(NetLine);
            _brushAccent ??= new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 226, 184));
        }
    }
}
