using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Text.Json;
using Windows.System;
using Windows.UI;
using WinColor = Windows.UI.Color;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage : Page
{
    /// <summary>Preço de entrada + série de preços de um trade, do recorder price_trace_*_&lt;orderId&gt;.json.</summary>
    private static (double entry, List<(double ts, double price)> points)? LoadTradeTrace(long? orderId)
    {
        // Only positive order ids can name a trace file; null, zero or negative ids skip the disk
        // lookup entirely.
        if (orderId is null or <= 0) return null;
        try
        {
            var dir = LocalPrefsStore.UserRoot();
            // The wildcard sits before the order id, so any prefix matches; if several files fit,
            // the first one enumerated wins.
            var file = Directory.EnumerateFiles(dir, $"price_trace_*_{orderId}.json").FirstOrDefault();
            if (file is null) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var entry = doc.RootElement.GetProperty("entry_price").GetDouble();
            // Points with a non-finite time or a non-finite or non-positive price are dropped, so
            // the list can come back empty while the entry stays valid.
            var points = doc.RootElement.GetProperty("points").EnumerateArray()
                .Select(OpsHelpers.Instance.ReadTracePoint).Where(p => !OpsHelpers.Instance.IsUnusableTracePoint(p)).ToList();
            // The whole trace is rejected when the entry price is unusable, because it anchors the
            // current-price line in the chart.
            return double.IsFinite(entry) && entry > 0 ? (entry, points) : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Performance visual da detecção da IA: velas OHLC reais + linhas de
    /// suporte/resistência do backend + lado CALL/PUT + caminho do preço real
    /// desde a decisão + resultado. Tudo com Canvas puro → sem dependência de gráfico externo.
    /// </summary>
    private static FrameworkElement? BuildGraficoIa(GraficoIa? g, string? side, string? result,
        (double entry, List<(double ts, double price)> points)? trace)
    {
        // Every candle must be exactly [open, high, low, close]; fewer than ten candles, or any
        // malformed one, yields no chart at all.
        if (g?.Velas == null || g.Velas.Count < 10 || g.Velas.Any(v => v == null || v.Count != 4)) return null;
        const double plotW = 268;
        var green = Color.FromArgb(255, 122, 201, 155);
        var red = Color.FromArgb(255, 228, 136, 136);
        var line = Color.FromArgb(22, 255, 255, 255);
        // Any side other than "CALL" is coloured as a PUT.
        var acc = side == "CALL" ? green : red;
        // O preço atual vem do trace local do recorder; sem ele, cai no Close da última vela.
        var atual = trace?.entry ?? g.Velas[^1][3];
        var prices = trace?.points.Select(p => p.price).ToList() ?? [];
        // The vertical range covers every candle wick plus every traced price, so the real path
        // after the decision never leaves the plot.
        double low = Math.Min(g.Velas.Min(v => v[2]), prices.DefaultIfEmpty(atual).Min());
        double high = Math.Max(g.Velas.Max(v => v[1]), prices.DefaultIfEmpty(atual).Max());
        // Levels only widen the range when they lie within 30% of the span beyond it; for a
        // 100–110 range that window is 97–113, so a far-off level cannot squash the candles. The
        // window is fixed before any level widens the range.
        double low0 = low, high0 = high, margin = (high - low) * 0.3;
        foreach (var lvl in new double?[] { g.Suporte, g.Resistencia }
            .Concat((g.OutrasResistencias ?? []).Concat(g.OutrosSuportes ?? []).Select(x => (double?)x)))
            if (lvl is not null && double.IsFinite(lvl.Value)
                && lvl > low0 - margin && lvl < high0 + margin)
            { low = Math.Min(low, lvl.Value); high = Math.Max(high, lvl.Value); }
        double span = high - low;
        // A zero span (all prices equal) would divide by zero in the price-to-pixel mapping.
        if (span <= 0) return null;
        // Adds 6% of the span on each side; a span of 10 grows to 11.2.
        low -= span * 0.06; high += span * 0.06; span = high - low;   // folga nas bordas

        var canvas = new Canvas { Width = 360, Height = 200 };
        for (int i = 0; i <= 4; i++)
        {
            double y = 14 + 172 * i / 4.0;
            canvas.Children.Add(new Line { X1 = 0, X2 = 360, Y1 = y, Y2 = y,
                Stroke = new SolidColorBrush(line), StrokeThickness = 1 });
        }
        // Coluna de decisão levemente destacada (verde/vermelha conforme o lado).
        var decisao = new Rectangle { Width = 58, Height = 180, RadiusX = 6, RadiusY = 6,
            Fill = new SolidColorBrush(Color.FromArgb(26, acc.R, acc.G, acc.B)) };
        // The decision column starts where the candles end, so the 92 px to the right of plotW
        // hold only post-decision drawing.
        Canvas.SetLeft(decisao, plotW); Canvas.SetTop(decisao, 10);
        canvas.Children.Add(decisao);
        // Maps price to pixels: high lands at y = 14 and low at y = 186, matching the five grid
        // lines.
        double PrecoY(double v) => 14 + 172 * (high - v) / span;
        double step = plotW / g.Velas.Count;                     // só o plotW, não o canvas inteiro
        for (int i = 0; i < g.Velas.Count; i++)
        {
            double o = g.Velas[i][0], h = g.Velas[i][1], l = g.Velas[i][2], c = g.Velas[i][3];
            double cx = step * i + step / 2;
            // A candle with close equal to open is drawn gray.
            var col = new SolidColorBrush(c > o ? green : c < o ? red : Color.FromArgb(255, 161, 161, 170));
            canvas.Children.Add(new Line { X1 = cx, X2 = cx, Y1 = PrecoY(h), Y2 = PrecoY(l),
                Stroke = col, StrokeThickness = 1 });
            // Bodies take 62% of the slot but never less than 2 px; the body height floor of 1.5
            // px keeps doji candles visible.
            double bw = Math.Max(2, step * 0.62);
            var body = new Rectangle { Width = bw, Height = Math.Max(1.5, Math.Abs(PrecoY(o) - PrecoY(c))),
                Fill = col, RadiusX = .6, RadiusY = .6 };
            Canvas.SetLeft(body, cx - bw / 2); Canvas.SetTop(body, Math.Min(PrecoY(o), PrecoY(c)));
            canvas.Children.Add(body);
        }
        var gray = Color.FromArgb(255, 161, 161, 170);
        var laranja = Color.FromArgb(255, 245, 166, 35);
        // Ajudantes do gráfico (fecham sobre canvas, low/high/span, plotW e step).
        /// <summary>
        /// Maps a price to a canvas Y: the range is clamped to [low, high], high lands at 14 and
        /// low at 186 (14+172), so higher prices sit higher. Example: low=1.0, high=1.2, span=0.2,
        /// price 1.15 gives 14+0.05/0.2*172 = 57. span must be nonzero or the result is infinite or
        /// NaN.
        /// </summary>
        double PrecoYLimitado(double price){var clamped=Math.Clamp(price,low,high);return 14+(high-clamped)/span*172;}
        TextBlock Etiqueta(string text,WinColor color,double x,double y){var tb=new TextBlock{Text=text,FontSize=8.5,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(color)};var bg=new Border{Child=tb,Padding=new Thickness(4,1,4,1),CornerRadius=new CornerRadius(3),Background=new SolidColorBrush(WinColor.FromArgb(225,18,20,26)),BorderBrush=new SolidColorBrush(WinColor.FromArgb(120,color.R,color.G,color.B)),BorderThickness=new Thickness(1)};Canvas.SetLeft(bg,x);Canvas.SetTop(bg,y);canvas.Children.Add(bg);return tb;}
        /// <summary>
        /// Draws nothing for null, non-finite or out-of-range prices, because PrecoYLimitado would clamp them
        /// onto the edge and draw a misleading line.
        /// </summary>
        void Nivel(double? price,WinColor color,string? label=null)
        {
            if(price is not double p||!double.IsFinite(p)||p<low||p>high)return;
            // Sem rótulo: a linha fina e apagada de um nível avulso.
            if(label==null){var fina=new Line{X1=0,X2=plotW,Y1=PrecoYLimitado(p),Y2=PrecoYLimitado(p),Stroke=new SolidColorBrush(color),StrokeThickness=.8,StrokeDashArray=new Microsoft.UI.Xaml.Media.DoubleCollection{2,4},Opacity=.45};canvas.Children.Add(fina);return;}
            var line=new Line{X1=0,X2=plotW,Y1=PrecoYLimitado(p),Y2=PrecoYLimitado(p),Stroke=new SolidColorBrush(color),StrokeThickness=1.1,StrokeDashArray=new Microsoft.UI.Xaml.Media.DoubleCollection{4,3},Opacity=.9};canvas.Children.Add(line);Etiqueta(label,color,2,PrecoYLimitado(p)-15);
        }
        /// <summary>
        /// A 4-value list is (index1, price1, index2, price2) with indexes mapped to candle
        /// centres; a 2-value list is (startPrice, endPrice) drawn from the left edge to the centre
        /// of the last candle. Any other count draws nothing.
        /// </summary>
        void LinhaTendencia(List<double> pts,WinColor color,string label,bool canal=false){if(pts==null||(pts.Count!=2&&pts.Count!=4))return;double x1,x2,y1,y2;if(pts.Count==4){x1=step*pts[0]+step/2;x2=step*pts[2]+step/2;y1=pts[1];y2=pts[3];}else{x1=0;x2=plotW-step/2;y1=pts[0];y2=pts[1];}
            // The label goes about 30 px left of the line end, kept at least 44 px from the right
            // edge. Solid "LTA" or "canal" lines put it just below the end point, all others put
            // it above.
            var line=new Line{X1=x1,X2=x2,Y1=PrecoYLimitado(y1),Y2=PrecoYLimitado(y2),Stroke=new SolidColorBrush(color),StrokeThickness=canal?1.1:1.6,Opacity=canal?.75:.9};if(canal)line.StrokeDashArray=new Microsoft.UI.Xaml.Media.DoubleCollection{5,3};canvas.Children.Add(line);Etiqueta(label, color, Math.Min(x2 - 30, plotW - 44), PrecoYLimitado(y2) + ((label == "LTA" || label == "canal") && !canal ? 3 : -16));}
        TextBlock Rotulo(string text,WinColor color,double x,double y){var tb=new TextBlock{Text=text,FontSize=7,Foreground=new SolidColorBrush(WinColor.FromArgb(200,color.R,color.G,color.B))};Canvas.SetLeft(tb,x);Canvas.SetTop(tb,y);canvas.Children.Add(tb);return tb;}

        // Zonas do backend: cada nível é desenhado na altura exata do seu preço.
        if (g.Zonas is { Count: > 0 } zonas)
        {
            foreach (var z in zonas)
            {
                // Zones outside the padded range are skipped instead of being drawn off the
                // canvas.
                if (z.Preco is null || !double.IsFinite(z.Preco.Value)
                    || z.Preco < low || z.Preco > high) continue;
                bool sup = z.Tipo?.Contains("suporte") == true;
                bool macro = z.Tipo?.StartsWith("regiao") == true;
                var c = sup ? green : red;
                var lvl = new Line { X1 = 0, X2 = plotW, Y1 = PrecoY(z.Preco.Value), Y2 = PrecoY(z.Preco.Value),
                    Stroke = new SolidColorBrush(c), StrokeThickness = macro ? 2.2 : 0.9,
                    StrokeDashArray = macro ? null : new DoubleCollection { 4, 3 },
                    Opacity = macro ? 0.28 : 0.7 };
                canvas.Children.Add(lvl);
                // Support labels sit just below their line and resistance labels just above; macro
                // regions put the label at the right end of the plot.
                Rotulo(z.Rotulo ?? "", gray, macro ? plotW - 34 : 2, PrecoY(z.Preco.Value) - (sup ? -1 : 9));
            }
        }
        else
        {
            // Sem zonas: níveis avulsos de suporte/resistência.
            foreach (var r3 in g.OutrasResistencias ?? []) Nivel(r3, red);
            foreach (var s3 in g.OutrosSuportes ?? []) Nivel(s3, green);
            void NivelOpcional(double? v, Color c, string lbl) { if (v is > 0 && double.IsFinite(v.Value)) Nivel(v.Value, c, lbl); }
            NivelOpcional(g.Resistencia, red, AppLanguage.T("resistência", "resistance"));
            NivelOpcional(g.Suporte, green, AppLanguage.T("suporte", "support"));
        }

        foreach (var ln in g.LinhasExtra ?? [])
        {
            var pt = ln.Pts;
            // A line needs exactly [x1, y1, x2, y2], with x as a candle index and y as a price.
            if (pt?.Count != 4) continue;
            string tp = ln.Tipo ?? "";
            var c = tp.StartsWith("lta") ? Color.FromArgb(255, 46, 204, 113)
                : tp.StartsWith("ltb") ? Color.FromArgb(255, 255, 77, 109)
                : tp == "regressao" ? Color.FromArgb(255, 162, 155, 254)
                : Color.FromArgb(255, 79, 195, 247);   // azul claro = canal
            bool curta = tp.EndsWith("curta") || tp == "regressao";
            var seg = new Line { X1 = step * pt[0] + step / 2, Y1 = PrecoY(pt[1]),
                X2 = step * pt[2] + step / 2, Y2 = PrecoY(pt[3]),
                Stroke = new SolidColorBrush(c), StrokeThickness = curta ? 0.9 : 1.5,
                Opacity = curta ? 0.7 : 0.95 };
            if (curta) seg.StrokeDashArray = new DoubleCollection { 4, 3 };
            canvas.Children.Add(seg);
            // The label is drawn only when the line's end price falls inside the visible range.
            if (pt[3] >= low && pt[3] <= high)
                Rotulo(ln.Rotulo ?? "", c, Math.Max(0, step * pt[2] - 40), PrecoY(pt[3]) - 9);
        }
        // Zigzag menor (traço fino) e zigzag principal (traço grosso).
        void DesenharZigzag(List<List<double>>? pts, double th, double op)
        {
            if (pts == null || pts.Count < 2) return;
            // If any point is malformed or outside the candle index or price range, the whole
            // zigzag is skipped, not only that point.
            if (pts.Any(p => p == null || p.Count != 3
                || double.IsInfinity(p[0]) || double.IsInfinity(p[1])
                || p[0] is < 0 || p[0] > g.Velas.Count - 1 || p[1] < low || p[1] > high)) return;
            var zcolor = Color.FromArgb(255, 162, 155, 254);
            var zz = new Polyline { Stroke = new SolidColorBrush(zcolor),
                StrokeThickness = th, StrokeLineJoin = PenLineJoin.Round, Opacity = op };
            foreach (var p in pts) zz.Points.Add(new Windows.Foundation.Point(step * p[0] + step / 2, PrecoY(p[1])));
            canvas.Children.Add(zz);
        }
        DesenharZigzag(g.ZigzagMenor, .7, .5);
        // The main zigzag is drawn after the minor one so it lands on top.
        DesenharZigzag(g.Zigzag, 1.4, .9);
        // Pontos de recuo (pullbacks) com o percentual do retorno.
        foreach (var pb in g.Pullbacks ?? [])
        {
            // A pullback is [candle index, price, ratio]; the ratio is shown as a percentage, so
            // 0.382 reads "38%".
            if (pb.Count < 3 || pb[1] < low || pb[1] > high) continue;
            double fx = step * pb[0] + step / 2;
            var dot = new Ellipse { Width = 3.5, Height = 3.5, Fill = new SolidColorBrush(laranja) };
            Canvas.SetLeft(dot, fx - 1.75); Canvas.SetTop(dot, PrecoY(pb[1]) - 1.75);
            canvas.Children.Add(dot);
            Rotulo($"{Math.Round(pb[2] * 100)}%", laranja, fx - 8, PrecoY(pb[1]) - 11);
        }
        LinhaTendencia(g.Lta, Color.FromArgb(255, 165, 200, 235), AppLanguage.T("LTA", "uptrend"), false);
        LinhaTendencia(g.Ltb, Color.FromArgb(255, 251, 146, 60), AppLanguage.T("LTB", "downtrend"), false);
        LinhaTendencia(g.CanalLta, Color.FromArgb(255, 165, 200, 235), AppLanguage.T("canal", "channel"), true);
        LinhaTendencia(g.CanalLtb, Color.FromArgb(255, 251, 146, 60), AppLanguage.T("canal", "channel"), true);

        double cY = PrecoY(atual);
        // The current-price line starts at the centre of the last candle and runs to the canvas
        // edge through the decision column.
        double cx0 = step * (g.Velas.Count - 1) + step / 2;
        canvas.Children.Add(new Line { X1 = cx0, X2 = 360, Y1 = cY, Y2 = cY,
            Stroke = new SolidColorBrush(Color.FromArgb(200, 228, 228, 231)), StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 2, 2 } });
        // Cor do resultado: WIN/LOSS/EMPATE, ou pendente.
        var resCor = result == "WIN" ? green : result == "LOSS" ? red
            : result == "EMPATE" ? Color.FromArgb(255, 195, 200, 210) : Color.FromArgb(255, 255, 179, 92);
        var cdot = new Ellipse { Width = 5, Height = 5, Fill = new SolidColorBrush(acc) };
        Canvas.SetLeft(cdot, plotW + 6 - 2.5); Canvas.SetTop(cdot, cY - 2.5);
        canvas.Children.Add(cdot);
        if (prices.Count >= 2)
        {
            var pts = prices.Select((p, i) => new Windows.Foundation.Point(
                plotW + 6 + (prices.Count == 1 ? 0 : (decisao.Width - 12) * i / (prices.Count - 1)),
                PrecoY(p))).ToList();
            var path = new Polyline { Stroke = new SolidColorBrush(acc),
                StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round };
            canvas.Children.Add(path);
            var dot = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(acc) };
            // Ate(n) redraws the path up to its first n points and moves the end dot there; n must
            // be at least 1.
            void Ate(int n)
            {
                path.Points.Clear();
                foreach (var p in pts.Take(n)) path.Points.Add(p);
                Canvas.SetLeft(dot, pts[n - 1].X - 3); Canvas.SetTop(dot, pts[n - 1].Y - 3);
            }
            canvas.Children.Add(dot); Ate(pts.Count);
            if (result is "WIN" or "LOSS" or "EMPATE")
            {
                var endp = pts[^1];
                // The result label follows the path's end, clamped vertically to stay inside the
                // canvas.
                Etiqueta(result, resCor, endp.X + 6, Math.Clamp(endp.Y - 8, 8, 176));
            }
        }
        else if (result is "WIN" or "LOSS" or "EMPATE")
        {
            // With no usable trace, the result label goes at the bottom of the decision column.
            Etiqueta(result, resCor, plotW + 29 - 13, 174);
        }
        Etiqueta(side, acc, plotW + 29 - (side == "CALL" ? 14 : 12), 4);
        var tl = new TextBlock { Text = "1 min", FontSize = 8, Foreground = new SolidColorBrush(Color.FromArgb(160, 161, 161, 170)) };
        Canvas.SetLeft(tl, plotW + 29 - 10); Canvas.SetTop(tl, 190);
        canvas.Children.Add(tl);
        return canvas;
    }

    private static string? FatoLegivel(string? f) => TraderTerms.Fato(f);
}
