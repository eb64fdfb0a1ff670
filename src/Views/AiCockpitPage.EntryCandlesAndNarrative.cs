/*
 * Builds two pieces of the AI cockpit page from a finished decision. The first is a 360×82 canvas
 * with the five candles before the entry and dashed CALL/PUT projections labelled with the tree's
 * probabilities. The second is a plain-language narrative made by running regexes over the
 * decision's reason text. The chart falls back to a text block when its inputs fail validation.
 * The narrative adds sentences in a fixed order: own reading, before/entry, against the entry,
 * after the trade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Collections.Concurrent;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views
{
    public sealed partial class AiCockpitPage : Page
    {
        /// <summary>
        /// The tree may be null; only the candle check decides between the chart and the
        /// placeholder, while the tree only changes numbering and the probability area.
        /// </summary>
        private static FrameworkElement BuildEntryCandles(List<LiveEntryCandle> candles, LiveTreeDecision? tree)
        {
            // A null list, a count other than five, or any candle failing IsValid gives this
            // placeholder, which has the same 360×82 size as the chart.
            if (candles is null || candles.Count != 5 || candles.Any(candle => !candle.IsValid))
                return new TextBlock { Text = "Velas sem registro", Width = 360, Height = 82, FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = SystemBrush("TextFillColorSecondaryBrush", Windows.UI.Color.FromArgb(255, 161, 161, 170)), VerticalAlignment = VerticalAlignment.Center };
            var chart = new Canvas { Width = 360, Height = 82 };
            AutomationProperties.SetName(chart, "Cinco velas reais e linhas CALL e PUT com probabilidades da árvore");
            // The candle values are read with ! from here on; only lists whose candles all passed
            // IsValid reach this point.
            var low = candles.Min(candle => candle.Low!.Value);
            var high = candles.Max(candle => candle.High!.Value);
            var span = high - low;
            // Maps price into a 54-pixel band starting 14 pixels down, with the high at the top.
            // Example: low 1.0, high 1.2, price 1.1 gives 14 + 0.1·54/0.2 = 41. When every high
            // and low is equal (span zero) the price sits mid-band at 41.
            double Y(double price) => span > 0 ? 14 + (high - price) * 54 / span : 41;
            // Three faint guides sit at y 14, 35 and 56 and stop at x 194, just past the last
            // candle.
            for (var line = 0; line < 3; line++)
                chart.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = 0, X2 = 194, Y1 = 14 + line * 21, Y2 = 14 + line * 21, Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(30, 161, 161, 170)), StrokeThickness = 1 });
            for (var i = 0; i < 5; i++)
            {
                var candle = candles[i];
                var open = candle.Open!.Value;
                var close = candle.Close!.Value;
                // Candle centres fall at x 20, 60, 100, 140 and 180. The colour is green when
                // close is above open, red when below, and grey when equal.
                var x = 20 + i * 40;
                var color = new SolidColorBrush(close > open ? Windows.UI.Color.FromArgb(255, 122, 201, 155) : close < open ? Windows.UI.Color.FromArgb(255, 228, 136, 136) : Windows.UI.Color.FromArgb(255, 161, 161, 170));
                chart.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = x, X2 = x, Y1 = Y(candle.High!.Value), Y2 = Y(candle.Low!.Value), Stroke = color, StrokeThickness = 1.5 });
                // The body is at least 2 pixels tall, so a candle with open equal to close still
                // shows. Its top is the smaller Y, which is the higher price.
                var rectangle = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 18, Height = Math.Max(2, Math.Abs(Y(open) - Y(close))), Fill = color };
                Canvas.SetLeft(rectangle, x - 9);
                Canvas.SetTop(rectangle, Math.Min(Y(open), Y(close)));
                // Labels are normally 1–5. An ENTER horizon targeting candle 6–9 shifts them by
                // target−6, so target 8 numbers them 3–7 and the target label reads "8ª IA".
                var number = i + 1 + (tree?.HorizonSelection is { Action: "ENTER", TargetCandle: >= 6 and <= 9 } selection ? selection.TargetCandle - 6 : 0);
                ToolTipService.SetToolTip(rectangle, $"Vela {number} | {candle.Time}\nO {open:G8}  H {candle.High:G8}\nL {candle.Low:G8}  C {close:G8}");
                chart.Children.Add(rectangle);
                var label = new TextBlock { Text = number.ToString(), FontSize = 10, Foreground = SystemBrush("TextFillColorSecondaryBrush", Windows.UI.Color.FromArgb(255, 161, 161, 170)), Width = 20, TextAlignment = TextAlignment.Center };
                Canvas.SetLeft(label, x - 10);
                Canvas.SetTop(label, 65);
                chart.Children.Add(label);
            }
            var targetLabel = new TextBlock();
            // With no qualifying horizon selection, the label reads "6 IA", which follows the
            // default numbering 1–5.
            targetLabel.Text = tree?.HorizonSelection is { Action: "ENTER", TargetCandle: >= 6 and <= 9 } target ? $"{target.TargetCandle}ª IA" : "6 IA";
            targetLabel.FontSize = 10;
            targetLabel.Width = 42;
            targetLabel.Foreground = SystemBrush("TextFillColorSecondaryBrush", Windows.UI.Color.FromArgb(255, 161, 161, 170));
            targetLabel.TextAlignment = TextAlignment.Center;
            Canvas.SetLeft(targetLabel, 205);
            Canvas.SetTop(targetLabel, 65);
            chart.Children.Add(targetLabel);
            var probabilities = tree?.Probabilities;
            var probabilityKeys = new[] { "U", "D", "N" };
            // Projections are drawn only for a ready tree of one of the two listed models, with U,
            // D and N present and summing to 1 within 1e-6. For example, 0.55/0.35/0.10 passes,
            // while 0.5/0.3/0.1 sums to 0.9 and shows the dashes instead.
            if (tree is { Ready: true, Model: "live_context_tree_v1" or "live_context_tree_v2" } && probabilities is not null && probabilityKeys.All(probabilities.ContainsKey) && Math.Abs(probabilityKeys.Sum(key => probabilities[key]) - 1) <= 0.000001)
            {
                // Both projections start level at the fifth candle's close, from x 180 to 204.
                // CALL then climbs to y 6 and PUT drops to y 60 at x 238.
                var reference = Y(candles[4].Close!.Value);
                foreach (var side in new[] { "CALL", "PUT" })
                {
                    var bullish = side == "CALL";
                    var color = new SolidColorBrush(bullish ? Windows.UI.Color.FromArgb(255, 122, 201, 155) : Windows.UI.Color.FromArgb(255, 228, 136, 136));
                    var endY = bullish ? 6 : 60;
                    // Only the side the tree entered on gets the thicker stroke and semibold text;
                    // when the action is not ENTER, neither side is emphasised.
                    var selected = tree.Action == "ENTER" && tree.Direction == side;
                    chart.Children.Add(new Microsoft.UI.Xaml.Shapes.Polyline { Points = new PointCollection { new Windows.Foundation.Point(180, reference), new Windows.Foundation.Point(204, reference), new Windows.Foundation.Point(238, endY) }, Stroke = color, StrokeThickness = selected ? 2 : 1.5, StrokeDashArray = new DoubleCollection { 3, 2 } });
                    var direction = new FontIcon { Glyph = bullish ? "\uE70E" : "\uE70D", FontSize = 10, Foreground = color };
                    Canvas.SetLeft(direction, 233);
                    Canvas.SetTop(direction, bullish ? 0 : 54);
                    chart.Children.Add(direction);
                    // CALL shows the U probability and PUT shows D, as a one-decimal percentage. N
                    // is used only in the validity check above.
                    var text = new TextBlock { Text = $"{side} {probabilities[bullish ? "U" : "D"]:P1}", FontSize = 12, Width = 110, Foreground = color, FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal };
                    Canvas.SetLeft(text, 250);
                    Canvas.SetTop(text, bullish ? 0 : 51);
                    chart.Children.Add(text);
                }
            }
            else
            {
                var unavailable = new TextBlock { Text = "CALL —\nPUT —", Width = 110, FontSize = 12, Foreground = SystemBrush("TextFillColorSecondaryBrush", Windows.UI.Color.FromArgb(255, 161, 161, 170)) };
                Canvas.SetLeft(unavailable, 250);
                Canvas.SetTop(unavailable, 25);
                chart.Children.Add(unavailable);
            }
            return chart;
        }

        /// <summary>
        /// Returns the sentences joined by blank lines, or an empty string if nothing matched.
        /// finalSide is used only when the text has no "DECISAO FINAL:" marker.
        /// </summary>
        internal static string BuildAiNarrative(string motivo, string finalSide)
        {
            static Match M(string text, string pattern) => Regex.Match(text, pattern);
            // The "||" segments are used only to find the post-operation analysis; every other
            // lookup searches the whole text.
            var parts = motivo.Split("||", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var m0 = M(motivo, @"DECISAO FINAL:\s*(CALL|PUT)");
            var candidateSide = m0.Success ? m0.Groups[1].Value : finalSide;
            // Any candidate other than "CALL" makes the opposing side CALL.
            var otherSide = candidateSide == "CALL" ? "PUT" : "CALL";
            var sentences = new List<string>();
            // quem decidiu
            var m1 = M(motivo, @"LLM COM MEMORIA:\s*([A-Z ]+?)\s*\(");
            // Counts are comma-separated items after each marker. "a favor: x, y, z |" gives 3.
            // The "contra" capture also stops at ")".
            var nFavor = M(motivo, @"a favor:\s*([^|]+)") is { Success: true } f1 ? f1.Groups[1].Value.Split(',').Length : 0;
            var nContra = M(motivo, @"contra:\s*([^|)]+)") is { Success: true } f2 ? f2.Groups[1].Value.Split(',').Length : 0;
            // Captures wins, total and percent, for example "memoria 7/10 = 70%".
            var mMem = M(motivo, @"memoria (\d+)/(\d+) = (\d+)%");
            var hasOwnReading = false;
            if (!AppLanguage.IsEnglish)
            {
                // English already receives an English LLM reading. A Portuguese LLM
                // reading inserted here would remain untranslated in English mode.
                var leitura = M(motivo, @"LEITURA:\s*(.*?)\s*\|");
                // The lazy capture ends at the first pipe after "LEITURA:". A non-empty reading
                // becomes the first sentence, with exactly one final period, and suppresses the
                // default entry phrase.
                if (leitura.Success && leitura.Groups[1].Value.Length > 0)
                {
                    sentences.Add(leitura.Groups[1].Value.Trim().TrimEnd('.') + ".");
                    hasOwnReading = true;
                }
            }
            var m2 = M(motivo, @"expiracao (\d+) min");
            // When no "expiracao N min" appears, the duration is "1", which selects the singular
            // wording.
            var dur = m2.Success ? m2.Groups[1].Value : "1";
            var frase = dur == "1" ? AppLanguage.T("Entrei " + candidateSide + " por 1 minuto", "I entered " + candidateSide + " for 1 minute")
                                   : AppLanguage.T($"Entrei {candidateSide} por {dur} minutos", $"I entered {candidateSide} for {dur} minutes");
            if (hasOwnReading) frase = "";
            if (motivo.Contains("MOTOR v8"))
            {
                var v8 = LerV8(motivo);
                if (v8 != null)
                {
                    // pCall and pPut are fractions scaled by 100 here, while conf and limiar are
                    // printed as they come. A parsed v8 result replaces the entry phrase with this
                    // sentence.
                    sentences.Add(AppLanguage.T($"Antes: o mercado estava em {RegimeLegivel(v8.Value.regime)}; eu vi {v8.Value.sinaisAlta.Count} sinais de alta e {v8.Value.sinaisBaixa.Count} de baixa. " +
                        $"A rede neural calculou {100 * v8.Value.pCall:0.0}% para CALL e {100 * v8.Value.pPut:0.0}% para PUT: entrei {candidateSide} com {v8.Value.conf:0.0}% de confiança (o mínimo é {v8.Value.limiar}%).",
                        $"Before: the market was in {RegimeLegivel(v8.Value.regime)}; I saw {v8.Value.sinaisAlta.Count} bullish and {v8.Value.sinaisBaixa.Count} bearish signals. " +
                        $"The neural network computed {100 * v8.Value.pCall:0.0}% for CALL and {100 * v8.Value.pPut:0.0}% for PUT: I entered {candidateSide} with {v8.Value.conf:0.0}% confidence (minimum {v8.Value.limiar}%)."));
                    frase = "";
                }
            }
            // With a tree marker, the own-reading case or v8, the phrase is emptied, yet the fact
            // and memory clauses below are still appended to it.
            if (motivo.Contains("ARVORE: ")) frase = "";
            if (nFavor > 0) frase += AppLanguage.T($" com {nFavor} fatos a favor e {nContra} contra", $" with {nFavor} facts in favor and {nContra} against");
            if (mMem.Success) frase += AppLanguage.T($"; cenários iguais na memória ganharam {mMem.Groups[1].Value} de {mMem.Groups[2].Value} ({mMem.Groups[3].Value}%)", $"; similar setups in memory won {mMem.Groups[1].Value} of {mMem.Groups[2].Value} ({mMem.Groups[3].Value}%)");
            // The family engine overwrites the phrase completely, dropping the fact and memory
            // clauses just appended. Its wording fixes the duration at 1 minute whatever the
            // expiracao value.
            if (motivo.Contains("MOTOR FAMILIA"))
            {
                var mr = M(motivo, @"sem rede neural\):\s*(.*?)\s*\| entra");
                if (mr.Success)
                    sentences.Add(AppLanguage.T("Antes: reconheci o padrão ", "Before: I recognized the pattern ") + mr.Groups[1].Value.Trim() + ".");
                frase = AppLanguage.T("Entrei " + candidateSide + " pelo que a memória da família mostrou, por 1 minuto", "I entered " + candidateSide + " following the family memory, for 1 minute");
            }
            if (frase.Length > 0) sentences.Add(frase + ".");
            // contra a entrada (o outro lado tinha seus argumentos)
            var oposto = new List<string>();
            // Each opposing check inspects only the first match of its pattern and adds a reason
            // only when the arrow points to the other side.
            var oM = M(motivo, @"ROMPIMENTO rompimento_real_(suporte|resistencia) -> (CALL|PUT)");
            if (oM.Success && oM.Groups[2].Value == otherSide)
                oposto.Add(oM.Groups[1].Value == "resistencia"
                    ? AppLanguage.T("a resistência já tinha sido rompida (virou suporte)", "resistance had already broken (now support)")
                    : AppLanguage.T("o suporte já tinha sido rompido (virou resistência)", "support had already broken (now resistance)"));
            var oB = M(motivo, @"COMPORTAMENTO ([+-]?\d+) -> (CALL|PUT)");
            if (oB.Success && oB.Groups[2].Value == otherSide)
                oposto.Add(AppLanguage.T("o movimento das velas apontava " + otherSide, "candle momentum pointed " + otherSide));
            // The lazy ".*?" ties the side to the first arrow followed by a "(n de 3)" count after
            // "COMITE".
            var oC = M(motivo, @"COMITE.*?-> (CALL|PUT) \((\d) de 3\)");
            if (oC.Success && oC.Groups[1].Value == otherSide)
                oposto.Add(AppLanguage.T("o comitê votou " + otherSide, "the committee voted " + otherSide));
            if (oposto.Count > 0) sentences.Add(AppLanguage.T("Contra a entrada: ", "Against the entry: ") + string.Join("; ", oposto) + ".");
            // depois: sempre vem da análise pós-operação
            var pos = parts.FirstOrDefault(p => p.StartsWith("ANALISE POS-OPERACAO:"));
            if (pos != null)
            {
                var part = M(pos, @"Durante a operacao o preco (.*?): ficou (\d+)% do tempo no lucro, chegou a ([+-][\d.]+) vela a favor e ([+-][\d.]+) contra");
                if (part.Success)
                {
                    var trajP = part.Groups[1].Value;
                    // Order matters. A trajectory starting "foi a favor so" that also contains
                    // "VIROU no fim" gets the reversal-at-end wording, and any unrecognised text
                    // falls through to "against from the start".
                    var (trajPt, trajEn) = trajP.StartsWith("foi a favor desde") ? ("foi a favor desde o começo e segurou", "went my way from the start and held")
                        : trajP.Contains("VIROU no fim") ? ("foi a favor no começo e virou no fim", "went my way early and reversed at the end")
                        : trajP.StartsWith("foi a favor so") ? ("foi a favor só no começo e virou", "went my way only at the start, then reversed")
                        : trajP.StartsWith("comecou contra") ? ("começou contra e virou a favor no fim", "started against me and turned my way at the end")
                        : ("foi contra desde o começo e não voltou", "went against me from the start and never came back");
                    // The "After:" prefix is added only when a v8 or family marker is present,
                    // matching their "Before:" sentences. The percent and candle numbers are
                    // copied from the text unchanged.
                    sentences.Add(((motivo.Contains("MOTOR v8") || motivo.Contains("MOTOR FAMILIA")) ? AppLanguage.T("Depois: ", "After: ") : "") + AppLanguage.T(
                        $"Durante a operação o preço {trajPt}: ficou {part.Groups[2].Value}% do tempo no lucro, chegou a {part.Groups[3].Value} vela a favor e {part.Groups[4].Value} contra.",
                        $"During the trade the price {trajEn}: {part.Groups[2].Value}% of the time in profit, best {part.Groups[3].Value} candle in favor, worst {part.Groups[4].Value} against."));
                }
            }
            // The order is own reading, before/entry, against, after; blank lines separate them
            // for display.
            return string.Join("\n\n", sentences);
        }
    }
}
