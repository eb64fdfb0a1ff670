/*
 * Turns a decision text (motivo) into a WinUI card and into lists of supporting and opposing
 * votes. BuildConhecimentoArvore takes the figures LerArvore reads from the text. It draws a
 * two-colour ring for the CALL/PUT split, a legend, and bars for confidence and test hit rate.
 * VotosCamadas reads the same text on its own, block by block, using regular expressions, and
 * sorts each recognised signal by whether it points to the entry side. Both methods are static and
 * share no state, and every label has a Portuguese and an English form through AppLanguage.T.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvteTo.Desktop.Services;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage : Page
{
    /// <summary>Constrói o cartão com a ROSCA DE CERTEZA CALL/PUT e as barras de certeza/acerto.</summary>
    private static FrameworkElement? BuildConhecimentoArvore(string motivo, string side)
    {
        // Returns null when LerArvore yields nothing, so callers must be ready to show no card at
        // all.
        if (LerArvore(motivo) is not { } r) return null;
        var muted = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 161, 161, 170));
        Windows.UI.Color verde = Windows.UI.Color.FromArgb(255, 122, 201, 155);
        Windows.UI.Color verm = Windows.UI.Color.FromArgb(255, 228, 136, 136);
        var card = new StackPanel { Spacing = 12 };

        // cabeçalho + quantos rompimentos foram estudados
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock { Text = AppLanguage.T("Análise da IA EvteTo", "EvteTo AI analysis"), FontSize = 13, FontWeight = FontWeights.SemiBold });
        TextBlock estudadosTxt;
        // The count is divided by 1000 and formatted with no decimals, so 12,600 shows as "13 mil"
        // / "13k"; zero or a negative count leaves the text empty.
        head.Children.Add(estudadosTxt = new TextBlock
        {
            Text = r.conhece > 0 ? AppLanguage.T($"{r.conhece / 1000.0:0} mil rompimentos estudados", $"{r.conhece / 1000.0:0}k breakouts studied") : "",
            FontSize = 11, Foreground = muted
        });
        // Column 1 is Auto-sized, so the count sits at the right edge while the title fills the
        // star column.
        Grid.SetColumn(estudadosTxt, 1);
        card.Children.Add(head);

        // rosca da certeza
        double tot = Math.Max(r.pCall + r.pPut, 1e-9);
        // The floor on the denominator avoids a division by zero. When both chances are zero, p is
        // 0 and the whole ring is drawn in the PUT colour. Example: pCall=0.6 and pPut=0.2 give p=0.75.
        var p = r.pCall / tot;

        // Angles are in degrees, measured clockwise from the top because Rad subtracts 90: ang 0
        // gives (cx, cy - rad), the top of the circle, since screen y grows downward, and ang 90
        // gives (cx + rad, cy).
        static Windows.Foundation.Point Pt(double cx, double cy, double rad, double ang)
            => new(cx + rad * Math.Cos(Rad(ang)), cy + rad * Math.Sin(Rad(ang)));

        static double Rad(double g) => (g - 90) * Math.PI / 180;

        // Draws a clockwise arc of radius 50 from ini over varre degrees. The sweep is capped at
        // 359.99 because an ArcSegment whose end point equals its start draws nothing. IsLargeArc
        // picks the longer of the two possible arcs once the sweep passes 180.
        static Microsoft.UI.Xaml.Shapes.Path Arco(double cx, double cy, double ini, double varre, Windows.UI.Color cor)
        {
            var a = Pt(cx, cy, 50, ini); var b = Pt(cx, cy, 50, ini + Math.Min(varre, 359.99));
            var fig = new PathFigure { StartPoint = a, IsClosed = false };
            fig.Segments.Add(new ArcSegment { Point = b, Size = new Windows.Foundation.Size(50, 50), IsLargeArc = varre > 180, SweepDirection = SweepDirection.Clockwise });
            var geo = new PathGeometry(); geo.Figures.Add(fig);
            return new Microsoft.UI.Xaml.Shapes.Path { Data = geo, Stroke = new SolidColorBrush(cor), StrokeThickness = 12 };
        }

        // 112 = 2 × (50 + 12/2): the 12-pixel stroke is centred on radius 50, so its outer edge
        // reaches exactly the box edge around centre (56, 56).
        var ring = new Grid { Width = 112, Height = 112 };
        var cv = new Canvas { Width = 112, Height = 112 };
        // The green arc starts at the top and covers the CALL share, and the red arc starts where
        // it ends. Example: p = 0.75 gives green from 0° to 270° and red sweeping the remaining
        // 90°.
        cv.Children.Add(Arco(56, 56, 0, 360 * p, verde));
        cv.Children.Add(Arco(56, 56, 360 * p, 360 * (1 - p), verm));
        ring.Children.Add(cv);
        var stackCenter = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The centre shows the chance of the entry side; any side other than "CALL" is treated as
        // PUT, so p = 0.75 with side PUT shows "25%" in red.
        stackCenter.Children.Add(new TextBlock
        {
            Text = $"{100 * (side == "CALL" ? p : 1 - p):0}%",
            FontSize = 20, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(side == "CALL" ? verde : verm)
        });
        stackCenter.Children.Add(new TextBlock { Text = side, FontSize = 11, Foreground = muted, HorizontalAlignment = HorizontalAlignment.Center });
        ring.Children.Add(stackCenter);

        var lado = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

        // Adds one legend row with a colour swatch and the share to one decimal, placed in lado
        // beside the ring.
        void Leg(string nome, double frac, Windows.UI.Color cor)
        {
            var linha = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            linha.Children.Add(new Rectangle { Width = 10, Height = 10, Fill = new SolidColorBrush(cor), RadiusX = 2, RadiusY = 2, VerticalAlignment = VerticalAlignment.Center });
            linha.Children.Add(new TextBlock { Text = $"{nome}  {100 * frac:0.0}%", FontSize = 12 });
            lado.Children.Add(linha);
        }

        // Appends a labelled bar straight to card, so bars appear in call order after whatever
        // card already holds.
        void Barra(string titulo, string valor, double frac, Windows.UI.Color cor)
        {
            var g = new Grid { RowSpacing = 4 };
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(new TextBlock { Text = titulo, FontSize = 11.5, Foreground = muted });
            var val = new TextBlock { Text = valor, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
            Grid.SetColumn(val, 1); g.Children.Add(val);
            var track = new Grid { Height = 5, CornerRadius = new CornerRadius(3) };
            track.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 161, 161, 170));
            // The track is split into two star columns, frac and 1 − frac, and the coloured Border
            // fills column 0. For example, 0.3 gives 0.3* and 0.7*. Clamping to 0.001 keeps both
            // widths positive when frac is 0 or 1 or falls outside that range.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(frac, 0.001, 1), GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(1 - frac, 0.001, 1), GridUnitType.Star) });
            track.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(cor) });
            Grid.SetRow(track, 1); Grid.SetColumnSpan(track, 2);
            g.Children.Add(track);
            card.Children.Add(g);
        }

        Leg(AppLanguage.T("Chance de CALL", "CALL chance"), p, verde);
        Leg(AppLanguage.T("Chance de PUT", "PUT chance"), 1 - p, verm);
        lado.Children.Add(new TextBlock { Text = AppLanguage.T("calculada pela IA no rompimento", "computed by the AI at the breakout"), FontSize = 10.5, Foreground = muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 170 });

        var row = new Grid { ColumnSpacing = 18 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(ring);
        Grid.SetColumn(lado, 1);
        row.Children.Add(lado);
        // The row goes into card before the Barra calls run, which keeps the bars beneath the
        // ring.
        card.Children.Add(row);

        // barras de certeza
        var sideP = side == "CALL" ? p : 1 - p;
        // The minimum only appears in the label text; the bar length is sideP and is not compared
        // with r.minimo.
        Barra(AppLanguage.T($"Certeza no {side} (mínimo para entrar: {100 * r.minimo:0.0}%)", $"Confidence in {side} (minimum to enter: {100 * r.minimo:0.0}%)"),
              $"{100 * sideP:0.0}%", sideP, Windows.UI.Color.FromArgb(200, 255, 179, 92));
        // The hit-rate bar is added only when there is at least one test.
        if (r.nProva > 0)
            Barra(AppLanguage.T("Acerto nas provas deste ativo (gráficos nunca vistos)", "Hit rate on this asset's tests (unseen charts)"),
                  AppLanguage.T($"{100 * r.prova:0.0}% em {r.nProva}", $"{100 * r.prova:0.0}% in {r.nProva}"), r.prova,
                  Windows.UI.Color.FromArgb(190, 156, 214, 180));

        // Wraps the card with a one-pixel translucent divider above it.
        var tr = new StackPanel { Spacing = 10 };
        tr.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(35, 161, 161, 170)) });
        tr.Children.Add(card);
        return tr;
    }

    /// <summary>
    /// Returns the labels of votes for and against side; blank text gives two empty lists. Each
    /// block is tried against the patterns in order and only the first match counts, so a block
    /// matching none adds nothing. A RECONFERE block containing "confirma" always votes for side.
    /// </summary>
    internal static (List<string> favor, List<string> contra) VotosCamadas(string motivo, string side)
    {
        // No RegexOptions are passed, so matching is case-sensitive, which is why the ROMPIMENTO
        // pattern lists both cases of real/falso.
        Match M(string t, string p) => Regex.Match(t, p);
        if (string.IsNullOrWhiteSpace(motivo)) return (new(), new());
        // The localised word for "up" is only appended to the committee labels; the pattern itself
        // still expects the Portuguese "alta" in the text.
        string alta = AppLanguage.T("alta", "up");
        var favor = new List<string>(); var contra = new List<string>();
        // Um voto vai para "favor" quando aponta o lado da entrada, senão para "contra"; sem lado, não conta.
        void Vota(string texto,string? lado)
        {if(lado==null)return;(lado==side?favor:contra).Add(texto);}
        // lê o motivo bloco a bloco (separados por "||"), uma camada por bloco
        foreach (var bloco in motivo.Split("||", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // mm is reassigned inside each condition, so its groups always belong to the pattern
            // that just succeeded.
            Match mm;
            // One committee block yields three votes, backtest, IA1 and IA2, each sent to the side
            // LadoPelaAlta gives for its percentage.
            if ((mm = M(bloco, @"^COMITE.*?backtest (\d+)% \| IA1 (\d+)% \| IA2 (\d+)% alta")).Success) { Vota($"Backtest {mm.Groups[1].Value}% {alta}", LadoPelaAlta(double.Parse(mm.Groups[1].Value))); Vota($"IA1 {mm.Groups[2].Value}% {alta}", LadoPelaAlta(double.Parse(mm.Groups[2].Value))); Vota($"IA2 {mm.Groups[3].Value}% {alta}", LadoPelaAlta(double.Parse(mm.Groups[3].Value))); }
            else if ((mm = M(bloco, @"^COMPORTAMENTO:? (?:alinhamento )?([+-]?\d+) -> (CALL|PUT)")).Success)
                Vota(AppLanguage.T($"Comportamento {mm.Groups[1].Value} → {mm.Groups[2].Value}", $"Behavior {mm.Groups[1].Value} → {mm.Groups[2].Value}"), mm.Groups[2].Value);
            else if ((mm = M(bloco, @"^ROMPIMENTO.*?(real|falso|REAL|FALSO).*?-> (CALL|PUT)")).Success)
                Vota(AppLanguage.T($"Rompimento {mm.Groups[1].Value.ToLowerInvariant()} → {mm.Groups[2].Value}", $"{mm.Groups[1].Value.ToLowerInvariant()} breakout → {mm.Groups[2].Value}"), mm.Groups[2].Value);
            else if ((mm = M(bloco, @"^ENTRADAS DO PASSADO.*?-> (?:mantem|INVERTE) (CALL|PUT) 1min \((\d+)%\)")).Success)
                Vota(AppLanguage.T($"Matemática {mm.Groups[2].Value}% → {mm.Groups[1].Value}", $"Math {mm.Groups[2].Value}% → {mm.Groups[1].Value}"), mm.Groups[1].Value);
            else if ((mm = M(bloco, @"^META.*?chance do (CALL|PUT) acertar (?:so )?(\d+)%")).Success)
                Vota(AppLanguage.T($"Meta-modelo {mm.Groups[2].Value}%", $"Meta-model {mm.Groups[2].Value}%"), int.Parse(mm.Groups[2].Value) >= 50 ? mm.Groups[1].Value : (mm.Groups[1].Value == "CALL" ? "PUT" : "CALL"));
            else if ((mm = M(bloco, @"^PAINEL (CALL|PUT):.*\| (APROVA|NAO aprova)")).Success)
                Vota(mm.Groups[2].Value == "APROVA" ? AppLanguage.T("Painel aprova", "Panel approves") : AppLanguage.T("Painel não aprova", "Panel rejects"), mm.Groups[2].Value == "APROVA" ? side : (side == "CALL" ? "PUT" : "CALL"));
            else if ((mm = M(bloco, @"^CONTEXTO 250 VELAS: preco em (\d+)%")).Success)
            {
                // pos is the price position in the 250-candle range. For CALL, 30 or less counts
                // as support and 70 or more as resistance; for PUT the roles swap, and 31–69 casts
                // no vote. Example: pos 20 is in favour for CALL and against for PUT.
                int pos = int.Parse(mm.Groups[1].Value); bool suporte = side == "CALL" ? pos <= 30 : pos >= 70, resist = side == "CALL" ? pos >= 70 : pos <= 30;
                string rot = AppLanguage.T($"250 velas: preço em {pos}% do range", $"250 candles: price at {pos}% of range");
                if (suporte) Vota(rot, side); else if (resist) Vota(rot, side == "CALL" ? "PUT" : "CALL");
                // CALL looks for a support zone and PUT for a resistance zone; three or more
                // touches add a vote in favour, on top of any position vote.
                Match z = M(bloco, side != "CALL" ? @"resistencia com (\d+) toques" : @"suporte com (\d+) toques");
                if (z.Success && int.Parse(z.Groups[1].Value) >= 3) Vota(AppLanguage.T($"Zona com {z.Groups[1].Value} toques (250 velas)", $"Zone with {z.Groups[1].Value} touches (250 candles)"), side);
            }
            else if ((mm = M(bloco, @"^RECONFERE.*?confirma")).Success) Vota(AppLanguage.T("Vela dos 58 s confirmou", "58 s candle confirmed"), side);
        }
        return (favor, contra);
    }
}
