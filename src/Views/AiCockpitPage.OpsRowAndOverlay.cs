/*
 * Builds one row of the operations list and the details overlay that the row's button opens.
 * BuildOpRow lays an entry's fields across eight fixed columns and colours the row and its result
 * badge from Side and Result. For open entries it registers the badge text in _countdownLabels
 * under the row key. Its details button calls ShowDetailsDialog with a builder that captures the
 * row. ShowDetailsDialog closes any overlay already shown, lets BuildSignalDetailsPopup fill the
 * side column and return the main panel, then adds the overlay to the page's root Grid and records
 * its scroll viewer in _openDetailsScroll.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvteTo.Desktop.Controls;
using EvteTo.Desktop.Services;
using Windows.UI;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage : Page
{
    /// <summary>
    /// Returns a self-contained Border for one entry. Rows are rebuilt from OpRow values, so
    /// nothing here reads earlier UI state.
    /// </summary>
    private Border BuildOpRow(OpRow row)
    {
        // Side and Result are compared case-insensitively, so "call" and "Win" match as well. Any
        // Side other than CALL gets the red colour.
        bool isCall = row.Side.Equals("CALL", StringComparison.OrdinalIgnoreCase);
        bool isOpen = row.Result.Equals("OPEN", StringComparison.OrdinalIgnoreCase);
        bool isWin = row.Result.Equals("WIN", StringComparison.OrdinalIgnoreCase);

        var grid = new Grid { Margin = new Thickness(2, 0, 2, 0) };
        // Column layout: 0 Asset, 1 Side, 2 Entrada, 3 Time, 4 confidence, 5 price trace, 6 result
        // badge, 7 details button. The star columns share the width left after the fixed pixel
        // columns are taken, in a 1.5 : 0.8 : 0.8 ratio.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });

        // Each cell's column is set explicitly, so the order children are added in does not change
        // where they sit.
        void SetCol(int col, FrameworkElement el) { Grid.SetColumn(el, col); grid.Children.Add(el); }

        SetCol(0, new TextBlock { Text = row.Asset, FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromArgb(255, 232, 236, 244)), VerticalAlignment = VerticalAlignment.Center });

        SetCol(1, new TextBlock { Text = row.Side, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new SolidColorBrush(isCall ? Color.FromArgb(255, 122, 201, 155) : Color.FromArgb(255, 228, 136, 136)), VerticalAlignment = VerticalAlignment.Center });

        SetCol(2, new TextBlock { Text = row.Entrada, Height = 16, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(255, 160, 168, 184)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });

        // The price trace is added before column 3 but still lands in column 5.
        SetCol(5, BuildPriceTrace(row));

        SetCol(3, new TextBlock { Text = row.Time, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(255, 160, 168, 184)), VerticalAlignment = VerticalAlignment.Center });

        // A non-blank ConfLabel wins. Otherwise Conf = 72 shows "72%", and Conf = 0 or below shows
        // "—".
        string confDisplay = !string.IsNullOrWhiteSpace(row.ConfLabel)
            ? row.ConfLabel
            : (row.Conf > 0 ? $"{row.Conf}%" : "—");
        SetCol(4, new TextBlock { Text = confDisplay, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(255, 160, 168, 184)), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center });

        // Result badge
        string resultText = DetailsStatusText(row);
        // The text from DetailsStatusText is kept only for OPEN rows. WIN and EMPATE show fixed
        // text, and every other Result falls through to "LOSS".
        Color bgColor, borderColor;
        if (isOpen){ bgColor = Color.FromArgb(51, 255, 122, 18); borderColor = Color.FromArgb(255, 255, 179, 92); }
        else if (isWin)  { resultText = "WIN";    bgColor = Color.FromArgb(38, 122, 201, 155); borderColor = Color.FromArgb(255, 122, 201, 155); }
        else if (row.Result.Equals("EMPATE", StringComparison.OrdinalIgnoreCase)){ resultText = "EMPATE"; bgColor = Color.FromArgb(51, 138, 143, 152); borderColor = Color.FromArgb(255, 195, 200, 210); }
        else             { resultText = "LOSS";   bgColor = Color.FromArgb(38, 228, 136, 136); borderColor = Color.FromArgb(255, 228, 136, 136); }

        // The badge text is drawn in the strong colour held in borderColor. The Border itself gets
        // only the translucent bgColor.
        var resultTxt = new TextBlock { Text = resultText, FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new SolidColorBrush(borderColor) };
        if (isOpen)
        {
            // Only open rows are registered, keyed by row.Key, so a rebuilt open row points the
            // key at its new TextBlock. This lets countdown code rewrite the badge text in place.
            _countdownLabels[row.Key] = resultTxt;
        }
        var badge = new Border
        {
            CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(bgColor),
            Child = resultTxt,
        };
        SetCol(6, badge);

        // Details button
        var detailsButton = new HandButton
        {
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Content = new FontIcon { Glyph = "\uE9D9", FontSize = 15 },
            Style = (Style)Application.Current.Resources["BrandQuietButtonStyle"],
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        ToolTipService.SetToolTip(detailsButton, "Detalhes da entrada");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(detailsButton, "Detalhes da entrada " + row.Asset);
        // The automation id includes row.Key, so each row's button can be told apart even when two
        // rows share an Asset.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(detailsButton, "TradeDetails_" + row.Key);
        detailsButton.Click += (s, e) =>
        {
            // The lambda captures this row, so the dialog shows the row's values as they were when
            // BuildOpRow ran.
            ShowDetailsDialog(items => BuildSignalDetailsPopup(row, items));
        };
        SetCol(7, detailsButton);

        // Open rows get a faint orange tint and border. All other rows get a near-transparent
        // white background.
        var bgCol = isOpen ? Color.FromArgb(8, 255, 122, 18) : Color.FromArgb(6, 255, 255, 255);
        var bdCol = isOpen ? Color.FromArgb(16, 255, 122, 18) : Color.FromArgb(10, 45, 45, 51);
        return new Border
        {
            Child = grid, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 0),
            MinHeight = 38, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(bgCol), BorderBrush = new SolidColorBrush(bdCol), BorderThickness = new Thickness(1),
        };
    }

    /// <summary>
    /// Abre os detalhes da entrada por cima da página: um Grid "TradeDetailsOverlay" na raiz com o
    /// painel da entrada num ScrollViewer "TradeDetailsScroll" (que RefreshOpenTradeDetails
    /// refaz) e, ao lado, os itens fixos que <paramref name="build"/> acrescentar.
    /// </summary>
    private void ShowDetailsDialog(Func<StackPanel, FrameworkElement?> build)
    {
        // Does nothing unless the page's Content is a Grid, because the overlay is added as one of
        // its children.
        if (Content is not Grid host) return;
        // Only one overlay stays open: any existing one is closed before building the next. That
        // close happens even if build then returns null.
        if (FindDetailsOverlay() is { } aberto) CloseTradeDetails(host, aberto);
        var items = new StackPanel { Spacing = 12, Width = 360 };
        // build fills items (the right-hand column) and returns the main panel. A null result ends
        // here with no overlay shown.
        var details = build(items);
        if (details is null) return;

        var overlay = new Grid { Tag = "TradeDetailsOverlay", Background = new SolidColorBrush(Color.FromArgb(170, 5, 7, 11)) };
        // Spanning 99 rows and columns lets the overlay cover the whole host Grid, whatever its
        // row and column count.
        Grid.SetRowSpan(overlay, 99);
        Grid.SetColumnSpan(overlay, 99);
        // The string Tags identify the overlay and its scroll viewer as elements, apart from any
        // field reference.
        var scroll = new ScrollViewer { Tag = "TradeDetailsScroll", Content = details, Padding = new Thickness(0, 0, 12, 0) };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(scroll, "TradeDetailsScroll");
        var side = new ScrollViewer { Content = items, Padding = new Thickness(0, 0, 12, 0) };
        var close = new HandButton
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 14 },
            Style = (Style)Application.Current.Resources["BrandQuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        ToolTipService.SetToolTip(close, "Fechar");
        // The close handler captures both host and this particular overlay.
        close.Click += (_, _) => CloseTradeDetails(host, overlay);

        // Row 0 holds the close button across both columns. Row 1 holds the main panel in column 0
        // and the side items in column 1.
        var body = new Grid { ColumnSpacing = 24, RowSpacing = 8 };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumnSpan(close, 2);
        Grid.SetRow(scroll, 1);
        Grid.SetRow(side, 1);
        Grid.SetColumn(side, 1);
        body.Children.Add(close);
        body.Children.Add(scroll);
        body.Children.Add(side);
        overlay.Children.Add(new Border
        {
            Child = body,
            Margin = new Thickness(24),
            Padding = new Thickness(20, 12, 20, 20),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(255, 16, 20, 28)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(255, 30, 37, 51)),
            BorderThickness = new Thickness(1),
        });
        // _openDetailsScroll is stored before the overlay is shown, so code that refreshes open
        // details can reach this viewer.
        _openDetailsScroll = scroll;
        host.Children.Add(overlay);
        // The brain animation pauses under the overlay; CloseTradeDetails restarts it while the AI is on.
        StopBrainTimer(false);
    }

    /// <summary>
    /// Conteúdo dos detalhes de uma entrada: o painel da entrada (gráfico, "Conhecimento da IA" e
    /// narrativa) e, em <paramref name="items"/>, as cinco velas da entrada e a decisão da árvore.
    /// </summary>
    private FrameworkElement? BuildSignalDetailsPopup(OpRow row, StackPanel items)
    {
        // The row is remembered before any content is built. This happens even when
        // BuildTradeDetails later returns null.
        RememberDetailsRow(row);
        items.Children.Add(new TextBlock { Text = "Velas antes da entrada", FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // Candles and tree decision both take row.LiveAlignment, so the side column reflects the
        // same alignment data in both parts.
        items.Children.Add(BuildEntryCandles(row.EntryCandles, row.LiveAlignment));
        items.Children.Add(BuildTreeDecision(row.LiveAlignment));
        // The return value becomes the main scrolling panel, and a null here makes
        // ShowDetailsDialog show nothing.
        return BuildTradeDetails(row);
    }
}
