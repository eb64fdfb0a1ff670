/*
 * Reads today's operations from the history store, turns each trade into a display row with a
 * hit-chance label, and redraws the operations table from the shared _ops list. PullLiveTrades
 * refills _ops and, while the AI is on in a live session, tracks open order keys in _knownOpenKeys
 * so that each new entry and each close is spoken once. RebuildOpsTable filters _ops, clears
 * _countdownLabels and rebuilds the rows, then calls SyncDetailsStatusFromTable so an open details
 * overlay shows the same status text as its table row. The remaining helpers build spoken text,
 * refresh the balance strip, write broker and account-mode prefs for the engine, and check the
 * active trading hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage : Page
{
    /// <summary>
    /// Depth-first, pre-order search: the root itself is tested first, then each child subtree in
    /// order, and the first element of type T whose Tag is a string equal (ordinal) to tag is
    /// returned. A non-string Tag never matches, and null comes back when nothing matches.
    /// </summary>
    private static T? FindTagged<T>(DependencyObject root, string tag) where T : FrameworkElement
    {
        if (root is T fe && string.Equals(fe.Tag as string, tag, StringComparison.Ordinal))
        {
            return fe;
        }
        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var found = FindTagged<T>(VisualTreeHelper.GetChild(root, i), tag);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>Painel de detalhes: rótulo e cor do status sempre iguais à linha da ordem.</summary>
    private void SyncDetailsStatusFromTable()
    {
        var host = FindDetailsOverlay();
        if (host is null)
        {
            return;
        }
        var row = FindDetailsRow();
        if (row is null)
        {
            return;
        }
        // Re-derives Result from the source trade instead of trusting the cached row value, so the
        // overlay never shows an outcome older than the trade data; only OPEN trades keep a
        // countdown.
        if (row.SourceTrade is not null)
        {
            row.Result = LiveTradesReader.MapResult(row.SourceTrade);
            row.CountdownSec = row.Result == "OPEN" ? OpenCountdown(row.SourceTrade) : null;
        }
        RememberDetailsRow(row);
        var status = DetailsStatusText(row);
        // A non-blank countdown label from the table row wins over the computed text, so the
        // overlay and the row read identically. RebuildOpsTable clears this map and rebuilds the
        // rows before calling here.
        if (_countdownLabels.TryGetValue(row.Key, out var tableLabel) &&
            !string.IsNullOrWhiteSpace(tableLabel.Text))
        {
            status = tableLabel.Text;
        }
        var statusEl = FindTagged<TextBlock>(host, "TradeDetailsStatus");
        if (statusEl is not null)
        {
            statusEl.Text = status;
            // Only WIN, LOSS and EMPATE have their own colours; OPEN and any other value take the
            // fallback colour.
            var c = row.Result switch
            {
                "WIN"   => Windows.UI.Color.FromArgb(255, 0x7A, 0xC9, 0x9B),
                "LOSS"  => Windows.UI.Color.FromArgb(255, 0xE4, 0x88, 0x88),
                "EMPATE" => Windows.UI.Color.FromArgb(255, 0xC3, 0xC8, 0xD2),
                _        => Windows.UI.Color.FromArgb(255, 0xFF, 0xB3, 0x5C),
            };
            statusEl.Foreground = new SolidColorBrush(c);
        }

        // Enquanto aberta, não deixar o stat antigo no painel quando a tabela já atualizou.
        if (row.Result != "OPEN")
        {
            // Clearing the signature forces RefreshOpenTradeDetails to rebuild the content even if
            // key, result and P&L look unchanged.
            _openDetailsRenderSig = null;
            RefreshOpenTradeDetails();
        }
    }

    /// <summary>
    /// Rebuilds the overlay body only when the row's render signature changes, keeping the user's
    /// scroll position across rebuilds.
    /// </summary>
    private void RefreshOpenTradeDetails()
    {

        var host = FindDetailsOverlay();
        if (host is null)
        {
            return;
        }
        // If the overlay's scroll viewer cannot be found now, the one remembered from an earlier
        // call is reused.
        _openDetailsScroll = FindDetailsScroll(host) ?? _openDetailsScroll;
        if (_openDetailsScroll is null)
        {
            return;
        }
        var row = FindDetailsRow();
        if (row is null)
        {
            return;
        }
        if (row.SourceTrade is not null)
        {
            row.Result = LiveTradesReader.MapResult(row.SourceTrade);
            row.CountdownSec = row.Result == "OPEN" ? OpenCountdown(row.SourceTrade) : null;
        }
        RememberDetailsRow(row);
        // Example: key "oid:42", result WIN, Resultado 1.50 gives "oid:42:WIN:1.5", because
        // "0.####" drops trailing zeros. The countdown is not part of the signature, so a ticking
        // open trade does not rebuild the panel every second.
        var sig = $"{row.Key}:{row.Result}:{(row.SourceTrade?.Resultado ?? 0):0.####}";
        if (string.Equals(sig, _openDetailsRenderSig, StringComparison.Ordinal))
        {
            return;
        }
        _openDetailsRenderSig = sig;
        try
        {
            // The offset is read before the content is swapped, because the new content starts
            // scrolled to the top.
            var scrollTop = _openDetailsScroll.VerticalOffset;
            _openDetailsScroll.Content = BuildTradeDetails(row);
            // Layout runs before ChangeView so the new content has its full height; otherwise
            // restoring the offset could be clamped. Offsets of 0.5 or less are treated as already
            // at the top.
            _openDetailsScroll.UpdateLayout();
            if (scrollTop > 0.5)
            {
                _openDetailsScroll.ChangeView(null, scrollTop, null, disableAnimation: true);
            }
        }
        catch
        {
            // Resetting the signature makes the next call try the rebuild again instead of
            // skipping it as already drawn.
            _openDetailsRenderSig = null;
        }
    }

    /// <summary>
    /// Forgets every piece of remembered details state (key, signature, scroll viewer, order id,
    /// asset, time, side) before removing the overlay, then restarts the brain timer only while the
    /// AI is on.
    /// </summary>
    private void CloseTradeDetails(Grid host, Grid overlay)
    {
        _openDetailsKey = null;
        _openDetailsRenderSig = null;
        _openDetailsScroll = null;
        _openDetailsOrderId = null;
        _openDetailsAsset = null;
        _openDetailsTime = null;
        _openDetailsSide = null;
        host.Children.Remove(overlay);
        if (_aiOn)
        {
            StartBrainTimer();
        }
    }

    private void PullLiveTrades()
    {
        // Live trades are merged into the history store first, so the read below already includes
        // them.
        OpsHistoryStore.MergeFromLive(_brokerFilter);
        _displayOpsDay = DateTime.Today; // lista de hoje (histórico de outros dias: Relatórios)
        var trades = OpsHistoryStore.ReadAll(_brokerFilter, _displayOpsDay).ToList();
        var mapped = new List<OpRow>(trades.Count);
        foreach (var t in trades)
        {
            // Row identity: a positive order id gives "oid:42"; otherwise the decision id;
            // otherwise "ts:asset:dir". This key drives hidden-row checks, _knownOpenKeys and the
            // countdown label map.
            var key = t.OrderId is > 0 ? $"oid:{t.OrderId}" : (t.DecisionId ?? $"{t.Ts}:{t.Ativo}:{t.Dir}");
            var result = LiveTradesReader.MapResult(t);
            // Side is normalised to CALL or PUT, and any other or missing direction is shown as
            // CALL. Conf and ConfLabel are placeholders filled in after sorting; SortTs truncates
            // Ts to whole units.
            mapped.Add(new OpRow
            {
                Key = key,
                Asset = LiveTradesReader.FormatAsset(t.Ativo),
                Side = (t.Dir ?? "").Trim().ToUpperInvariant() is "CALL" or "PUT" ? (t.Dir ?? "").Trim().ToUpperInvariant() : "CALL",
                Entrada = LiveTradesReader.FormatStake(t.Stake),
                Time = LiveTradesReader.FormatTime(t.Time),
                Conf = 0,
                ConfLabel = "",
                Result = result,
                CountdownSec = result == "OPEN" ? OpenCountdown(t) : null,
                SourceTrade = t,
                SortTs = (long)(t.Ts ?? 0),
                EntryCandles = t.EntryCandles,
                DirectionProbabilities = t.DirectionProbabilities,
                LiveAlignment = t.LiveAlignment,
                Support = t.Support,
                DecisionMode = t.DecisionMode,
                Id = t.OrderId,
                State = t.Status ?? "",
                RealPnl = t.Resultado,
            });
        }

        // Posição aberta (ordem_execucao.json) no topo, igual ao app Análise.
        mapped = mapped.OrderByDescending(r => r.Result == "OPEN").ThenByDescending(r => r.SortTs).ToList();

        // "Conf." vira a % de chance de ACERTO: PDir da própria entrada, ou a Confiança.
        double? Pct(double? en) => en is > 0.005 && double.IsFinite(en.Value) ? (en.Value <= 1 ? en.Value * 100 : en.Value) : null;
        // Pct returns null for null, non-finite or values up to 0.005; values up to 1 are
        // fractions and are multiplied by 100, larger ones are taken as percentages. Example: PDir
        // 0.637 gives 63.7, rounded to 64 and labelled "64%". PDir 0 falls back to Confidence;
        // with neither, Conf is 0 and the label is "—". Results are clamped to 1–99.
        foreach (var row in mapped)
        {
            var p = Pct(row.SourceTrade?.PDir) ?? Pct(row.SourceTrade?.Confidence);
            row.Conf = p is null ? 0 : (int)Math.Clamp(Math.Round(p.Value), 1, 99);
            row.ConfLabel = p is null ? "—" : $"{row.Conf}%";
        }
        // _ops is refilled in place rather than replaced, so anything holding the list sees the
        // new rows.
        _ops.Clear();
        _ops.AddRange(mapped);
        if (_aiOn && _liveSession)
        {
            // On the first live read, trades already open are recorded silently, so starting the
            // AI does not announce old positions.
            if (!_openKeysSeeded)
            {
                // Primeira leitura: registra as abertas existentes sem narrar nomes.
                foreach (var row in mapped)
                {
                    if (row.Result == "OPEN")
                    {
                        _knownOpenKeys.Add(row.Key);
                    }
                }
                _openKeysSeeded = true;
            }
            else
            {
                var anyNew = false;
                foreach (var row in mapped)
                {
                    if (row.Result != "OPEN")
                    {
                        continue;
                    }
                    // HashSet.Add returns true only for a key not seen before, so each entry is
                    // spoken once.
                    if (_knownOpenKeys.Add(row.Key))
                    {
                        anyNew = true;
                        VozIa.Falar(TextoEntrada(row));
                    }
                }
                // A known key whose row is now WIN, LOSS or EMPATE has just closed, and its result
                // is spoken.
                foreach (var key in _knownOpenKeys)
                {
                    var closed = mapped.FirstOrDefault(r => r.Key == key && r.Result is "WIN" or "LOSS" or "EMPATE");
                    if (closed is { } c && c.Key == key)
                    {
                        VozIa.Falar(TextoResultado(c));
                    }
                }
                // Keys that are no longer open are dropped here, so a closed trade is never
                // announced again on the next poll.
                _knownOpenKeys.RemoveWhere(
                    key => !mapped.Any(r => r.Key == key && r.Result == "OPEN"));
                if (anyNew)
                {
                    TriggerDecisionPulse();
                }
                // The signal light stays held while at least one tracked position is open; outside
                // a live AI session it is always released.
                _signalLightHold = _knownOpenKeys.Count > 0;
            }
        }
        else
        {
            _signalLightHold = false;
        }
        RefreshAccountStrip();
    }

    /// <summary>Contexto injetado na conversa do assistente.</summary>
    internal static string ContextoConversa()
    {
        // The chat context is the assistant's local context with one extra line carrying the
        // spoken broker name.
        var broker = LocalPrefsStore.LoadOperationPrefs().LastBroker ?? "";
        return ChatPage.BuildLocalContext() + "\ncorretora=" + NomeCorretoraFalado(broker);
    }

    /// <summary>
    /// Unknown broker ids come back lowercased as given, and null comes back as an empty string.
    /// </summary>
    internal static string NomeCorretoraFalado(string? b)
    {
        var low = (b ?? "").ToLowerInvariant();
        return low switch
        {
            "iq" or "iq_option" => "IQ Option",
            "bullex" => "Bullex",
            "casatrader" => "Casa Trader",
            "binomo" => "Binomo",
            "quotex" => "Quotex",
            "pocket" or "pocketoption" => "Pocket Option",
            _ => low,
        };
    }

    /// <summary>Saudação de voz quando o operador liga IA Trader (saldo + tipo de conta).</summary>
    private async Task SaudarAsync()
    {
        double? saldo = null;
        // Polls the balance up to 20 times, one second apart, and accepts only a positive value.
        // If none arrives, the greeting leaves out the balance sentence.
        for (var i = 0; i < 20 && saldo is null; i++)
        {
            if (LiveTradesReader.TryReadAccountBalance(_brokerFilter, out var b) && b > 0)
            {
                saldo = b;
                break;
            }
            await Task.Delay(1000);
        }
        var modo = string.Equals(_accountMode, "REAL", StringComparison.OrdinalIgnoreCase) ? "conta real" : "conta demo";
        var msg = $"{VozIa.Saudacao()}! Eu sou a IA do EvteTo. ";
        if (saldo is { } s)
        {
            // Whole amounts drop their cents: under a comma-decimal culture "1.250,00 reais"
            // becomes "1.250 reais".
            msg += $"O seu saldo na {modo} da {NomeCorretoraFalado(_brokerFilter)} é de {s:N2} reais. ".Replace(",00 reais", " reais");
        }
        msg += "Já estou analisando o mercado e aviso você a cada entrada. ";
        // The hint on how to talk to the AI is added only while voice conversation is off.
        if (!ConversaVoz.Ativa)
        {
            msg += "Para conversar comigo, ligue Falar com a IA em Configurações e me chame de EvteTo.";
        }
        VozIa.Falar(msg);
    }

    // Nome falado de cada moeda, para "euro contra o dólar neozelandês": a mesma tabela do Assistente.
    private static Dictionary<string, string> NomeMoeda => AssistenteWs.NomeFalado;

    private static string AtivoFalado(string? asset)
    {
        // Strips an OTC suffix (any case, with leading spaces or hyphens) and then the slash.
        // Example: "EUR/NZD-OTC" becomes "EURNZD", which is read as two three-letter codes.
        var limpo = Regex.Replace(asset ?? "", @"(?i)[\s-]*otc", "").Trim();
        var m = Regex.Match(limpo.Replace("/", ""), @"^([A-Z]{3})([A-Z]{3})$");
        // Only an exact six uppercase letters with both codes in the name table is spoken as "x
        // contra o y"; anything else is returned as cleaned text with its slash kept.
        if (m.Success && NomeMoeda.TryGetValue(m.Groups[1].Value, out var a) && NomeMoeda.TryGetValue(m.Groups[2].Value, out var b))
        {
            return a + " contra o " + b;
        }
        return limpo;
    }

    /// <summary>Texto falado quando uma entrada abre.</summary>
    private static string TextoEntrada(OpRow r)
    {
        var dir = r.Side.Equals("PUT", StringComparison.OrdinalIgnoreCase) ? "PUT, para baixo" : "CALL, para cima";
        // A missing expiry is read as one minute, and the plural "s" is added only above one.
        var exp = r.SourceTrade?.ExpMin ?? 1;
        var minutos = $"{exp} minuto{(exp > 1 ? "s" : "")}";
        var fala = $"Entrei {dir}, no {AtivoFalado(r.Asset)}, por {minutos}.";
        var motivo = r.SourceTrade?.MotivoIa;
        if (!string.IsNullOrWhiteSpace(motivo))
        {
            // Paragraph breaks in the AI's reason are flattened to spaces so the sentence can be
            // read aloud in one piece.
            var narrativa = BuildAiNarrative(motivo, r.Side).Replace("\n\n", " ").Trim();
            if (!string.IsNullOrWhiteSpace(narrativa))
            {
                fala += " " + narrativa;
            }
        }
        return fala;
    }

    /// <summary>
    /// Only WIN and LOSS have their own wording; any other result is read as a tie.
    /// </summary>
    private static string TextoResultado(OpRow r) => r.Result switch
    {
        "WIN" => $"A entrada no {AtivoFalado(r.Asset)} fechou no lucro.",
        "LOSS" => $"A entrada no {AtivoFalado(r.Asset)} não deu certo dessa vez. Sigo analisando.",
        _ => $"A entrada no {AtivoFalado(r.Asset)} empatou.",
    };

    private void RefreshAccountStrip()
    {
        // Returns early until both strip controls exist.
        if (AccountBalanceText is null || DayPnlText is null)
        {
            return;
        }

        // Com a IA desligada, o saldo aparece zerado.
        AccountBalanceText.Text = LiveTradesReader.FormatMoney(_aiOn && LiveTradesReader.TryReadAccountBalance(_brokerFilter, out var balance) ? balance : 0);

        // The day P&L comes from the store's visible stats for today and this broker, independent
        // of the table's current filter.
        var stats = OpsHistoryStore.ComputeVisibleStats(_brokerFilter, DateTime.Today);
        var pnl = stats.Pnl;
        DayPnlText.Text = LiveTradesReader.FormatSignedMoney(pnl);

        var pos = Windows.UI.Color.FromArgb(255, 0x7A, 0xC9, 0x9B);
        var neg = Windows.UI.Color.FromArgb(255, 0xE4, 0x88, 0x88);
        var muted = Windows.UI.Color.FromArgb(255, 0xA1, 0xA1, 0xAA);
        // A band of ±0.004 counts as zero and is shown muted. For example, -0.003 is grey and
        // -0.01 is red.
        DayPnlText.Foreground = new SolidColorBrush(pnl > 0.004 ? pos : (pnl < -0.004 ? neg : muted));
    }

    /// <summary>Alinha corretora e tipo de conta com o motor (por ordem do broker).</summary>
    private void SyncOperationPrefsForMotor()
    {
        try
        {
            var op = LocalPrefsStore.LoadOperationPrefs();

            // Corretora selecionada na Operação == corretora das operações + credenciais.
            // Unknown filters fall back to iq_option.
            op.LastBroker = _brokerFilter switch
            {
                "iq" => "iq_option",
                "bullex" => "bullex",
                "casatrader" => "casatrader",
                "quotex" => "quotex",
                "binomo" => "binomo",
                "pocket" or "pocketoption" => "pocketoption",
                _ => "iq_option",
            };
            // Ordem de rodízio: a corretora escolhida vem PRIMEIRO, de cara.
            if (!op.AutoBrokerRotationEnabled || string.Equals(op.AutoBrokerRotationMode, "manual", StringComparison.OrdinalIgnoreCase))
            {
                // Unless automatic rotation is on in a non-manual mode, the chosen broker is moved
                // to the front of the rotation order. Its old entries are removed first, and for
                // iq_option the aliases "iq" and "iqoption" are removed too. Example:
                // ["bullex","iq","quotex"] becomes ["iq_option","bullex","quotex"].
                var order = op.AutoBrokerRotationOrder ?? new List<string>();
                order.RemoveAll(x => string.Equals(x, op.LastBroker, StringComparison.OrdinalIgnoreCase)
                                    || (op.LastBroker == "iq_option" && (x == "iq" || x == "iqoption")));
                order.Insert(0, op.LastBroker);
                op.AutoBrokerRotationOrder = order;
            }
            LocalPrefsStore.SaveOperationPrefs(op);

            // Prefs are reloaded before the broker and mode are written, so other saved fields are
            // kept. Any mode other than "real" is stored as DEMO.
            _prefs = LocalPrefsStore.LoadPrefs();
            _prefs.Broker = _brokerFilter;
            // O modo que aparece na tela (_accountMode) é o que o rastro e a voz dizem; o motor tem que obedecer igual.
            _prefs.AccountMode = _accountMode.Equals("real", StringComparison.OrdinalIgnoreCase) ? "REAL" : "DEMO";
            LocalPrefsStore.SavePrefs(_prefs);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Espelha o bloqueio de horário: se Configurações ativou só algumas faixas,
    /// fora delas devolve false com a mensagem das faixas ativas.
    /// </summary>
    private static bool IsWithinActiveTradingWindow(OperationPrefs op, out string message)
    {
        message = "";
        try
        {
            var ranges = (op.TradingTimeRanges ?? new List<TradingTimeRange>())
                .Where(r => r.Active).ToList();
            // With no active ranges, trading is unrestricted.
            if (ranges.Count == 0)
            {
                return true;
            }
            var now = DateTime.Now.TimeOfDay;
            foreach (var r in ranges)
            {
                // Ranges whose start or end cannot be parsed are skipped for the check but still
                // appear in the message below.
                if (!TryParseHm(r.Start, out var s) || !TryParseHm(r.End, out var e))
                {
                    continue;
                }
                // Bounds are inclusive, and a range whose end is before its start wraps past
                // midnight. Example: 22:00–02:00 accepts 23:30 (at or after the start) and 01:00
                // (at or before the end).
                bool inside = e >= s ? (now >= s && now <= e) : (now >= s || now <= e);
                if (inside)
                {
                    return true;
                }
            }
            var lista = string.Join(", ", ranges.Select(r => $"{r.Label} {r.Start}-{r.End}"));
            message = "Agora está fora das faixas ativas em Configurações (" + lista + "). Ajuste o horário ou ative outra faixa.";
            return false;
        }
        catch
        {
            // Any failure while checking is treated as inside the window, so trading is not
            // blocked.
            return true;
        }
    }

    private static bool TryParseHm(string? text, out TimeSpan ts)
    {
        ts = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Exact "hh:mm" needs two-digit hours, so "9:30" fails the first parse and is read by the
        // general TimeSpan parser instead.
        return TimeSpan.TryParseExact(text.Trim(), @"hh\:mm", null, out ts)
               || TimeSpan.TryParse(text.Trim(), out ts);
    }

    /// <summary>
    /// Tela nova a cada leitura — zero memento de "já desenhei", pra não ter como
    /// ficar defasada em relação à tabela.
    /// </summary>
    private void RebuildOpsTable()
    {
        // The refreshers and countdown labels belong to the rows being discarded, so they are
        // cleared together with the table's children.
        _priceTraceRefreshers.Clear();
        _countdownLabels.Clear();
        OpsTable.Children.Clear();
        // Open rows are always shown, even if their key is marked hidden in the history store.
        var filtered = _ops.Where(row => row.Result == "OPEN"
                                        || !OpsHistoryStore.IsHidden(_brokerFilter, row.Key));
        // "__WIN__", "__LOSS__" and "__OPEN__" filter by result; any other value starting with
        // "__" adds no filter; plain text keeps rows whose asset contains it, ignoring case.
        if (_opsFilter == "__WIN__")
        {
            filtered = filtered.Where(r => r.Result == "WIN");
        }
        else if (_opsFilter == "__LOSS__")
        {
            filtered = filtered.Where(r => r.Result == "LOSS");
        }
        else if (_opsFilter == "__OPEN__")
        {
            filtered = filtered.Where(r => r.Result == "OPEN");
        }
        else if (!string.IsNullOrWhiteSpace(_opsFilter) && !_opsFilter.StartsWith("__", StringComparison.Ordinal))
        {
            filtered = filtered.Where(r => r.Asset.Contains(_opsFilter, StringComparison.OrdinalIgnoreCase));
        }
        var rows = filtered.ToList();
        var summaryWins = rows.Count(r => r.Result == "WIN");
        var summaryLosses = rows.Count(r => r.Result == "LOSS");
        var decided = summaryWins + summaryLosses;
        // The win rate counts only wins and losses, leaving out ties and open rows. For example, 3
        // wins and 1 loss give 75%, and with no decided rows it shows 0%.
        var winPct = decided == 0 ? 0 : (int)Math.Round(100.0 * summaryWins / decided);
        var dayLabel = _displayOpsDay == DateTime.Today ? "HOJE" : _displayOpsDay.ToString("dd/MM/yyyy");
        OpsSummary.Text = rows.Count == 0
            ? $"{dayLabel} · 0 ops"
            : $"{dayLabel} · {rows.Count} ops · {summaryWins} WIN · {summaryLosses} LOSS · {winPct}%";

        foreach (var row in rows)
        {
            OpsTable.Children.Add(BuildOpRow(row));
        }

        // Runs after the rows are built so the countdown labels it reads exist again.
        SyncDetailsStatusFromTable();
    }

    private static Brush SystemBrush(string key, Windows.UI.Color fallback)
    {
        // Uses the application resource when it exists and is a Brush; otherwise a new solid brush
        // is made from the fallback colour.
        if (Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Brush b)
        {
            return b;
        }
        return new SolidColorBrush(fallback);
    }
}
