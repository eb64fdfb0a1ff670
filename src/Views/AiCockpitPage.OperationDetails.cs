/*
 * Builds three detail views for the AI cockpit's operation list and one layout handler. The first
 * is a tree-decision panel with a direction, U/D/N probabilities and a label/value table. The
 * second is a trade-details panel built from an OpRow and its source trade, with a status pill,
 * profit, decision chart, knowledge section and AI narrative. The third is a small price-trace
 * sparkline for a table cell. The sparkline's redraw closure is added to the page's
 * _priceTraceRefreshers list, so each later call reloads the trade's trace through LoadTradeTrace.
 * OpsTable_SizeChanged keeps the header shell as wide as the operations table.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage : Page
{
    /// <summary>
    /// If the record is null or not Ready, its Model is not one of the two tree versions, a U/D/N
    /// key is missing, or the three probabilities do not sum to 1 within 1e-6, only the header and
    /// a muted note are returned.
    /// </summary>
    private static FrameworkElement BuildTreeDecision(LiveTreeDecision tree)
    {
        // Finite values use G7, so 1.23456789 shows as 1.234568; null, NaN and infinities show
        // "-".
        string Price(double? value) =>
            value.HasValue && double.IsFinite(value.Value) ? value.Value.ToString("G7") : "-";

        var muted = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 161, 161, 170));
        var panel = new StackPanel { Spacing = 4 };
        AutomationProperties.SetAutomationId(panel, "TreeDecisionDetails");

        // The star column holds the title and the auto column holds the decision text, which is
        // only added after validation, so the fallback shows the title alone.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = "Decisão da árvore", FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(header);

        var labels = new[] { "U", "D", "N" };
        var probabilities = tree?.Probabilities;
        // Ready == true also guarantees tree is non-null for the later member reads. For example,
        // 0.5 + 0.3 + 0.2 passes, while 0.5 + 0.3 + 0.3 = 1.1 fails.
        var validProbabilities = tree?.Ready == true
            && tree.Model is "live_context_tree_v1" or "live_context_tree_v2"
            && probabilities != null
            && labels.All(probabilities.ContainsKey)
            && !(Math.Abs(labels.Sum(label => probabilities[label]) - 1.0) > 1e-6);
        if (!validProbabilities)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Sem decisão da árvore registrada nesta entrada.",
                FontSize = 11,
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap
            });
            return panel;
        }
        // Only an ENTER action with a CALL or PUT direction shows that direction. Any other
        // pairing, such as ENTER with no direction, shows AGUARDAR in amber.
        string decision = tree!.Action == "ENTER" && tree.Direction is "CALL" or "PUT"
            ? tree.Direction
            : "AGUARDAR";
        var action = new TextBlock
        {
            Text = decision,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(decision == "CALL"
                ? Windows.UI.Color.FromArgb(255, 122, 201, 155)
                : decision == "PUT"
                    ? Windows.UI.Color.FromArgb(255, 228, 136, 136)
                    : Windows.UI.Color.FromArgb(255, 255, 179, 92))
        };
        Grid.SetColumn(action, 1);
        header.Children.Add(action);

        // The probability strip draws a faint bottom border and gets one equal star column per
        // label.
        var grid = new Grid
        {
            Padding = new Thickness(0, 4, 0, 4),
            ColumnSpacing = 8,
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(35, 161, 161, 170)),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        foreach (var label in labels)
        {
            // The index is read before the definition is added, so the three cells land in columns
            // 0, 1 and 2.
            int column = grid.ColumnDefinitions.Count;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var cell = new StackPanel { Spacing = 2 };
            cell.Children.Add(new TextBlock
            {
                Text = label == "U" ? "CALL" : label == "D" ? "PUT" : "NEUTRA",
                FontSize = 10,
                Foreground = muted
            });
            // P1 shows one decimal of a percentage, so 0.634 becomes 63.4 with the current
            // culture's percent sign.
            cell.Children.Add(new TextBlock
            {
                Text = $"{probabilities[label]:P1}",
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }
        panel.Children.Add(grid);

        // The detail table uses a fixed 145-pixel label column and a star column for values.
        var table = new Grid { ColumnSpacing = 10 };
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.Children.Add(table);
        void Detail(string label, string value)
        {
            // Each call appends at the current row count, so rows appear in the order Detail is
            // called.
            _ = Tree.AddLabelValueRow(table, table.RowDefinitions.Count, label, value, muted);
        }
        // Trend and Zone turn recorded codes into Portuguese text. Unknown codes and null both
        // fall to the "sem registro" fallbacks.
        string Trend(string value) => value switch { "up" => "alta", "down" => "baixa", "flat" => "lateral", _ => "sem registro" };
        string Zone(string value) => value switch
        {
            "below_support" => "abaixo do suporte",
            "above_resistance" => "acima da resistência",
            "near_support" => "perto do suporte",
            "near_resistance" => "perto da resistência",
            "inside" => "entre os níveis",
            _ => "região sem registro"
        };
        Detail("Contexto", Trend(tree.Trend) + " | " + Zone(tree.Zone));
        Detail("Suporte / Resistência", Price(tree.Support) + " / " + Price(tree.Resistance));
        // Only steps whose value and threshold are both finite are kept, and at most the first
        // three of those. If none survive, a single "Critério" row is shown instead.
        var path = tree.Path?.Where(step => double.IsFinite(step.Value) && double.IsFinite(step.Threshold)).Take(3).ToList();
        if (path is { Count: > 0 })
        {
            foreach (var step in path)
                Detail(FeatureLabel(step.Feature), $"{step.Value:0.##} {step.Operator} {step.Threshold:0.##}");
        }
        else
            Detail("Critério", "Direção predominante; sem subdivisão.");
        // N0 adds group separators and no decimals, so 12345 shows as 12,345 in cultures that use
        // commas.
        Detail("Amostra local", $"{tree.Samples:N0} exemplos na folha");
        // The entry-filter row appears only for a non-blank TrendDirection; its five scores are
        // shown with two decimals.
        if (tree.TrendDirection is { } direction && !string.IsNullOrWhiteSpace(direction))
            Detail("Filtro de entrada", $"tend={direction} · late={tree.LateEntryScore:0.00} · rev={tree.ReversalScore:0.00} · chop={tree.ChopScore:0.00} · mom={tree.MomentumQualityScore:0.00} · brk={tree.BreakoutConfirmation:0.00}");
        if (!string.IsNullOrWhiteSpace(tree.NoTradeReason))
            Detail("NO_TRADE", tree.NoTradeReason);
        return panel;
    }

    /// <summary>
    /// Builds the trade panel at a fixed 360-pixel width. Sections are appended top to bottom, and
    /// the chart and narrative are omitted or replaced when their data is absent.
    /// </summary>
    private static FrameworkElement BuildTradeDetails(OpRow row)
    {
        var muted = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 161, 161, 170));
        var panel = new StackPanel { Width = 360, Spacing = 7 };
        panel.Children.Add(new TextBlock { Text = row.Asset, FontSize = 22, TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });

        // The pill text comes from DetailsStatusText, while its colour is chosen here from Result.
        // WIN is green, LOSS red and EMPATE grey; any other value, OPEN included, is amber.
        string tradeDetailsStatus = DetailsStatusText(row);
        var statusColor = row.Result == "WIN" ? Windows.UI.Color.FromArgb(255, 122, 201, 155)
            : row.Result == "LOSS" ? Windows.UI.Color.FromArgb(255, 228, 136, 136)
            : row.Result == "EMPATE" ? Windows.UI.Color.FromArgb(255, 195, 200, 210)
            : Windows.UI.Color.FromArgb(255, 255, 179, 92);

        var direction = new Grid { ColumnSpacing = 12 };
        direction.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        direction.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The side text is green for CALL and red for anything else.
        direction.Children.Add(new TextBlock
        {
            Text = row.Side + "  /  " + row.Time,
            FontSize = 13,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(row.Side == "CALL"
                ? Windows.UI.Color.FromArgb(255, 122, 201, 155)
                : Windows.UI.Color.FromArgb(255, 228, 136, 136)),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        // The pill background reuses the status colour at alpha 32, tinting the area behind the
        // full-colour text.
        var statusPill = new Border
        {
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(32, statusColor.R, statusColor.G, statusColor.B)),
            Child = new TextBlock
            {
                Tag = "TradeDetailsStatus",
                Text = tradeDetailsStatus,
                FontSize = 11,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(statusColor)
            }
        };
        Grid.SetColumn(statusPill, 1);
        direction.Children.Add(statusPill);
        panel.Children.Add(direction);
        panel.Children.Add(new TextBlock { Text = "Entrada  " + row.Entrada, FontSize = 13, Foreground = muted, TextWrapping = TextWrapping.Wrap });
        // Profit is shown only for rows that are not OPEN and whose Resultado is finite. Zero and
        // positive values get a leading "+", so 12.5 shows as "+12.50" and -3 as "-3.00".
        if (row.Result != "OPEN" && row.SourceTrade?.Resultado is { } profit && double.IsFinite(profit))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Resultado  " + (profit >= 0 ? "+" : "") + profit.ToString("N2"),
                FontSize = 13,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(statusColor),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // The trace is loaded once here and used for both the chart and the legend's entry
        // wording.
        var priceTrace = LoadTradeTrace(row.SourceTrade?.OrderId);
        var chart = BuildGraficoIa(row.SourceTrade?.GraficoIa, row.Side, row.Result, priceTrace);
        // The chart section appears only when BuildGraficoIa returns an element.
        if (chart is not null)
        {
            var chartSection = new StackPanel { Spacing = 8 };
            var chartHeader = new Grid();
            chartHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            chartHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            chartHeader.Children.Add(new TextBlock { Text = AppLanguage.T("Gráfico da decisão", "Decision chart"), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            // This line requires SourceTrade, GraficoIa and Velas to be non-null, since it
            // dereferences them without checks.
            var chartCount = new TextBlock { Text = $"{row.SourceTrade!.GraficoIa!.Velas.Count} {AppLanguage.T("velas M1", "M1 candles")}", FontSize = 11, Foreground = muted };
            Grid.SetColumn(chartCount, 1);
            chartHeader.Children.Add(chartCount);
            chartSection.Children.Add(chartHeader);
            // The Viewbox scales the chart uniformly to at most 336 pixels wide, inside the
            // 360-pixel panel.
            chartSection.Children.Add(new Viewbox { MaxWidth = 336, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Child = chart });
            var legend = new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = muted };
            // Each legend entry is a coloured symbol run followed by a plain label run. Trailing
            // spaces keep entries apart as they wrap inside one TextBlock.
            void Leg(string dot, Windows.UI.Color color, string text)
            {
                legend.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = dot + " ", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(color) });
                legend.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text + "   " });
            }
            Leg("━", Windows.UI.Color.FromArgb(255, 122, 201, 155), AppLanguage.T("suporte", "support"));
            Leg("━", Windows.UI.Color.FromArgb(255, 228, 136, 136), AppLanguage.T("resistência", "resistance"));
            Leg("━", Windows.UI.Color.FromArgb(255, 165, 200, 235), AppLanguage.T("LTA", "uptrend line"));
            Leg("━", Windows.UI.Color.FromArgb(255, 251, 146, 60), AppLanguage.T("LTB", "downtrend line"));
            Leg("┅", Windows.UI.Color.FromArgb(255, 190, 190, 198), AppLanguage.T("canal", "channel"));
            // The entry marker takes the side's colour. Its label mentions the price during the
            // minute only when a trace was loaded.
            Leg("●", row.Side == "CALL" ? Windows.UI.Color.FromArgb(255, 122, 201, 155) : Windows.UI.Color.FromArgb(255, 228, 136, 136),
                priceTrace is null ? AppLanguage.T("entrada", "entry") : AppLanguage.T("entrada e preço no minuto", "entry and price during the minute"));
            chartSection.Children.Add(legend);
            // A one-pixel faint divider separates the chart from the sections above it.
            panel.Children.Add(new Border { Height = 1, Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(35, 161, 161, 170)) });
            panel.Children.Add(chartSection);
        }

        // The knowledge section is added whenever BuildConhecimentoIa returns an element,
        // regardless of whether the narrative below is shown.
        var knowledgeSection = BuildConhecimentoIa(
            row.SourceTrade?.MotivoIa, row.Side,
            row.SourceTrade?.FatosFavor, row.SourceTrade?.FatosContra);
        if (knowledgeSection is not null)
            panel.Children.Add(knowledgeSection);

        // A non-blank MotivoIa gets a narrative section; otherwise a muted note says no decision
        // text was recorded.
        if (!string.IsNullOrWhiteSpace(row.SourceTrade?.MotivoIa))
        {
            var reasonSection = new StackPanel { Spacing = 4 };
            var reasonHeader = new Grid();
            reasonHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            reasonHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            reasonHeader.Children.Add(new TextBlock { Text = AppLanguage.T("Como a IA decidiu", "How the AI decided"), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            // Here PUT is red and any other side is green, the reverse default of the side line
            // above.
            var reasonDirection = new TextBlock
            {
                Text = row.Side,
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(row.Side == "PUT" ? Windows.UI.Color.FromArgb(255, 228, 136, 136) : Windows.UI.Color.FromArgb(255, 122, 201, 155))
            };
            Grid.SetColumn(reasonDirection, 1);
            reasonHeader.Children.Add(reasonDirection);
            reasonSection.Children.Add(reasonHeader);
            reasonSection.Children.Add(new TextBlock
            {
                Text = BuildAiNarrative(row.SourceTrade.MotivoIa, row.Side),
                FontSize = 12,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            });
            panel.Children.Add(reasonSection);
        }
        else
            panel.Children.Add(new TextBlock { Text = AppLanguage.T("Esta entrada não tem o texto de decisão da IA registrado.", "This entry has no recorded AI decision text."), FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap });
        panel.HorizontalAlignment = HorizontalAlignment.Stretch;
        return panel;
    }

    /// <summary>
    /// Copying the table's new width onto the header shell keeps the header columns aligned with
    /// the rows.
    /// </summary>
    private void OpsTable_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs args)
    {
        OpsHeaderShell.Width = args.NewSize.Width;
    }

    /// <summary>
    /// Builds an 84x40 sparkline of the trade's price path against its entry level, with a
    /// placeholder shown until there is data.
    /// </summary>
    private FrameworkElement BuildPriceTrace(OpRow row)
    {
        const double w = 84, h = 40, topPad = 4, botPad = 4;
        var canvas = new Canvas { Width = w, Height = h, IsHitTestVisible = false };
        // The negative top and bottom margins make the 40-pixel drawing take only 32 pixels of
        // layout, so the 4-pixel pads overlap the surrounding space.
        var container = new Grid
        {
            Width = w,
            Height = h,
            Margin = new Thickness(0, -topPad, 0, -botPad),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        container.Children.Add(canvas);
        // The placeholder and the canvas share the grid cell; Refresh decides which one is
        // visible.
        var empty = new TextBlock
        {
            Text = "Sem cotação",
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 160, 168, 184))
        };
        container.Children.Add(empty);
        // The path and the entry level in the details chart's colours: the path by the trade's
        // side, the entry as its dashed current-price line.
        var pathColor = row.Side == "CALL" ? Windows.UI.Color.FromArgb(255, 122, 201, 155) : Windows.UI.Color.FromArgb(255, 228, 136, 136);
        // The entry line spans the full width; its vertical position is set on each refresh.
        var entryLine = new Microsoft.UI.Xaml.Shapes.Line
        {
            X2 = w,
            Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(200, 228, 228, 231)),
            StrokeThickness = 1,
            StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 2, 2 }
        };
        var path = new Microsoft.UI.Xaml.Shapes.Polyline
        {
            Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(pathColor),
            StrokeThickness = 1.4,
            StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round
        };
        canvas.Children.Add(entryLine);
        canvas.Children.Add(path);

        void Refresh()
        {
            // The trace is reloaded on every call, so points recorded after the cell was built
            // appear on the next tick.
            var trace = LoadTradeTrace(row.SourceTrade?.OrderId);
            // A null trace becomes an empty list, which falls into the not-drawn branch.
            var points = trace?.points ?? [];
            path.Points.Clear();
            // Fewer than two usable points make no path: the cell keeps its "Sem cotação" state.
            var drawn = points.Count >= 2;
            // The placeholder and the entry line are toggled in opposite directions, so only one
            // of the two states shows.
            empty.Visibility = drawn ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            entryLine.Visibility = drawn ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (!drawn)
                return;
            // x runs from the first to the last time, y from the highest price (top) to the lowest
            // one, the entry included; a flat range sits in the middle.
            double t0 = points.Min(p => p.ts), tSpan = points.Max(p => p.ts) - t0;
            // Including the entry in the range keeps the entry line inside the drawing even when
            // every price is above or below it.
            double low = Math.Min(trace!.Value.entry, points.Min(p => p.price));
            double span = Math.Max(trace.Value.entry, points.Max(p => p.price)) - low;
            // Worked example: low 1.10 and high 1.12 give span 0.02, so price 1.11 maps to 4 + 32
            // * (1 - 0.5) = 20. A zero span puts every price at h / 2, which is 20.
            double Y(double price) => span > 0 ? topPad + (h - topPad - botPad) * (1 - (price - low) / span) : h / 2;
            // A zero time span places every point at x 0.
            foreach (var (ts, price) in points)
                path.Points.Add(new Windows.Foundation.Point(tSpan > 0 ? w * (ts - t0) / tSpan : 0, Y(price)));
            // Both ends of the line share one Y, so the entry level is drawn horizontally through
            // the same scale as the path.
            entryLine.Y1 = entryLine.Y2 = Y(trace.Value.entry);
        }

        // The refresher is kept in the page-level list so the page's 1 s timer redraws the cell. It
        // also runs once now so the cell starts with the trace it has.
        _priceTraceRefreshers.Add(Refresh);
        Refresh();
        return container;
    }
}
