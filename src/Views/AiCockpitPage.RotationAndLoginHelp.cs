/*
 * Handles what the cockpit page does when the trading engine stops, including daily gain or loss
 * limits, rotation to another broker, and failed broker logins. TryAutoRestartDeadMotor first
 * aligns the page with the engine's active or rotated broker. It then settles any open trades and
 * checks the stored daily block or the engine's own limit. From there it either hands off to
 * TryStartNextBrokerAfterMetaAsync and StartNextBrokerAfterMetaAsync, marks the day stopped, or
 * disarms the AI and shows the failure with login help. ShowLoginHelp records _loginHelpBroker,
 * which RunLoginTestAsync later tests. The remaining methods keep open-trade countdowns and the
 * trade-details overlay in step with _ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage : Page
{
    /// <summary>Religa o motor se foi encerrado sozinho com a IA ainda ligada.</summary>
    private async void TryAutoRestartDeadMotor()
    {
        // Runs before any other check so that the limit lookups and trade reads below use the
        // broker and account the engine is actually on, not the page's last selection.
        SyncActiveSequenceBroker();

        // While the engine runs an automatic sequence, the sequence owns restarts, so the page
        // does nothing.
        if (_bridge.IsAutoSequenceActive)
            return;

        var sequenceMessage = _bridge.SequenceMessage;
        // A sequence message means the sequence ended with something to report. The page disarms,
        // stops the live timer and shows that message instead of restarting anything.
        if (sequenceMessage != null)
        {
            MotorSession.UserArmed = false;
            _aiOn = false;
            _liveSession = false;
            _liveTimer?.Stop();
            ApplyPowerUi();
            GateBar.Title = "Auto-sequencia";
            GateBar.Message = sequenceMessage;
            GateBar.Severity = InfoBarSeverity.Informational;
            GateBar.IsOpen = true;
            return;
        }

        // The engine process is still alive, so there is nothing to restart.
        if (_bridge.IsProMotorAlive)
            return;

        // Nunca reinicia com operação aberta — antes de mais nada, busca o
        // resultado de qualquer trade OPEN na corretora (mesmo se o motor já
        // tiver encerrado).
        var openTrades = LiveTradesReader.ReadTrades(_brokerFilter)
            .Where(row => LiveTradesReader.MapResult(row) == "OPEN")
            .ToList();
        // Open trades are settled first. forceWhileArmed lets recovery run even though the AI is
        // still armed. A warning appears only when recovery reports them unresolved, and the list
        // and table are refreshed either way.
        if (openTrades.Count > 0)
        {
            var resolved = await RecoverResultsAsync(forceWhileArmed: true);
            if (!resolved)
            {
                GateBar.Title = AppLanguage.T("Religando o motor", "Restarting the engine");
                GateBar.Message = AppLanguage.T(
                    "O motor parou com uma operação aberta. Religando para buscar o resultado na corretora...",
                    "The engine stopped with an open trade. Restarting to fetch the result from the broker...");
                GateBar.Severity = InfoBarSeverity.Warning;
                GateBar.IsOpen = true;
            }

            PullLiveTrades();
            RebuildOpsTable();
        }

        // Maps the page's broker key to the key used by rotation. "iq" becomes "iq_option",
        // "pocket" becomes "pocketoption", and any unlisted value, null included, falls to
        // "bullex".
        var dailyBroker = _brokerFilter switch
        {
            "iq" => "iq_option",
            "casatrader" => "casatrader",
            "quotex" => "quotex",
            "binomo" => "binomo",
            "pocket" or "pocketoption" => "pocketoption",
            _ => "bullex",
        };

        // Limite diário = hard stop: se a meta/stop foi atingida enquanto o motor
        // esperava um trade abrir, qualquer reinício aqui pode disparar uma entrada.
        var daily = DailyTradingLimit.Read(_brokerFilter, accountMode: _accountMode);
        // A stored block exists for this broker and account mode. It is merged with today's live
        // PnL, and the engine is stopped before any rotation or stop handling.
        if (daily is not null)
        {
            daily = DailyTradingLimit.WithLiveDayPnL(daily, _brokerFilter, _accountMode);
            // StopMotor answers with text. Any reply starting with "ERRO" (case-insensitive) keeps
            // entries blocked and exits without rotating or marking the day.
            if (_bridge.StopMotor().StartsWith("ERRO", StringComparison.OrdinalIgnoreCase))
            {
                GateBar.Title = "Falha ao desligar IA";
                GateBar.Message =
                    "Entradas bloqueadas. O processo ainda está ativo; tentando encerrar novamente.";
                GateBar.Severity = InfoBarSeverity.Error;
                GateBar.IsOpen = true;
                return;
            }

            var p = LocalPrefsStore.LoadOperationPrefs();
            // Only a financial stop with rotation enabled moves to another broker. Every other
            // block falls through to SetDailyStopped for the current broker.
            if (daily.IsFinancialStop && IsBrokerRotationEnabled(p))
            {
                // The banner text comes from WithoutDayLockText. Severity is success for a gain
                // and warning for a loss, with a suffix saying which way the rotation goes.
                var rotateMsg = DailyTradingLimit.WithoutDayLockText(daily);
                GateBar.Title = rotateMsg.Title;
                GateBar.Message = daily.IsGain
                    ? rotateMsg.Message + " Rotacionando para a próxima corretora..."
                    : rotateMsg.Message + " Tentando próxima da sequência...";
                GateBar.Severity = daily.IsGain ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
                GateBar.IsOpen = true;
                // True means rotation handled the case: it started, finished the sequence or
                // showed its own banner. False means rotation was off or the next broker's access
                // check failed, so the current broker is marked stopped.
                if (await TryStartNextBrokerAfterMetaAsync(dailyBroker, rotateMsg))
                    return;
                SetDailyStopped(rotateMsg);
                PullLiveTrades();
                RebuildOpsTable();
                return;
            }

            SetDailyStopped(daily);
            PullLiveTrades();
            RebuildOpsTable();
            // The limit dialog is shown only for loss-side blocks. Any exception it throws is
            // swallowed so the method still finishes.
            if (!daily.IsGain)
            {
                try { await ShowDailyLimitAsync(daily); } catch { /* shutdown */ }
            }
            return;
        }

        bool rotated;
        // The user did not arm, or the AI is off, so there is no restart. The page only follows a
        // broker the engine already rotated to, passing the engine's MotorLimit as the completed
        // block.
        if (!MotorSession.UserArmed || !_aiOn)
        {
            rotated = !string.IsNullOrWhiteSpace(_bridge.RotatedToBroker);
            if (rotated)
                await TryStartNextBrokerAfterMetaAsync(dailyBroker, _bridge.MotorLimit);
            return;
        }

        // The engine is still running, or an orphan live engine was found, so the page must not
        // start a second one.
        if (_bridge.IsMotorRunning || _bridge.IsOrphanLiveMotorAlive())
            return;

        // A non-null MotorLimit means the engine stopped on a limit. It is handled like the stored
        // block above, except that no trade may still be OPEN.
        var completedLimit = _bridge.MotorLimit;
        if (completedLimit is not null)
        {
            completedLimit = DailyTradingLimit.WithLiveDayPnL(
                completedLimit, _brokerFilter, _accountMode);
            var stillOpenAfterMeta = LiveTradesReader.ReadTrades(_brokerFilter)
                .Any(row => LiveTradesReader.MapResult(row) == "OPEN");
            // An OPEN trade after the target returns early without stopping, rotating or
            // disarming. The AI stays armed while that result is pending.
            if (stillOpenAfterMeta)
            {
                GateBar.Title = "Resultado pendente";
                GateBar.Message = "Fechando ativo aberto antes da meta. A IA permanece armada.";
                GateBar.Severity = InfoBarSeverity.Warning;
                GateBar.IsOpen = true;
                return;
            }

            var op = LocalPrefsStore.LoadOperationPrefs();
            if (completedLimit.IsFinancialStop && IsBrokerRotationEnabled(op))
            {
                var rotateMsg = DailyTradingLimit.WithoutDayLockText(completedLimit);
                GateBar.Title = rotateMsg.Title;
                GateBar.Message = completedLimit.IsGain
                    ? rotateMsg.Message + " Rotacionando para a próxima corretora..."
                    : rotateMsg.Message + " Tentando próxima da sequência...";
                GateBar.Severity = completedLimit.IsGain ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
                GateBar.IsOpen = true;
                if (await TryStartNextBrokerAfterMetaAsync(dailyBroker, rotateMsg))
                    return;
                SetDailyStopped(rotateMsg);
                PullLiveTrades();
                RebuildOpsTable();
                return;
            }

            SetDailyStopped(completedLimit);
            PullLiveTrades();
            RebuildOpsTable();
            if (!completedLimit.IsGain)
            {
                try { await ShowDailyLimitAsync(completedLimit); } catch { /* shutdown */ }
            }
            return;
        }

        // No limit was reported, so the engine stopped for another reason. If it named a rotation
        // target, the page tries to follow it. Only a handled rotation ends here.
        rotated = !string.IsNullOrWhiteSpace(_bridge.RotatedToBroker);
        if (rotated)
        {
            rotated = await TryStartNextBrokerAfterMetaAsync(dailyBroker, null);
        }
        if (rotated)
            return;

        // Every remaining case is treated as an engine failure: the AI is disarmed and the live
        // feed timer stopped.
        MotorSession.UserArmed = false;
        _aiOn = false;
        _liveSession = false;
        _liveTimer?.Stop();
        ApplyPowerUi();

        GateBar.Title = "Motor encerrado";
        // MotorFailureMessage is shown as given. The spoken line that follows depends only on
        // whether the engine recorded a login error kind.
        GateBar.Message = _bridge.MotorFailureMessage;
        // O log do motor já traz o "(rede: ...)" quando foi instabilidade de internet.
        VozIa.Falar(_bridge.LoginErrorKind != null
            ? "Não consegui entrar na corretora. Confira o seu login e ligue a IA de novo."
            : "Perdi a conexão com a corretora e parei a IA. Ligue de novo quando quiser.");
        GateBar.Severity = InfoBarSeverity.Error; // fundo vermelho, texto legível
        GateBar.IsOpen = true;

        // With a login error kind, the title changes and the step-by-step help is shown under the
        // banner.
        var loginErrorKind = _bridge.LoginErrorKind;
        if (loginErrorKind != null)
        {
            // O aviso de cima diz que deu erro — mostre que CLICAR nele ajuda.
            GateBar.Title = "Não conseguimos entrar na corretora";
            // The help names the engine's active broker, or the page filter when the engine
            // reports none.
            ShowLoginHelp(loginErrorKind, _bridge.ActiveBroker ?? _brokerFilter);
        }
    }

    /// <summary>
    /// Mostra o passo a passo de "problema de login", personalizado pelo motivo da falha
    /// e pela corretora (para o texto falar "Bullex" e não "a sua corretora").
    /// </summary>
    private void ShowLoginHelp(string kind, string broker)
    {
        // The normalized broker is stored so a later login test checks the same broker the help
        // text names.
        _loginHelpBroker = LocalPrefsStore.NormalizeBroker(broker);
        var name = LocalPrefsStore.BrokerDisplay(_loginHelpBroker);

        // "senha" and "sem_login" get the full four-step guide. The other known kinds get two
        // steps ending in the login test, and any unknown kind gets a generic two-step text.
        var steps = kind switch
        {
            "senha" or "sem_login" => new[]
            {
                $"Entre no site ou app da {name} com o seu e-mail e senha.",
                $"Não entrou? Use \"Esqueci a senha\" na {name}. Conta criada com Google não tem senha: o \"Esqueci a senha\" cria uma.",
                $"Clique em \"Login da corretora\" e coloque o e-mail e a senha da {name}.",
                "Clique em \"Testar login\". Deu certo? Ligue a IA.",  
            },
            "bloqueada" => new[]
            {
                $"Entre no site da {name} para ver o motivo do bloqueio ou fale com o suporte da {name}.",
                "Depois clique em \"Testar login\".",
            },
            "verificacao" => new[]
            {
                $"Entre uma vez no site da {name} e confirme o código que ela mandou (e-mail ou SMS).",
                "Depois clique em \"Testar login\".",
            },
            "internet" => new[]
            {
                "Confira se a internet deste computador está funcionando.",
                "Depois clique em \"Testar login\".",
            },
            "fora_do_ar" => new[]
            {
                $"A {name} pode estar fora do ar. Espere alguns minutos.",
                "Depois clique em \"Testar login\".",
            },
            _ => new[]
            {
                "Clique em \"Testar login\" para ver o que está acontecendo.",
                "Se continuar, fale com o suporte.",
            },
        };

        // Old steps are removed first, so a repeated failure never stacks two guides.
        LoginHelpSteps.Children.Clear();
        for (var i = 0; i < steps.Length; i++)
        {
            // Each step is a two-column row: an auto-width numbered square, and a star column
            // whose text wraps in the remaining width.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The square shows i + 1, so steps read 1, 2, 3… in array order.
            var bubble = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 27, 30)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 46, 48, 54)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 138, 143, 152)),
                },
            };
            var text = new TextBlock
            {
                Text = steps[i],
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 208, 214, 224)),
            };
            // The text goes in column 1. The bubble stays in the default column 0.
            Grid.SetColumn(text, 1);
            row.Children.Add(bubble);
            row.Children.Add(text);
            LoginHelpSteps.Children.Add(row);
        }

        LoginHelpPanel.Visibility = Visibility.Visible;
    }

    private void HideLoginHelp()
    {
        LoginHelpPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Testa o login SEM religar o motor. Veredito vem do log do motor ("LOGIN OK" /
    /// "LOGIN NÃO ACEITO" / "REDE INSTÁVEL") — e o resultado aparece ali mesmo, não
    /// mais na próxima vez que a IA ligar.
    /// </summary>
    private async void TestLogin_Click(object sender, RoutedEventArgs e)
    {
        await RunLoginTestAsync();
    }

    /// <summary>Atalho do aviso de login falho: testar de novo é o passo 4 do guia.</summary>
    private async void FixLogin_Click(object sender, RoutedEventArgs e)
    {
        await RunLoginTestAsync();
    }

    private async Task RunLoginTestAsync()
    {
        // The test is refused while the AI is on or the engine runs, so it never runs alongside a
        // live engine.
        if (_aiOn || _bridge.IsMotorRunning)
            return;

        var name = LocalPrefsStore.BrokerDisplay(_loginHelpBroker);
        // Both buttons are disabled together, so neither click handler can start a second test
        // while one is in flight.
        TestLoginButton.IsEnabled = FixLoginButton.IsEnabled = false;
        TestLoginRing.IsActive = true;
        TestLoginText.Text = "Testando...";
        try
        {
            var (ok, kind, message) = await _bridge.TestBrokerLoginAsync(_loginHelpBroker, _accountMode);
            // The page may unload during the await. In that case no banner is touched, but the
            // finally block still resets the controls.
            if (!IsLoaded)
                return;

            GateBar.IsOpen = true;
            // On success the help panel is hidden. On failure it stays visible, and the title
            // separates rejected credentials ("senha" or "sem_login") from every other cause.
            if (ok)
            {
                GateBar.Title = "Login certo";
                GateBar.Message = $"A {name} aceitou o login. Pode ligar a IA.";
                GateBar.Severity = InfoBarSeverity.Success;
                HideLoginHelp();
            }
            else
            {
                var notAccepted = kind is "senha" or "sem_login";
                GateBar.Title = notAccepted ? $"A {name} não aceitou o login" : "Não conseguimos entrar na corretora";
                GateBar.Message = message;
                GateBar.Severity = InfoBarSeverity.Error;
            }
        }
        finally
        {
            // Runs whether the test succeeded, failed or threw, so the buttons and spinner never
            // stay stuck.
            TestLoginRing.IsActive = false;
            TestLoginText.Text = "Testar login";
            TestLoginButton.IsEnabled = FixLoginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Rotation is on only when prefs exist, AutoBrokerRotationEnabled is true, and the mode,
    /// trimmed and lowercased, is "auto", "manual", empty or null. For example, " Auto " enables it
    /// and "off" does not.
    /// </summary>
    private static bool IsBrokerRotationEnabled(OperationPrefs? op) =>
        op is
        {
            AutoBrokerRotationEnabled: true,
        } && ((op.AutoBrokerRotationMode ?? "").Trim().ToLowerInvariant()
                 is "auto" or "manual" or "");

    /// <summary>
    /// Rotação automática: quando a meta diária de uma corretora é batida (sem
    /// operação aberta), passa pra próxima corretora da sequência que AINDA NÃO
    /// bateu a meta — respeita a ordem escolhida e pula corretora já concluída.
    /// </summary>
    private async Task<bool> TryStartNextBrokerAfterMetaAsync(
        string completedBroker, DailyTradingBlock? completedBlock)
    {
        // Returns false only when rotation is off, or when StartNextBrokerAfterMetaAsync returns
        // false. Every other outcome returns true, even when nothing was started.
        var op = LocalPrefsStore.LoadOperationPrefs();
        if (!IsBrokerRotationEnabled(op))
            return false;

        // Candidates are tried in order: the engine's rotation target, then the first normalized
        // LastBroker, then BrokerSequence.Next. Any candidate with a financial stop today is
        // passed over.
        string? next = null;
        // A target the engine already chose wins over the page's own sequence lookup, unless it
        // has a financial stop today.
        if (!string.IsNullOrWhiteSpace(_bridge.RotatedToBroker)
            && DailyTradingLimit.Read(_bridge.RotatedToBroker, accountMode: _accountMode)?.IsFinancialStop != true)
        {
            next = _bridge.RotatedToBroker;
        }
        else
        {
            op = LocalPrefsStore.LoadOperationPrefs();
            // Only the first entry of the normalized list is used. A null LastBroker is normalized
            // as an empty string.
            var seqNext = BrokerSequence.Normalize(new[] { op.LastBroker ?? "" })
                .FirstOrDefault();
            // LastBroker is accepted only when it differs from the broker that just completed, so
            // the page never restarts the same broker.
            if (!string.IsNullOrWhiteSpace(seqNext)
                && !string.Equals(seqNext, completedBroker, StringComparison.OrdinalIgnoreCase))
            {
                // Sequência em andamento por outro caminho (ex.: auto-start) — respeita a meta.
                if (DailyTradingLimit.Read(seqNext, accountMode: _accountMode)?.IsFinancialStop != true)
                    next = seqNext;
            }
        }

        // This is the fallback when neither earlier source gave a broker. BrokerSequence.Next gets
        // the configured order, the completed broker, and a lookup of each broker's daily block
        // for today.
        next ??= BrokerSequence.Next(
            op.AutoBrokerRotationOrder, completedBroker,
            broker => DailyTradingLimit.Read(broker, accountMode: _accountMode));

        // No candidate is left, so the sequence is finished. The AI is disarmed and the completed
        // block's message, or a generic one, is shown. Returning true marks the case handled.
        if (next is null)
        {
            MotorSession.UserArmed = false;
            _aiOn = false;
            _liveSession = false;
            _liveTimer?.Stop();
            ApplyPowerUi();
            GateBar.Title = "Sequência concluída";
            GateBar.Message = completedBlock?.Message
                ?? "Todas as corretoras da rotação atingiram o limite diário.";
            GateBar.Severity = InfoBarSeverity.Informational;
            GateBar.IsOpen = true;
            return true;
        }

        return await StartNextBrokerAfterMetaAsync(next, completedBlock);
    }

    /// <summary>Liga a IA na corretora <paramref name="next"/> (rotação ou "Usar ..." do aviso de meta).</summary>
    private async Task<bool> StartNextBrokerAfterMetaAsync(string next, DailyTradingBlock? completedBlock)
    {
        // "iq_option" maps back to the page key "iq", and other keys are kept. The selection is
        // persisted and the UI refreshed before any start check, so the page shows the target
        // broker even when the start is refused below.
        _brokerFilter = next == "iq_option" ? "iq" : next;
        PersistBrokerSelection();
        SyncOperationPrefsForMotor();
        ApplyBrokerUi();
        LoadBrokerMenuIcon();
        PullLiveTrades();
        RebuildOpsTable();

        // Open trades on the target broker are recovered first. If they stay unresolved, an
        // informational banner is shown and the start continues anyway.
        if (!await RecoverResultsAsync(forceWhileArmed: true))
        {
            GateBar.Title = "Próxima corretora";
            GateBar.Message =
                $"Meta anterior ok. Trocando para {_brokerFilter.ToUpperInvariant()} — fechando OPEN antes de ligar.";
            GateBar.Severity = InfoBarSeverity.Informational;
            GateBar.IsOpen = true;
        }

        // Recheca meta diária na corretora da rotação antes de ligar.
        var nextLimit = DailyTradingLimit.Read(_brokerFilter, accountMode: _accountMode);
        // The target broker is already blocked today, so rotation continues with it as the
        // completed broker, skipping it.
        if (nextLimit?.IsFinancialStop == true)
        {
            // Same key mapping as in TryAutoRestartDeadMotor, applied to the new _brokerFilter.
            var dailyBroker = _brokerFilter switch
            {
                "iq" => "iq_option",
                "casatrader" => "casatrader",
                "quotex" => "quotex",
                "binomo" => "binomo",
                "pocket" or "pocketoption" => "pocketoption",
                _ => "bullex",
            };
            return await TryStartNextBrokerAfterMetaAsync(dailyBroker, nextLimit);
        }

        // A real account without plan permission, or without credits, ends rotation with the AI
        // disarmed. Returning true means "handled", not "started".
        if (_accountMode.Equals("real", StringComparison.OrdinalIgnoreCase)
            && (!AuthSession.RealAccountAllowed || AuthSession.SemCreditos))
        {
            GateBar.Title = AuthSession.RealAccountAllowed ? "Sem créditos" : "Conta REAL";
            GateBar.Message = AuthSession.RealAccountAllowed
                ? "Sem créditos a IA só opera na conta DEMO. Selecione DEMO ou compre um pacote de créditos."
                : "Próxima corretora exige REAL; plano não libera.";
            GateBar.Severity = InfoBarSeverity.Warning;
            GateBar.IsOpen = true;
            MotorSession.UserArmed = false;
            _aiOn = false;
            ApplyPowerUi();
            return true;
        }

        // The access check failed, so this returns false and the caller marks the day stopped for
        // the previous broker.
        if (!await EnsurePocketAccessAsync())
            return false;

        string r;
        try
        {
            var p = LocalPrefsStore.LoadOperationPrefs();
            // Outside the configured trading window, the AI is disarmed and the window text is
            // shown. This counts as handled.
            if (!IsWithinActiveTradingWindow(p, out var window))
            {
                GateBar.Title = "Fora do horário";
                GateBar.Message = window;
                GateBar.Severity = InfoBarSeverity.Warning;
                GateBar.IsOpen = true;
                MotorSession.UserArmed = false;
                _aiOn = false;
                ApplyPowerUi();
                return true;
            }

            r = _bridge.StartMotor(_brokerFilter, _accountMode);
        }
        catch (Exception ex)
        {
            // Exceptions from loading prefs or starting the engine become an "ERRO: " reply, so
            // they reach the failure banner below.
            r = "ERRO: " + ex.Message;
        }

        // The start counts as successful if the reply starts with "Start OK" or "Motor ja
        // rodando", or if the bridge reports the engine running whatever the reply says.
        var ok = r.StartsWith("Start OK", StringComparison.OrdinalIgnoreCase)
                 || r.StartsWith("Motor ja rodando", StringComparison.OrdinalIgnoreCase)
                 || _bridge.IsMotorRunning;
        _aiOn = ok;
        ApplyPowerUi();
        if (!ok)
        {
            GateBar.Title = "Rotação falhou";
            GateBar.Message = r;
            GateBar.Severity = InfoBarSeverity.Error;
            GateBar.IsOpen = true;
            MotorSession.UserArmed = false;
            _aiOn = false;
            ApplyPowerUi();
            return true;
        }

        // After a successful start, the AI is rearmed and the operations list and search are
        // cleared, so the table holds only the new broker's session.
        MotorSession.UserArmed = true;
        _ops.Clear();
        _opsFilter = string.Empty;
        if (OpsSearchBox is not null)
        {
            OpsSearchBox.Text = "";
            OpsSearchBox.PlaceholderText = "Buscar ativo";
        }

        _liveSession = true;
        // The session start is set two seconds before now. For example, a start at 1000 stores
        // 998.
        _sessionStartTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 2;
        // The open-keys set is emptied and marked unseeded, so StartLiveOpsFeed rebuilds it for
        // the new broker.
        _knownOpenKeys.Clear();
        _openKeysSeeded = false;
        StartLiveOpsFeed();
        RebuildOpsTable();
        GateBar.Title = "Rotação automática";
        GateBar.Message =
            $"Meta atingida na anterior. IA ligada em {_brokerFilter.ToUpperInvariant()}.";
        GateBar.Severity = InfoBarSeverity.Success;
        GateBar.IsOpen = true;
        return true;
    }

    private void SyncActiveSequenceBroker()
    {
        // Without an engine broker there is nothing to sync. There is also nothing to sync unless
        // a sequence is active, left a message, or a rotation target exists.
        if (_bridge.ActiveBroker is null && string.IsNullOrWhiteSpace(_bridge.RotatedToBroker))
            return;
        if (!_bridge.IsAutoSequenceActive
            && _bridge.SequenceMessage is null
            && string.IsNullOrWhiteSpace(_bridge.RotatedToBroker))
            return;

        // A rotation target wins over the active broker. "iq_option" becomes the page key "iq",
        // and the account mode is lowercased before comparing.
        var broker = _bridge.RotatedToBroker ?? _bridge.ActiveBroker!;
        var active = broker == "iq_option" ? "iq" : broker;
        var account = _bridge.ActiveAccount.ToLowerInvariant();
        // When the page already matches, it returns without clearing the table.
        if (_brokerFilter == active && _accountMode == account)
            return;

        _brokerFilter = active;
        _accountMode = account;
        // Switching brokers resets the operations list, the table signature, the session start and
        // the open keys, then rebuilds the table from the new broker's trades.
        _ops.Clear();
        _lastOpsSig = "";
        _sessionStartTs = 0;
        ApplyBrokerUi();
        LoadBrokerMenuIcon();
        PersistBrokerSelection();
        _knownOpenKeys.Clear();
        _openKeysSeeded = false;
        PullLiveTrades();
        RebuildOpsTable();
    }

    /// <summary>
    /// Timer de 1s: repinta os cronômetros das ops abertas. Se o resultado de alguma
    /// op mudou, reconstrói a tabela.
    /// </summary>
    private void RefreshOpenCountdownsOnly()
    {
        // Com os detalhes abertos, os traços de preço não são repintados.
        var detailsOverlaysOpen = FindDetailsOverlay() is not null;
        // Price-trace refreshers are skipped while the details overlay is open.
        if (!detailsOverlaysOpen)
        {
            foreach (var refresh in _priceTraceRefreshers)
                refresh();
        }

        var resultChanged = false;
        foreach (var op in _ops)
        {
            // A row whose source trade now maps to a new result gets that result. Its countdown is
            // recomputed only when the new result is OPEN, and the label update is skipped because
            // the table will be rebuilt.
            if (op.SourceTrade is not null)
            {
                var mapped = LiveTradesReader.MapResult(op.SourceTrade);
                if (mapped != op.Result)
                {
                    op.Result = mapped;
                    op.CountdownSec = mapped == "OPEN" ? OpenCountdown(op.SourceTrade) : null;
                    resultChanged = true;
                    continue;
                }
            }

            // Only OPEN rows that still have a countdown label are repainted.
            if (op.Result != "OPEN" || !_countdownLabels.TryGetValue(op.Key, out var label) || label is null)
                continue;
            if (op.SourceTrade is not null)
                op.CountdownSec = OpenCountdown(op.SourceTrade);
            // A null countdown reads as 0, giving "ESPERA 0:00", and a negative one shows
            // "FECHANDO...". For example, 125 gives 125/60 = 2 and 125%60 = 5, so the label reads
            // "ESPERA 2:05".
            var left = op.CountdownSec.GetValueOrDefault();
            label.Text = left < 0
                ? "FECHANDO..."
                : $"ESPERA {left / 60:0}:{left % 60:00}";
        }

        // Clearing _lastOpsSig forces a full rebuild. Otherwise only the details overlay's status
        // is synced.
        if (resultChanged)
        {
            _lastOpsSig = "";
            RebuildOpsTable();
        }
        else
        {
            SyncDetailsStatusFromTable();
        }
    }

    /// <summary>String de status no formato da tabela (ESPERA M:SS | WIN | LOSS | etc.).</summary>
    private static string DetailsStatusText(OpRow row)
    {
        // Non-OPEN rows return their result text unchanged. OPEN rows use the same formatting as
        // the table labels, so the overlay and the table agree.
        if (row.Result != "OPEN")
            return row.Result;
        var left = row.CountdownSec.GetValueOrDefault();
        return left < 0
            ? "FECHANDO..."
            : $"ESPERA {left / 60:0}:{left % 60:00}";
    }

    /// <summary>
    /// The overlay is looked for only among the direct Grid children of the page's root Grid. When
    /// the content is not a Grid, the result is null.
    /// </summary>
    private Grid? FindDetailsOverlay() =>
        Content is Grid root
            ? root.Children.OfType<Grid>()
                .FirstOrDefault(child => child.Tag as string == "TradeDetailsOverlay")
            : null;

    private static ScrollViewer? FindDetailsScroll(DependencyObject root)
    {
        // A depth-first search that matches by Tag or AutomationId and returns the first hit in
        // child order.
        if (root is ScrollViewer scroll
            && (string.Equals(scroll.Tag as string, "TradeDetailsScroll", StringComparison.Ordinal)
                || AutomationProperties.GetAutomationId(scroll) == "TradeDetailsScroll"))
        {
            return scroll;
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindDetailsScroll(VisualTreeHelper.GetChild(root, i));
            if (found is not null)
                return found;
        }

        return null;
    }

    private OpRow? FindDetailsRow()
    {
        // Lookups are tried in order: key, then order id above 0, then asset, time and side
        // together. Each later lookup runs only when the earlier ones find nothing.
        if (!string.IsNullOrEmpty(_openDetailsKey))
        {
            var byKey = _ops.FirstOrDefault(item => item.Key == _openDetailsKey);
            if (byKey is not null)
                return byKey;
        }

        if (_openDetailsOrderId is > 0)
        {
            var byOrder = _ops.FirstOrDefault(item =>
                item.SourceTrade?.OrderId == _openDetailsOrderId);
            if (byOrder is not null)
                return byOrder;
        }

        if (!string.IsNullOrEmpty(_openDetailsAsset) && !string.IsNullOrEmpty(_openDetailsTime))
        {
            return _ops.FirstOrDefault(item =>
                item.Asset == _openDetailsAsset
                && item.Time == _openDetailsTime
                && item.Side == _openDetailsSide);
        }

        return null;
    }

    private void RememberDetailsRow(OpRow row)
    {
        _openDetailsKey = row.Key;
        // The previous order id is kept when the row has none, so the order-id lookup stays
        // available.
        _openDetailsOrderId = row.SourceTrade?.OrderId is > 0 ? row.SourceTrade.OrderId : _openDetailsOrderId;
        _openDetailsAsset = row.Asset;
        _openDetailsTime = row.Time;
        _openDetailsSide = row.Side;
    }
}
