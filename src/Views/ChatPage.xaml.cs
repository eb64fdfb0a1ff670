/*
 * Runs a chat screen where text from the input box, or a quick-action button's tag, appears as a
 * right-aligned bubble, followed by a left-aligned placeholder bubble with pulsing dots while the
 * reply is fetched. ComandosIa.TentarAsync gets the first chance to answer. When it yields null,
 * the question goes to AskAsync along with a context string built from local preferences, history
 * and AssistenteWs memory, and the exchange is passed to AssistenteWs.Lembrar. The placeholder is
 * then rewritten in place with the cleaned reply and, on success, a panel of win rate, PnL and a
 * win/loss bar. The shared _busy flag drops new sends until the round ends, and while it is set
 * the send controls are disabled and a dash runs around the input border, with two
 * DispatcherTimers driving the dots and the dash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class ChatPage : Page
{
    /// <summary>
    /// One font instance shared by every text block this page builds in code.
    /// </summary>
    private static readonly FontFamily BodyFont = new("Bahnschrift");

    /// <summary>
    /// Set by the first sent message and never cleared, so the welcome view is swapped for the chat
    /// view only once.
    /// </summary>
    private bool _hasMessages;
    /// <summary>
    /// True from submission until the reply or error has been written; SubmitUserMessageAsync drops
    /// any submission made while it is set, and the border-dash tick only moves the dash while it
    /// is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Timer cycling dot opacities in the current placeholder bubble; null when no placeholder is
    /// animating.
    /// </summary>
    private DispatcherTimer? _thinkingTimer;
    private DispatcherTimer? _snakeTimer;
    /// <summary>
    /// Dots of the current placeholder; cleared by StopThinkingAnim, which also makes a late tick
    /// return without touching old dots.
    /// </summary>
    private Ellipse[]? _thinkingDots;
    /// <summary>
    /// Dash offset for the border path, lowered by 8 per tick and wrapped back to 0 after passing
    /// -900.
    /// </summary>
    private double _snakeOffset;

    public ChatPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Prepares the chat backend and the initial status texts; any exception is swallowed, so a
    /// failing service leaves the page with its XAML defaults.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            HandCursor.ApplyWhenLoaded(this);
            ChatGptClient.EnsureLoraChatServer();
            if (ChatStatusLine is not null)
            {
                ChatStatusLine.Text = ChatGptClient.ReadyStatusLine();
            }

            // Without an API key only the welcome subtitle changes; sending is not disabled here.
            if (WelcomeSubtitle is not null && !ChatGptClient.HasApiKey())
            {
                WelcomeSubtitle.Text = "Assistente temporariamente indisponível. Tente mais tarde ou fale com o suporte.";
            }

            // The border path starts invisible and is shown only while a reply is pending.
            HideRunner();
        }
        catch
        {
            // Falha silenciosa para não bloquear o app.
        }
    }

    /// <summary>
    /// Stops both timers so no tick keeps running after the page leaves the visual tree.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopThinkingAnim();
        StopRunner();
    }

    /// <summary>
    /// Sends the button's string Tag as if typed; buttons without a string Tag do nothing.
    /// Exceptions inside the async send are captured in the discarded task rather than reaching
    /// this catch, so reply errors are handled in SubmitUserMessageAsync.
    /// </summary>
    private void QuickAction_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button button && button.Tag is string tag)
            {
                _ = SubmitUserMessageAsync(tag);
            }
        }
        catch
        {
            // Envio indisponível.
        }
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _ = SubmitFromInputAsync();
        }
        catch
        {
            // Envio indisponível.
        }
    }

    /// <summary>
    /// Enter submits the input and is marked handled so the TextBox does not also process it; other
    /// keys return before Handled is touched.
    /// </summary>
    private void ChatInput_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        try
        {
            if (e.Key != VirtualKey.Enter)
            {
                return;
            }

            e.Handled = true;
            _ = SubmitFromInputAsync();
        }
        catch
        {
            // Tecla indisponível.
        }
    }

    /// <summary>
    /// Trims the input and ignores empty or whitespace-only text, so '   ' sends nothing. The box
    /// is cleared before the await.
    /// </summary>
    private async Task SubmitFromInputAsync()
    {
        string? text = ChatInput?.Text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (ChatInput is not null)
        {
            ChatInput.Text = string.Empty;
        }

        // ConfigureAwait(true) keeps the continuation on the UI thread, which the bubble and timer
        // updates after the await require.
        await SubmitUserMessageAsync(text).ConfigureAwait(true);
    }

    private async Task SubmitUserMessageAsync(string text)
    {
        // A submission during a pending reply is dropped, not queued.
        if (_busy)
        {
            return;
        }

        // The user bubble is added before the placeholder, so it sits above the placeholder in
        // MessagesPanel.
        EnsureConversationVisible();
        AppendBubble(text, isUser: true);

        _busy = true;
        SetSendBusy(true);
        StartRunner();
        Border thinking = AppendThinkingBubble();

        try
        {
            // Only a null result here falls through to the model call, so a non-null reply skips
            // the context build and is never passed to Lembrar.
            string? reply = await ComandosIa.TentarAsync(text).ConfigureAwait(true);
            if (reply is null)
            {
                // Context is the local key=value lines followed directly by the memory text, with
                // no separator added here.
                string context = BuildLocalContext() + AssistenteWs.MemoriaParaContexto();
                reply = AssistenteWs.Limpar(
                    await ChatGptClient.AskAsync(text, context).ConfigureAwait(true));
                AssistenteWs.Lembrar(text, reply);
            }

            // The dot timer is stopped before UpdateBubble removes the dot row it animates.
            StopThinkingAnim();
            UpdateBubble(thinking, reply, "EvteTo", withMetrics: true);
        }
        catch (Exception ex)
        {
            StopThinkingAnim();
            UpdateBubble(thinking, "Falha ao consultar a IA EvteTo: " + ex.Message, "EvteTo", withMetrics: false);
        }
        finally
        {
            // The finally block runs on both paths, so _busy is cleared, the dash is stopped and
            // hidden, and the controls are re-enabled even after an exception.
            _busy = false;
            StopRunner();
            HideRunner();
            SetSendBusy(false);
        }
    }

    /// <summary>
    /// Builds newline-joined key=value lines from the session, today's placard and the operation
    /// preferences; any exception yields an empty string, so the request still goes out with only
    /// the memory text. The :0.0 format uses the current culture, so a stop-loss of 5 reads
    /// stop_loss_pct=5.0, or 5,0 where the culture uses a comma separator.
    /// </summary>
    internal static string BuildLocalContext()
    {
        try
        {
            OpsHistoryStore.MergeFromLive(null);
            _ = OpsHistoryStore.ComputeStats("all", DateTime.Today);
            OperationPrefs prefs = LocalPrefsStore.LoadOperationPrefs();
            var lines = new List<string>
            {
                "email=" + (AuthSession.Email ?? "-"),
                "plano=" + (AuthSession.PlanDisplayName ?? AuthSession.PlanId ?? "-"),
                "modelo=EVTETO PRO",
                "placar_hoje_por_corretora_e_ativo=" + AssistenteWs.PlacarHoje(),
                $"stop_loss_pct={prefs.TradingStopLossPercent:0.0}",
                $"stop_gain_pct={prefs.TradingGoalPercent:0.0}",
                "stake_mode=" + prefs.StakeMode,
                $"fixed_stake_pct={prefs.FixedStakePercent:0.0}",
            };
            return string.Join("\n", lines);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Swaps the welcome scroller for the chat scroller on the first message; later calls return at
    /// once.
    /// </summary>
    private void EnsureConversationVisible()
    {
        if (_hasMessages)
        {
            return;
        }

        _hasMessages = true;
        if (WelcomeScroll is not null)
        {
            WelcomeScroll.Visibility = Visibility.Collapsed;
        }

        if (ChatScroll is not null)
        {
            ChatScroll.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Adds a left-aligned placeholder bubble (label, dots and a hidden empty text block), starts
    /// the dot timer and returns the Border so UpdateBubble can rewrite it in place.
    /// </summary>
    private Border AppendThinkingBubble()
    {
        // Stops any earlier dot timer first, so at most one placeholder animates and the new dots
        // array replaces the old one.
        StopThinkingAnim();

        var dotsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 2),
        };

        var dotBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 179, 92));
        _thinkingDots = new Ellipse[3];
        for (int i = 0; i < 3; i++)
        {
            var dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = dotBrush,
                Opacity = 0.25,
            };
            _thinkingDots[i] = dot;
            dotsRow.Children.Add(dot);
        }

        var inner = new StackPanel { Spacing = 6 };
        inner.Children.Add(new TextBlock
        {
            Text = "EvteTo",
            FontSize = 11,
            FontFamily = BodyFont,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 179, 92)),
        });
        inner.Children.Add(dotsRow);

        // Stored in the bubble's Tag; UpdateBubble's StackPanel path removes it together with the
        // dots and adds a fresh body.
        var thinkingText = new TextBlock
        {
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            FontFamily = BodyFont,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 237, 242, 251)),
            Visibility = Visibility.Collapsed,
        };
        inner.Children.Add(thinkingText);

        var bubble = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 10, 14, 10),
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
            Child = inner,
            Tag = thinkingText,
        };

        if (MessagesPanel is not null)
        {
            MessagesPanel.Children.Add(bubble);
        }

        // Captured by the tick lambda, so each placeholder keeps its own counter. Every 220 ms it
        // advances modulo the dot count and lights that dot at full opacity while the others dim
        // to 0.28: the first tick lights the second dot, then the third, then it wraps to the
        // first.
        int phase = 0;
        _thinkingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        _thinkingTimer.Tick += (_, _) =>
        {
            if (_thinkingDots is null)
            {
                return;
            }

            phase = (phase + 1) % _thinkingDots.Length;
            for (int i = 0; i < _thinkingDots.Length; i++)
            {
                _thinkingDots[i].Opacity = i == phase ? 1 : 0.28;
            }
        };
        _thinkingTimer.Start();

        ScrollToEnd();
        return bubble;
    }

    private void StopThinkingAnim()
    {
        if (_thinkingTimer is not null)
        {
            _thinkingTimer.Stop();
            _thinkingTimer = null;
        }

        _thinkingDots = null;
    }

    /// <summary>
    /// Builds a message bubble: user text goes right-aligned in a borderless box, assistant text
    /// goes left-aligned under a small label. Tag always holds the body TextBlock, which
    /// UpdateBubble uses for bubbles whose child is not a StackPanel.
    /// </summary>
    private Border AppendBubble(string text, bool isUser, string? assistantLabel = null)
    {
        var textBlock = new TextBlock
        {
            Text = text ?? string.Empty,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            FontFamily = BodyFont,
            Foreground = new SolidColorBrush(isUser
                ? Windows.UI.Color.FromArgb(255, 255, 255, 255)
                : Windows.UI.Color.FromArgb(255, 237, 242, 251)),
        };

        UIElement content = textBlock;
        if (!isUser)
        {
            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(assistantLabel) ? "EvteTo" : assistantLabel,
                FontSize = 11,
                FontFamily = BodyFont,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 179, 92)),
            });
            stack.Children.Add(textBlock);
            content = stack;
        }

        var bubble = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 10, 14, 10),
            MaxWidth = 560,
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = new SolidColorBrush(isUser
                ? Windows.UI.Color.FromArgb(255, 255, 122, 18)
                : Windows.UI.Color.FromArgb(24, 255, 255, 255)),
            BorderThickness = new Thickness(isUser ? 0 : 1),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
            Child = content,
            Tag = textBlock,
        };

        if (MessagesPanel is not null)
        {
            MessagesPanel.Children.Add(bubble);
        }

        ScrollToEnd();
        return bubble;
    }

    /// <summary>
    /// Rewrites a bubble's contents. For a labelled StackPanel bubble, every child after the label
    /// is removed, the label is optionally renamed, a metrics panel is inserted if requested and
    /// available, and a fresh body is added and stored in Tag. Other bubbles get the text in their
    /// Tag TextBlock, or in a TextBlock child as a last resort, and only the StackPanel path strips
    /// metric lines.
    /// </summary>
    private void UpdateBubble(Border bubble, string text, string? assistantLabel = null, bool withMetrics = false)
    {
        if (bubble.Child is StackPanel stack)
        {
            // Removes index 1 until one child remains, dropping a placeholder's dot row and hidden
            // text, or an older body, while the label at index 0 stays.
            while (stack.Children.Count > 1)
            {
                stack.Children.RemoveAt(1);
            }

            if (stack.Children.Count > 0 && stack.Children[0] is TextBlock label && !string.IsNullOrWhiteSpace(assistantLabel))
            {
                label.Text = assistantLabel;
            }

            // Metrics sit between label and body; when TryBuildMetricsVisual returns null, the
            // body follows the label directly.
            if (withMetrics && TryBuildMetricsVisual() is UIElement metrics)
            {
                stack.Children.Add(metrics);
            }

            var body = new TextBlock
            {
                Text = CleanAssistantText(text, stripMetricas: withMetrics),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.5,
                FontFamily = BodyFont,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 237, 242, 251)),
            };
            stack.Children.Add(body);
            bubble.Tag = body;
            return;
        }

        if (bubble.Tag is TextBlock textBlock)
        {
            textBlock.Text = CleanAssistantText(text);
            return;
        }

        if (bubble.Child is TextBlock plain)
        {
            plain.Text = CleanAssistantText(text);
        }
    }

    /// <summary>
    /// Removes every '**', trims, splits on '\n', trims each line and drops blank ones, optionally
    /// removes a metrics block, then keeps the first 14 lines. For example, 'Oi **ok**\n\n  tudo  '
    /// becomes 'Oi ok\ntudo', and '\r' endings vanish in the per-line trim.
    /// </summary>
    private static string CleanAssistantText(string text, bool stripMetricas = false)
    {
        string clean = (text ?? string.Empty).Replace("**", string.Empty).Trim();
        if (clean.Length == 0)
        {
            return string.Empty;
        }

        var lines = clean.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (stripMetricas)
        {
            var filtered = new List<string>();
            // A line starting with 'metricas:' or 'métricas:' in any letter case is dropped and
            // starts skipping. Following lines starting with '-', '•', 'wr:', 'w/l:', 'pnl:',
            // 'stop' or 'stake:' are dropped, and the first other line ends skipping and is kept.
            // For example, Resumo / Métricas: / - WR: 60% / PnL: +3 / Siga o plano leaves Resumo /
            // Siga o plano.
            bool skippingMetricas = false;
            foreach (string line in lines)
            {
                string lower = line.ToLowerInvariant();
                bool metricasHeader = lower == "metricas:" || lower == "métricas:" || lower.StartsWith("metricas:", StringComparison.Ordinal) || lower.StartsWith("métricas:", StringComparison.Ordinal);
                if (metricasHeader)
                {
                    skippingMetricas = true;
                    continue;
                }

                if (skippingMetricas)
                {
                    bool bullet = line.StartsWith('-') || line.StartsWith('•') || lower.StartsWith("wr:") || lower.StartsWith("w/l:")
                        || lower.StartsWith("pnl:") || lower.StartsWith("stop") || lower.StartsWith("stake:");
                    if (!bullet)
                    {
                        skippingMetricas = false;
                    }
                    else
                    {
                        continue;
                    }
                }

                filtered.Add(line);
            }

            lines = filtered;
        }

        // The 14-line cap counts lines after blank and metric lines are removed.
        return string.Join("\n", lines.Take(14));
    }

    /// <summary>
    /// Builds chips, a proportional win/loss bar and a preferences line from the overall stats; any
    /// exception returns null, so the reply still shows without the panel.
    /// </summary>
    private UIElement? TryBuildMetricsVisual()
    {
        try
        {
            OpsHistoryStore.MergeFromLive(null);
            BrokerDayStats stats = OpsHistoryStore.ComputeStats("all");
            // Negative counts are clamped to zero before they size the bar columns and fill the
            // chip.
            int wins = Math.Max(0, stats.Wins);
            int losses = Math.Max(0, stats.Losses);
            double winRate = stats.WinRate;
            double pnl = stats.Pnl;
            OperationPrefs prefs = LocalPrefsStore.LoadOperationPrefs();

            var panel = new StackPanel { Spacing = 10, Margin = new Thickness(0, 2, 0, 6) };

            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            chips.Children.Add(MakeMetricChip($"WR {winRate:0.0}%", Windows.UI.Color.FromArgb(255, 255, 122, 0)));
            // A plus sign is added only for non-negative PnL, since negatives already carry a
            // minus: 2.5 shows PNL +2.50, -1 shows PNL -1.00, and 0 shows PNL +0.00 with the
            // positive color.
            chips.Children.Add(MakeMetricChip($"PNL {(pnl >= 0 ? "+" : "")}{pnl:0.00}",
                pnl >= 0
                    ? Windows.UI.Color.FromArgb(255, 46, 196, 122)
                    : Windows.UI.Color.FromArgb(255, 226, 90, 90)));
            chips.Children.Add(MakeMetricChip($"{wins}W / {losses}L", Windows.UI.Color.FromArgb(255, 140, 149, 170)));
            panel.Children.Add(chips);

            var barHost = new Grid { Height = 8 };
            // Star widths split the bar in proportion to the counts, so 3 wins and 1 loss give 3*
            // and 1* and the win part fills three quarters. The 0.001 floor keeps a zero count's
            // column positive but near zero width.
            barHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(wins, 0.001), GridUnitType.Star) });
            barHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(losses, 0.001), GridUnitType.Star) });
            var winBar = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 46, 196, 122)),
                CornerRadius = new CornerRadius(4, 0, 0, 4),
            };
            var lossBar = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 90, 90)),
                CornerRadius = new CornerRadius(0, 4, 4, 0),
            };
            Grid.SetColumn(winBar, 0);
            Grid.SetColumn(lossBar, 1);
            // A side with no trades gets no border, so 4 wins and 0 losses fill the width with the
            // win part alone.
            if (wins > 0)
            {
                barHost.Children.Add(winBar);
            }

            if (losses > 0)
            {
                barHost.Children.Add(lossBar);
            }

            // With no trades, a single neutral bar spans both columns so the bar is not empty.
            if (wins == 0 && losses == 0)
            {
                var neutral = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 140, 149, 170)),
                    CornerRadius = new CornerRadius(4),
                };
                Grid.SetColumnSpan(neutral, 2);
                barHost.Children.Add(neutral);
            }

            panel.Children.Add(barHost);

            panel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 7, 10, 7),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(20, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
                Child = new TextBlock
                {
                    Text = $"Stop {prefs.TradingStopLossPercent:0.0}%  ·  Meta {prefs.TradingGoalPercent:0.0}%  ·  Stake {prefs.StakeMode} {prefs.FixedStakePercent:0.0}%",
                    FontSize = 11.5,
                    FontFamily = BodyFont,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 149, 170)),
                    TextWrapping = TextWrapping.Wrap,
                },
            });

            return panel;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the accent's RGB with fixed lower alphas for fill and border and the full accent for
    /// the text, so one color yields a tinted chip; the accent's own alpha reaches only the text.
    /// </summary>
    private static Border MakeMetricChip(string text, Windows.UI.Color accent)
    {
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 5, 10, 5),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(34, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(102, accent.R, accent.G, accent.B)),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontFamily = BodyFont,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(accent),
            },
        };
    }

    /// <summary>
    /// Forces a layout pass first so ScrollableHeight includes the bubble just added, then scrolls
    /// to that height; failures are ignored.
    /// </summary>
    private void ScrollToEnd()
    {
        if (ChatScroll is null)
        {
            return;
        }

        try
        {
            ChatScroll.UpdateLayout();
            ChatScroll.ChangeView(null, ChatScroll.ScrollableHeight, null);
        }
        catch
        {
            // Scroll indisponível neste layout.
        }
    }

    /// <summary>
    /// The border path is sized from the input shell, so it is rebuilt on every resize.
    /// </summary>
    private void InputShell_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RebuildSnakePath();
    }

    /// <summary>
    /// With true, disables and dims the send button and disables the input; with false, restores
    /// them. Each control is skipped when absent.
    /// </summary>
    private void SetSendBusy(bool busy)
    {
        if (SendButton is not null)
        {
            SendButton.IsEnabled = !busy;
            SendButton.Opacity = busy ? 0.45 : 1;
            ToolTipService.SetToolTip(SendButton, busy ? "Aguardando resposta…" : "Enviar");
        }

        if (SendIcon is not null)
        {
            SendIcon.Glyph = busy ? "\uE71A" : "\uE724";
        }

        if (ChatInput is not null)
        {
            ChatInput.IsEnabled = !busy;
        }
    }

    private void HideRunner()
    {
        if (SnakePath is not null)
        {
            SnakePath.Opacity = 0;
        }
    }

    /// <summary>
    /// Rebuilds the path for the current size, shows it and resets the offset; a timer that is
    /// already running is reused rather than duplicated.
    /// </summary>
    private void StartRunner()
    {
        RebuildSnakePath();
        if (SnakePath is not null)
        {
            SnakePath.Opacity = 1;
            SnakePath.StrokeDashOffset = 0;
        }

        _snakeOffset = 0;
        if (_snakeTimer is not null)
        {
            return;
        }

        // Each roughly 16 ms tick moves the dash 8 units; tick 112 reaches -896, and tick 113
        // reaches -904, which is past -900, so the offset resets to 0.
        _snakeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _snakeTimer.Tick += (_, _) =>
        {
            if (!_busy || SnakePath is null)
            {
                return;
            }

            _snakeOffset -= 8;
            if (_snakeOffset < -900)
            {
                _snakeOffset = 0;
            }

            SnakePath.StrokeDashOffset = _snakeOffset;
        };
        _snakeTimer.Start();
    }

    /// <summary>
    /// Leaves the path's opacity and offset as they are; HideRunner hides it separately.
    /// </summary>
    private void StopRunner()
    {
        if (_snakeTimer is not null)
        {
            _snakeTimer.Stop();
            _snakeTimer = null;
        }
    }

    /// <summary>
    /// Traces a closed rounded rectangle inset 1.1 from the shell edges with 16-unit corners,
    /// running clockwise from just after the top-left corner, and sets a dash pattern of one
    /// 40-unit dash per lap.
    /// </summary>
    private void RebuildSnakePath()
    {
        if (SnakePath is null || InputShell is null)
        {
            return;
        }

        double width = InputShell.ActualWidth;
        double height = InputShell.ActualHeight;
        // A shell under 8 in either dimension, including 0×0 before the first layout, keeps the
        // previous geometry.
        if (width < 8 || height < 8)
        {
            return;
        }

        double inset = 1.1;
        double left = inset;
        double top = inset;
        double right = width - inset;
        double bottom = height - inset;
        double radius = 16;

        var geometry = new PathGeometry();
        var figure = new PathFigure { StartPoint = new Windows.Foundation.Point(left + radius, top), IsClosed = true };
        figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(right - radius, top) });
        figure.Segments.Add(new ArcSegment
        {
            Point = new Windows.Foundation.Point(right, top + radius),
            Size = new Windows.Foundation.Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = false,
        });
        figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(right, bottom - radius) });
        figure.Segments.Add(new ArcSegment
        {
            Point = new Windows.Foundation.Point(right - radius, bottom),
            Size = new Windows.Foundation.Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = false,
        });
        figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(left + radius, bottom) });
        figure.Segments.Add(new ArcSegment
        {
            Point = new Windows.Foundation.Point(left, bottom - radius),
            Size = new Windows.Foundation.Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = false,
        });
        figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(left, top + radius) });
        figure.Segments.Add(new ArcSegment
        {
            Point = new Windows.Foundation.Point(left + radius, top),
            Size = new Windows.Foundation.Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = false,
        });

        geometry.Figures.Add(figure);
        SnakePath.Data = geometry;

        // The perimeter uses straight box edges and ignores the shorter corner arcs. For a 300×48
        // shell it is 2*(297.8+45.8)=687.2, so the gap is 647.2, with 120 as a floor for small
        // shells.
        double perimeter = 2 * ((right - left) + (bottom - top));
        double dash = 40;
        double gap = Math.Max(120, perimeter - dash);
        SnakePath.StrokeDashArray = new DoubleCollection { dash, gap };
    }
}
