/*
 * Drives the AI cockpit page's power button, daily-limit handling, live trade feed and brain
 * animation. A click on the power button runs a chain of gates before it starts the motor through
 * `_bridge`: broker rotation, recovery of open results, the daily limit, account permissions,
 * Pocket Option login and the trading window. Once the motor is started, `StartLiveOpsFeed` runs a
 * 2-second timer that re-reads trades and rebuilds the table only when a signature of the rows
 * changes. `_aiOn`, `_liveSession`, `_brokerFilter` and `_accountMode` are shared state, and
 * `ApplyPowerUi` must run after `_aiOn` changes so the button and theme match it.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.System;
using EvteTo.Desktop.Services;
using Windows.UI;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage
{
    private void BrainTimer_Tick(object sender, object e)
    {
        try
        {
            // The animation clock runs faster while the AI is on. With the AI on, each tick adds
            // 0.033 × 1.25 = 0.04125 to `_animT`; with it off, each tick adds 0.033 × 0.85 ≈
            // 0.028.
            var speed = _aiOn ? 1.25 : 0.85;
            _animT += 0.033 * speed;

            // A negative `_decisionPulseT` means no pulse is running, and `TriggerDecisionPulse`
            // sets it to 0 to start one. The pulse advances 0.033 per tick and is reset to -1 once
            // it passes 0.9, so it lasts 28 ticks (27 × 0.033 = 0.891, 28 × 0.033 = 0.924).
            var decisionPulse = _decisionPulseT >= 0;
            if (decisionPulse)
            {
                _decisionPulseT += 0.033;
                if (_decisionPulseT > 0.9)
                    _decisionPulseT = -1;
            }

            var signal = decisionPulse || _signalLightHold;
            UpdateSignalGlow(signal);

            // When the dot-style brain exists, it does all the drawing and the method returns
            // early, which skips the node loop, `SyncBrainLines` and `SyncPackets`.
            if (_dotBrain != null)
            {
                RenderDotBrain(signal);
                return;
            }
            if (_brainFill != null && _brainRim != null)
            {
                var wave = 0.5 + 0.5 * Math.Sin(_animT * (_aiOn ? 2.2 : 1.1));
                // Opacity bands for the brain fill: a signal gives 0.85–1.0, AI on gives 0.5–0.75,
                // and AI off gives 0.28–0.35, with `wave` swinging each band between its limits.
                _brainFill.Opacity = signal ? 0.85 + 0.15 * wave : (_aiOn ? 0.5 + 0.25 * wave : 0.28 + 0.07 * wave);
                _brainRim.Opacity = signal ? 0.6 : (_aiOn ? 0.3 + 0.2 * wave : 0.2 + 0.05 * wave);
                _brainRim.StrokeThickness = signal ? 1.4 : (_aiOn ? 1.0 + 0.3 * wave : 0.9);
            }

            // Every list is indexed by the same node number and each one is bounds-checked on its
            // own. `_brainBase` is not bounds-checked, so it must hold an entry for every node
            // index that has an ellipse, halo or spec.
            for (var i = 0; i < _nodeTransforms.Count; i++)
            {
                double phase;
                double amp;
                double spd;
                if (i < _nodeMotion.Count)
                {
                    (phase, amp, spd) = _nodeMotion[i];
                }
                else
                {
                    // Nodes without a motion entry fall back to a plain drift: no phase offset,
                    // 1.5 px amplitude and unit speed.
                    phase = 0;
                    amp = 1.5;
                    spd = 1.0;
                }
                var t = _animT * spd + phase;
                // X and Y use different frequencies (t and 0.83·t), so each node traces a
                // wandering loop rather than a circle.
                _nodeTransforms[i].X = Math.Sin(t) * amp;
                _nodeTransforms[i].Y = Math.Cos(t * 0.83 + phase) * amp;

                var flicker = 0.5 + 0.5 * Math.Sin(t * 2.4 + phase);
                // `flicker` runs from 0 to 1. Every 13th node, starting at node 0, grows more: for
                // those nodes the diameter `w` ranges from 2.5 to 6.1, while other nodes range
                // from 2.5 to 3.8.
                var size = 1.25 + flicker * (i % 13 == 0 ? 1.8 : 0.65);
                var w = size * 2.0;
                if (i < _nodes.Count)
                {
                    _nodes[i].Width = w;
                    _nodes[i].Height = w;
                    // The ellipse is placed at its base point minus half its size, so it stays
                    // centred while its size changes.
                    Canvas.SetLeft(_nodes[i], _brainBase[i].X - w / 2);
                    Canvas.SetTop(_nodes[i], _brainBase[i].Y - w / 2);
                }
                if (i < _nodeHalos.Count)
                {
                    var hw = w * 3.0;
                    _nodeHalos[i].Width = hw;
                    _nodeHalos[i].Height = hw;
                    // Halo opacity is the base value (0.55 when on, 0.32 when off) scaled by
                    // 0.7–1.0 with the flicker. For example, AI on with flicker 1 gives 0.55.
                    _nodeHalos[i].Opacity = (_aiOn ? 0.55 : 0.32) * (0.7 + 0.3 * flicker);
                    Canvas.SetLeft(_nodeHalos[i], _brainBase[i].X - hw / 2);
                    Canvas.SetTop(_nodeHalos[i], _brainBase[i].Y - hw / 2);
                }
                if (i < _nodeSpecs.Count)
                {
                    // The spec is a small highlight, 0.34 of the node's diameter, centred on the
                    // same base point.
                    var sw = w * 0.34;
                    _nodeSpecs[i].Width = sw;
                    _nodeSpecs[i].Height = sw;
                    Canvas.SetLeft(_nodeSpecs[i], _brainBase[i].X - sw / 2);
                    Canvas.SetTop(_nodeSpecs[i], _brainBase[i].Y - sw / 2);
                    if (i < _specBrushes.Count)
                        _specBrushes[i].Color = Windows.UI.Color.FromArgb(0xEE, Soft.R, Soft.G, Soft.B);
                }
                if (i < _nodeBrushes.Count)
                {
                    // Every 8th node, starting at node 0, uses the `Soft` colour and the rest use
                    // `Node`, both fully opaque.
                    var c = i % 8 == 0 ? Soft : Node;
                    _nodeBrushes[i].Color = Windows.UI.Color.FromArgb(255, c.R, c.G, c.B);
                }
            }

            // Lines and packets are synced after the nodes have moved, so they follow this tick's
            // positions.
            SyncBrainLines();
            SyncPackets();
        }
        catch
        {
            // tick de animação nunca pode derrubar a janela
        }
    }

    private void UpdateSignalGlow(bool signal)
    {
        // The glow is only touched when both named elements exist. It is then kept collapsed and
        // fully transparent.
        if (ThinkGlow == null || ThinkGlowScale == null) return;
        // Pulso só na cabeça do robô: o halo do FrameworkElement ficava na área inteira do mascote.
        ThinkGlow.Visibility = Visibility.Collapsed;
        ThinkGlow.Opacity = 0;
    }

    /// <summary>Dispara o pulso visual de decisão da IA.</summary>
    private void TriggerDecisionPulse()
    {
        // Restarting at 0 replays the pulse from the beginning even if one is already running. The
        // hold flag keeps the signal lit after the pulse ends.
        _decisionPulseT = 0;
        _signalLightHold = true;
        try { UpdateSignalGlow(true); } catch { }
    }

    /// <summary>Meta ou limite da corretora ativa atingido hoje — orçamento na próxima sequência ou aviso final.</summary>
    private async Task ShowDailyLimitAsync(DailyTradingBlock block)
    {
        // Every caller has already stopped the day (SetDailyStopped). If no next broker is
        // suggested, the day ends without asking the user anything.
        var next = DailyTradingLimit.SuggestNextBrokerAfterBlock();
        // When no broker is suggested, no dialog is shown at all.
        if (next == null)
            return;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = block.IsGain ? "Meta do dia batida!" : "Limite diário atingido",
            Content = $"{block.Message}\n\nConfigurar hoje na {BrokerDisplayName(next)} e iniciar?",
            PrimaryButtonText = $"Usar {BrokerDisplayName(next)}",
            CloseButtonText = "Parar no Piloto",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Only the primary button continues to the next broker. The close button or any other
        // dismissal leaves the day stopped.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
            await StartNextBrokerAfterMetaAsync(next, block);
    }

    /// <summary>
    /// Display names come from `LocalPrefsStore`, so the dialog and other screens share the same
    /// broker labels.
    /// </summary>
    private static string BrokerDisplayName(string broker) => LocalPrefsStore.BrokerDisplay(broker);

    private void SetDailyStopped(DailyTradingBlock block)
    {
        // All three session flags and the live timer are cleared before `ApplyPowerUi`, so the
        // button redraws in its off state.
        MotorSession.UserArmed = false;
        _aiOn = false;
        _liveSession = false;
        _liveTimer?.Stop();
        ApplyPowerUi();

        GateBar.Title = block.Title;
        GateBar.Message = block.Message;
        GateBar.Severity = block.IsGain ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        GateBar.IsOpen = true;

        // The spoken message depends on the block type: gain or loss.
        VozIa.Falar(block.IsGain
            ? "Meta do dia batida! Parabéns. Vou parar por hoje para guardar o seu lucro."
            : "Chegamos ao limite de perda do dia. Vou parar agora para proteger o seu saldo.");
    }

    private async Task<bool> RecoverResultsAsync(bool forceWhileArmed = false)
    {
        // Only one recovery may run at a time, whether it is tracked by this page or by the
        // bridge. Recovery is also refused while a motor process or an orphan live motor is alive.
        // While the AI is on, recovery only runs when the caller forces it.
        if (_recoveringResults || PythonProcessBridge.IsResultRecoveryRunning)
            return false;
        if (_bridge.IsMotorRunning || _bridge.IsOrphanLiveMotorAlive())
            return false;
        if (!forceWhileArmed && _aiOn)
            return false;

        var openRows = LiveTradesReader.ReadTrades(_brokerFilter, null, 0);
        // With no row mapped to "OPEN", there is nothing to recover, and that counts as success.
        if (!openRows.Any(row => LiveTradesReader.MapResult(row) == "OPEN"))
            return true;

        // Broker and account are captured before the background call. If the user switches either
        // while it runs, or the page unloads, the result is dropped and the method returns false.
        var broker = _brokerFilter;
        var account = _accountMode;
        _recoveringResults = true;
        // Power and broker controls stay disabled for the whole recovery so the selection cannot
        // change underneath it.
        PowerButton.IsEnabled = false;
        BrokerMenuButton.IsEnabled = false;
        try
        {
            var recovery = await Task.Run(() => _bridge.RecoverPendingResults(broker, account));
            if (!IsLoaded || broker != _brokerFilter || account != _accountMode)
                return false;

            PullLiveTrades();
            RebuildOpsTable();
            GateBar.Title = recovery.Ok ? "Resultado atualizado" : "Resultado pendente";
            GateBar.Message = recovery.Ok
                ? (forceWhileArmed
                    ? "Ativo fechado. Avaliando meta/rotação."
                    : "Consulta concluída. A IA permanece desligada.")
                : "Aguardando confirmação da corretora pelo ID. Novas entradas permanecem bloqueadas.";
            GateBar.Severity = recovery.Ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            GateBar.IsOpen = true;
            return recovery.Ok;
        }
        finally
        {
            _recoveringResults = false;
            // Controls are only touched while the page is loaded. `ApplyPowerUi` re-enables the
            // power button only when no recovery is still flagged on the bridge.
            if (IsLoaded)
            {
                BrokerMenuButton.IsEnabled = true;
                ApplyPowerUi();
            }
        }
    }

    private async Task<bool> EnsurePocketAccessAsync()
    {
        // Only Pocket Option needs a session id, so every other broker passes.
        if (_brokerFilter != "pocketoption")
            return true;

        // Any account mode other than "real", compared without case, is treated as demo.
        var demo = !_accountMode.Equals("real", StringComparison.OrdinalIgnoreCase);
        if (PocketSsidCapture.HasSsid(demo))
            return true;

        // A non-null capture result counts as success. Otherwise the user is asked to log in
        // through the window that was opened.
        if (await PocketSsidCapture.CaptureAsync(demo) != null)
            return true;

        GateBar.Title = "Pocket Option";
        GateBar.Message = "Entre na Pocket Option na janela que abriu para a IA poder operar.";
        GateBar.Severity = InfoBarSeverity.Warning;
        GateBar.IsOpen = true;
        return false;
    }

    private async void PowerButton_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so the outer catch is what keeps a failure here from
        // escaping. It reports the failure in `GateBar` instead.
        try
        {
            GateBar.IsOpen = false;

            if (_aiOn)
            {
                // The stop's reply is not read: whether a process is left decides, below.
                try { _bridge.StopMotor(); }
                catch { }

                var stillRunning = _bridge.IsMotorRunning || _bridge.IsOrphanLiveMotorAlive();
                // `_aiOn` follows whether anything is still running, so a failed stop leaves the
                // button in its "on" state.
                _aiOn = stillRunning;

                if (!stillRunning)
                {
                    MotorSession.UserArmed = false;
                    _liveSession = false;
                    _liveTimer?.Stop();
                }

                ApplyPowerUi();
                RebuildOpsTable();

                // Only a process left running is reported as a failure to stop; an error text from
                // StopMotor with nothing running still ends as stopped.
                if (stillRunning)
                {
                    GateBar.Title = "Não desligou";
                    GateBar.Message = "A IA ainda estava ligada. Toque em Desligar de novo.";
                    GateBar.Severity = InfoBarSeverity.Warning;
                    GateBar.IsOpen = true;
                    return;
                }

                GateBar.Title = "IA desligada";
                GateBar.Message = "Motor parado. Você pode ligar de novo quando quiser.";
                GateBar.Severity = InfoBarSeverity.Informational;
                GateBar.IsOpen = true;
                return;
            }

            var sequencePrefs = LocalPrefsStore.LoadOperationPrefs();
            if (IsBrokerRotationEnabled(sequencePrefs))
            {
                // The next broker in the rotation order is picked using each broker's daily-limit
                // reading. A null result ends the click, with a message that every configured
                // broker reached its limit.
                var sequenceTarget = BrokerSequence.Next(
                    sequencePrefs.AutoBrokerRotationOrder,
                    null,
                    broker => DailyTradingLimit.Read(broker, null, _accountMode));
                if (sequenceTarget == null)
                {
                    GateBar.Title = "Sequência concluída";
                    GateBar.Message = "Todas as corretoras configuradas atingiram o limite diário.";
                    GateBar.Severity = InfoBarSeverity.Informational;
                    GateBar.IsOpen = true;
                    return;
                }

                // The sequence name "iq_option" is stored as "iq" in `_brokerFilter`. Other names
                // are kept as they are.
                _brokerFilter = sequenceTarget == "iq_option" ? "iq" : sequenceTarget;
                ApplyBrokerUi();
                LoadBrokerMenuIcon();
                PullLiveTrades();
                RebuildOpsTable();
            }

            // A failed or skipped recovery does not stop the start. It only leaves an
            // informational note, which later messages in this handler may replace.
            if (!await RecoverResultsAsync())
            {
                GateBar.Title = "Retomando resultado";
                GateBar.Message = "Há operação aberta. Ao ligar a IA consulta o ID na corretora e libera o ativo.";
                GateBar.Severity = InfoBarSeverity.Informational;
                GateBar.IsOpen = true;
            }

            // The stored daily block is merged with today's live P&L before deciding. A non-null
            // result means the current broker is blocked for the day.
            var daily = DailyTradingLimit.Read(_brokerFilter, null, _accountMode);
            if (daily != null)
                daily = DailyTradingLimit.WithLiveDayPnL(daily, _brokerFilter, _accountMode);
            if (daily != null && daily.IsFinancialStop && IsBrokerRotationEnabled(sequencePrefs))
            {
                // This maps the UI filter back to the rotation name, the reverse of the mapping
                // above. For example, "iq" becomes "iq_option", "pocket" becomes "pocketoption",
                // and any unlisted value becomes "bullex".
                var sequenceTarget = _brokerFilter switch
                {
                    "iq" => "iq_option",
                    "casatrader" => "casatrader",
                    "quotex" => "quotex",
                    "binomo" => "binomo",
                    "pocket" or "pocketoption" => "pocketoption",
                    _ => "bullex",
                };
                var rotateMsg = DailyTradingLimit.WithoutDayLockText(daily);
                GateBar.Title = rotateMsg.Title;
                GateBar.Message = daily.IsGain
                    ? rotateMsg.Message + " Rotacionando..."
                    : rotateMsg.Message + " Tentando próxima da sequência...";
                GateBar.Severity = daily.IsGain ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
                GateBar.IsOpen = true;
                // If starting the next broker succeeds, the click is done. Otherwise the day is
                // stopped using the lock-free message.
                if (await TryStartNextBrokerAfterMetaAsync(sequenceTarget, rotateMsg))
                    return;
                SetDailyStopped(rotateMsg);
                return;
            }
            // A limit is hit with rotation off, or the block is not a financial stop: the page
            // stops and offers the dialog.
            if (daily != null)
            {
                SetDailyStopped(daily);
                await ShowDailyLimitAsync(daily);
                return;
            }

            // A REAL account needs both plan permission and credits. A DEMO account skips both
            // checks.
            if (_accountMode.Equals("real", StringComparison.OrdinalIgnoreCase) && !AuthSession.RealAccountAllowed)
            {
                GateBar.Title = "Conta REAL";
                GateBar.Message = "Seu plano não libera conta REAL. Selecione DEMO na lista ou atualize o plano.";
                GateBar.Severity = InfoBarSeverity.Warning;
                GateBar.IsOpen = true;
                return;
            }

            if (_accountMode.Equals("real", StringComparison.OrdinalIgnoreCase) && AuthSession.SemCreditos)
            {
                GateBar.Title = "Sem créditos";
                GateBar.Message = "Sem créditos a IA só opera na conta DEMO. Selecione DEMO ou compre um pacote de créditos.";
                GateBar.Severity = InfoBarSeverity.Warning;
                GateBar.IsOpen = true;
                return;
            }

            if (!await EnsurePocketAccessAsync())
                return;

            string raw;
            try
            {
                // Broker choice and operation prefs are saved before the trading-window check
                // reloads the prefs, so the check sees what the motor will use.
                PersistBrokerSelection();
                SyncOperationPrefsForMotor();
                var prefsStart = LocalPrefsStore.LoadOperationPrefs();
                if (!IsWithinActiveTradingWindow(prefsStart, out var scheduleMessage))
                {
                    GateBar.Title = "Fora do horário";
                    GateBar.Message = scheduleMessage;
                    GateBar.Severity = InfoBarSeverity.Warning;
                    GateBar.IsOpen = true;
                    return;
                }
                raw = _bridge.StartMotor(_brokerFilter, _accountMode);
            }
            catch (Exception stEx)
            {
                // A thrown start error becomes an "ERRO: " text, which `FriendlyMotorMessage`
                // turns into a user message.
                raw = "ERRO: " + stEx.Message;
            }

            // The start counts as successful on either known reply prefix, or when the bridge
            // reports the motor running regardless of the reply.
            var started = raw.StartsWith("Start OK", StringComparison.OrdinalIgnoreCase)
                          || raw.StartsWith("Motor ja rodando", StringComparison.OrdinalIgnoreCase)
                          || _bridge.IsMotorRunning;
            _aiOn = started;
            ApplyPowerUi();

            if (started)
            {
                // A fresh session clears the visible operations and the search filter, so only
                // this run's trades appear.
                MotorSession.UserArmed = true;
                _ops.Clear();
                _opsFilter = string.Empty;
                if (OpsSearchBox != null)
                {
                    OpsSearchBox.Text = "";
                    OpsSearchBox.PlaceholderText = "Buscar ativo";
                }
                _liveSession = true;
                _ = SaudarAsync();
                // The session start time is set two seconds before now, in Unix seconds. The
                // open-key tracking is reset so it is rebuilt for the new session.
                _sessionStartTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 2;
                _knownOpenKeys.Clear();
                _openKeysSeeded = false;
                StartLiveOpsFeed();
                RebuildOpsTable();
            }

            ApplyPowerUi();
            GateBar.Title = started ? "Tudo certo" : "Não ligou";
            GateBar.Message = FriendlyMotorMessage(raw, started);
            GateBar.Severity = started ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            GateBar.IsOpen = true;
        }
        catch (Exception)
        {
            GateBar.Title = "Falha na interface";
            // The message depends on whether `_aiOn` was already set, telling the user whether the
            // motor may be running behind a stale screen.
            GateBar.Message = _aiOn
                ? "O motor foi iniciado, mas a tela não atualizou. Use Desligar IA para parar."
                : "Não foi possível atualizar a tela da IA. Reabra o aplicativo.";
            GateBar.Severity = InfoBarSeverity.Error;
            GateBar.IsOpen = true;
        }
    }

    private string FriendlyMotorMessage(string raw, bool started)
    {
        // This maps the filter to a label for the message. Any filter not listed here is shown as
        // "corretora".
        var broker = _brokerFilter switch
        {
            "iq" => "IQ Option",
            "bullex" => "Bullex",
            "casatrader" => "CasaTrader",
            "quotex" => "Quotex",
            "binomo" => "Binomo",
            "pocketoption" => "Pocket Option",
            _ => "corretora",
        };
        var account = _accountMode.Equals("real", StringComparison.OrdinalIgnoreCase) ? "REAL" : "DEMO";
        if (started)
        {
            if (raw.StartsWith("Motor ja rodando", StringComparison.OrdinalIgnoreCase))
                return $"IA já estava ligada em {broker} ({account}).";
            return $"IA ligada em {broker} ({account}).";
        }
        // The missing-motor texts are checked before the generic "ERRO" prefix. For example,
        // "ERRO: ws_boot.py nao encontrado" gives the reinstall message, not the connectivity one.
        if (raw.Contains("ws_boot.py", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("nao encontrado", StringComparison.OrdinalIgnoreCase))
            return "Não encontramos o motor no computador. Reinstale o EvteTo ou fale com o suporte.";
        if (raw.StartsWith("ERRO", StringComparison.OrdinalIgnoreCase))
            return "Não foi possível ligar a IA agora. Confira a internet e tente de novo.";
        return "Algo deu errado ao ligar a IA. Tente de novo em alguns segundos.";
    }

    private void ApplyPowerUi()
    {
        ApplyBrainTheme(_aiOn);
        // On: a red-tinted button (background alpha 0x24, border 0x8C), an opaque red stop icon
        // and the "on" status dot. The brain timer is started here.
        if (_aiOn)
        {
            HideLoginHelp();
            StartBrainTimer();
            PowerButton.IsEnabled = true;
            PowerButton.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x24, 0xEB, 0x57, 0x57));
            PowerButton.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x8C, 0xEB, 0x57, 0x57));
            PowerButton.BorderThickness = new Thickness(1);
            PowerIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xEB, 0x57, 0x57));
            PowerIcon.Glyph = "\uE71A"; // stop
            ToolTipService.SetToolTip(PowerButton, "IA ligada — clique para parar");
            StatusDot.Fill = new SolidColorBrush(StatusOn);
        }
        else
        {
            ApplyBrainTheme(false);
            // Off: the button stays disabled while a result recovery is flagged, so a start cannot
            // race a recovery.
            PowerButton.IsEnabled = !_recoveringResults && !PythonProcessBridge.IsResultRecoveryRunning;
            PowerButton.Background = new SolidColorBrush(Accent);
            PowerButton.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            PowerIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
            PowerIcon.Glyph = "\uE768"; // play
            ToolTipService.SetToolTip(PowerButton, "IA desligada — clique para iniciar");
            StatusDot.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x6B, 0x72, 0x80));
        }
    }

    private void OpsSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A null text becomes empty. Typing replaces any filter chosen from the menu, since both
        // write `_opsFilter`.
        _opsFilter = OpsSearchBox.Text?.Trim() ?? string.Empty;
        RebuildOpsTable();
    }

    private void SetupOpsFilterMenu()
    {
        if (OpsFilterButton == null) return;
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.Bottom };

        // Each item captures its own filter string and rebuilds the table when clicked.
        void AddFilterItem(string text, string filter)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += (_, _) =>
            {
                _opsFilter = filter;
                RebuildOpsTable();
            };
            menu.Items.Add(item);
        }

        // Estado das operações.
        AddFilterItem("Todas as operações", "");
        // These sentinel strings select by result or state, not by asset name, and
        // `RebuildOpsTable` reads them from `_opsFilter`.
        AddFilterItem("Só WIN", "__WIN__");
        AddFilterItem("Só LOSS", "__LOSS__");
        AddFilterItem("Só abertas", "__OPEN__");

        // Limpeza só visual da lista.
        menu.Items.Add(new MenuFlyoutSeparator());
        var clearViewItem = new MenuFlyoutItem
        {
            Text = "Limpar lista visual",
            Icon = new SymbolIcon(Symbol.Clear),
        };
        clearViewItem.Click += (_, _) =>
        {
            // Clearing `_ops` and both signatures forces the next rebuild and the next feed tick
            // to treat the table as changed. Nothing is deleted outside this list.
            _ops.Clear();
            _opsFilter = string.Empty;
            if (OpsSearchBox != null)
                OpsSearchBox.Text = "";
            _lastOpsSig = "";
            _lastOpsChartSig = "";
            RebuildOpsTable();
        };
        menu.Items.Add(clearViewItem);

        // Ativos mais operados — lista fixa em vez de uma segunda caixa de texto.
        menu.Items.Add(new MenuFlyoutSeparator());
        // Each asset item sets the filter to the asset text itself, for example "EUR/USD".
        foreach (var asset in new[] { "EUR/USD", "GBP/USD", "EUR/JPY", "AUD/USD", "USD/CAD", "GBP/JPY" })
            AddFilterItem(asset, asset);

        OpsFilterButton.Flyout = menu;
    }

    private void StartLiveOpsFeed()
    {
        // The previous timer is stopped before a new one is created, so only one feed runs. An
        // immediate pull and rebuild show data without waiting 2 s.
        _liveTimer?.Stop();
        PullLiveTrades();
        _lastOpsSig = "";
        RebuildOpsTable();
        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _liveTimer.Tick += (_, _) =>
        {
            try
            {
                // Operações pendentes de outro dia continuam sendo revistas por esta página.
                if (_displayOpsDay == DateTime.Today
                    && !_aiOn && !_liveSession)
                {
                    return;
                }

                // Enquanto o motor ativo está rodando, o mesmo timer mantém as
                // operações, a banca e o login sincronizados. Isso evita um relógio
                // separado competir com o motor e reduz o uso de rede/CPU.
                if (_aiOn && _liveSession)
                {
                    // Motor restart and connection messages only run during an armed live session.
                    TryAutoRestartDeadMotor();
                    ShowConnectionState();
                }

                PullLiveTrades();
                RefreshAccountStrip();
                // The signature joins broker, account and each row's fields, with numbers
                // formatted in invariant culture so the locale cannot change it. `GreenEnd` is
                // kept to 3 decimals, so smaller changes do not trigger a rebuild.
                var opsSig = _brokerFilter + ":" + _accountMode + "|"
                    + string.Join("|", _ops.Select(o => o.Asset + o.Time + o.Display + o.State + o.Result
                        + (o.RealPnl?.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) ?? "")
                        + o.Id + (o.Outcome ?? "") + (o.SmoothedBalance?.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) ?? "")
                        + o.GreenEnd.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)));
                if (!string.Equals(opsSig, _lastOpsSig, StringComparison.Ordinal))
                {
                    _lastOpsSig = opsSig;
                    RebuildOpsTable();
                }
                else
                {
                    // Tabela idêntica: atualiza só o contador das linhas em execução,
                    // em vez de destruir e recriar a grade inteira a cada tick.
                    RefreshOpenCountdownsOnly();
                }
            }
            catch
            {
            }
        };
        _liveTimer.Start();
    }

    private void ShowConnectionState()
    {
        // The phase and message are read from the motor's runtime state on each tick.
        var (phase, message) = LiveTradesReader.ReadRuntimePhase();

        // Queda de conexão com a corretora — avisa o usuário.
        if (phase.Equals("connecting", StringComparison.OrdinalIgnoreCase)
            && message.Contains("reconectando", StringComparison.OrdinalIgnoreCase))
        {
            // `_showingReconnect` latches the reconnect warning, so it is shown once per drop
            // rather than every 2 seconds.
            if (_showingReconnect) return;
            _showingReconnect = true;
            GateBar.Title = AppLanguage.T("Conexão caiu", "Connection lost");
            GateBar.Message = AppLanguage.T("A corretora derrubou a conexão. Reconectando... as operações abertas serão fechadas assim que voltar.", "The broker dropped the connection. Reconnecting... open trades will be settled when it is back.");
            GateBar.Severity = InfoBarSeverity.Warning;
            GateBar.IsOpen = true;
            return;
        }

        if (phase.Equals("error", StringComparison.OrdinalIgnoreCase)
            && message.Contains("travado", StringComparison.OrdinalIgnoreCase))
        {
            // This branch sets the latch without checking it, so the restart warning is rewritten
            // on each tick while the phase stays like this. The later "connected" phase then
            // reports recovery.
            _showingReconnect = true;
            GateBar.Title = AppLanguage.T("Religando o motor", "Restarting the engine");
            GateBar.Message = AppLanguage.T("A corretora não respondeu. O motor está sendo religado e vai recuperar as operações pendentes.", "The broker did not respond. The engine is restarting and will recover pending trades.");
            GateBar.Severity = InfoBarSeverity.Warning;
            GateBar.IsOpen = true;
            return;
        }

        // Voltou a conectar depois de uma queda.
        if (_showingReconnect && phase.Equals("connected", StringComparison.OrdinalIgnoreCase))
        {
            _showingReconnect = false;
            GateBar.Title = AppLanguage.T("Conexão restabelecida", "Connection restored");
            GateBar.Message = AppLanguage.T("A IA voltou a operar normalmente.", "The AI is trading normally again.");
            GateBar.Severity = InfoBarSeverity.Success;
            GateBar.IsOpen = true;
        }
    }
}
