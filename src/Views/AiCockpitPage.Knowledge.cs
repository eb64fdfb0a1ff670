/*
 * Turns the free-text reason a trading engine gives for one round into a WinUI card that shows,
 * side by side, what counted for and against the chosen side, with percentage bars underneath.
 * BuildConhecimentoIa is the entry point and hands the text to the v8 or tree readers when their
 * markers appear; otherwise it parses the memory-LLM and final-decision fragments itself. The v8
 * path first parses the text with LerV8 and then builds signal columns and probability bars from
 * the result. LerArvore only parses the tree fragment into numbers. Each builder returns null when
 * the text lacks what it needs, so callers can skip the card entirely.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage : Page
{
    // ================================================================
    // Lê o motivo da rodada e desenha, em linguagem de gente, o que a IA
    // viu e por que decidiu.
    // ================================================================
    private static FrameworkElement? BuildConhecimentoIa(
        string? motivo, string side,
        List<string>? todosFavor = null, List<string>? todosContra = null)
    {
        // An empty or blank reason yields no card. The marker checks run in order, so a reason
        // containing both "MOTOR v8" and "ARVORE: " is always drawn by the v8 builder.
        if (string.IsNullOrWhiteSpace(motivo)) return null;
        if (motivo.Contains("MOTOR v8"))
            return BuildConhecimentoV8(motivo, side);
        if (motivo.Contains("ARVORE: "))
            return BuildConhecimentoArvore(motivo, side);
        // Captures the uppercase action word after the memory-LLM label, then its parenthesised
        // detail, ending at "||" or the end of the text. For example, "LLM COM MEMORIA: ENTRAR
        // (...) ||" gives group 1 "ENTRAR".
        var rx = System.Text.RegularExpressions.Regex.Match(
            motivo, @"LLM COM MEMORIA:\s*([A-Z ]+?)\s*\((.*?)\)\s*(\|\||$)");
        // For "DECISAO FINAL: CALL | 5/7 camadas a favor (71%", group 2 is 5, group 3 is 7 and
        // group 4 is "71". The closing parenthesis is not required.
        var decFinal = System.Text.RegularExpressions.Regex.Match(
            motivo,
            @"DECISAO FINAL:\s*(CALL|PUT)\s*\|\s*(\d+)/(\d+) camadas a favor \((\d+)%");
        // Picks up a memory hit rate such as "memoria 6/10 = 60%", which feeds the memory bar
        // further down.
        var memOf = System.Text.RegularExpressions.Regex.Match(
            motivo, @"memoria (\d+)/(\d+) = (\d+)%");
        // At least one of the two main fragments has to match. The memory rate on its own is not
        // enough to build a card.
        if (!rx.Success && !decFinal.Success) return null;

        var muted = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 161, 161, 170));

        var card = new StackPanel { Spacing = 10 };

        // --- cabeçalho: veredito da IA -------------------------------------
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = AppLanguage.T("Conhecimento da IA", "AI knowledge"),
            FontSize = 13, FontWeight = FontWeights.SemiBold,
        });
        // The action label only appears when the memory-LLM fragment matched. It sits in the
        // auto-width right column, next to the title.
        if (rx.Success)
        {
            var acao = rx.Groups[1].Value.Trim();
            // "ENTRAR" and "INVERTER" get their own wording with the side in it. Any other action
            // word shows as staying out.
            var rotuloAcao = acao == "ENTRAR"
                ? AppLanguage.T($"IA: entrar {side}", $"AI: enter {side}")
                : acao == "INVERTER"
                    ? AppLanguage.T($"IA: inverter → {side}", $"AI: reverse → {side}")
                    : AppLanguage.T($"IA: ficar de fora", $"AI: stay out");
            var acaoTxt = new TextBlock
            {
                Text = rotuloAcao,
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = muted,
            };
            Grid.SetColumn(acaoTxt, 1);
            header.Children.Add(acaoTxt);
        }
        card.Children.Add(header);

        // --- voto por camada dos motores (IA1/IA2) ---
        var (camFavor, camContra) = VotosCamadas(motivo, side);
        // Coluna a favor/contra: votos das camadas (■), fatos citados pela IA (●) e os demais fatos (○).
        StackPanel Secao(string titulo,List<string> citados,List<string>? todos,Windows.UI.Color cor,SolidColorBrush muted)
        {var pel=titulo.StartsWith(AppLanguage.T("A favor","For"))?camFavor:camContra;var fatos=citados.Concat(todos??new()).Distinct().ToList();int total=fatos.Count+pel.Count;var s=new StackPanel{Spacing=5};
            s.Children.Add(new TextBlock{Text=$"{titulo} · {total}",FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(cor)});
            if(total==0)s.Children.Add(new TextBlock{Text=AppLanguage.T("nada","none"),FontSize=11,Foreground=muted});
            // Layer votes come first, each with a small filled square in the column colour.
            foreach(var c in pel){var row=new StackPanel{Orientation=Orientation.Horizontal,Spacing=6};row.Children.Add(new Rectangle{Width=6,Height=6,RadiusX=1,RadiusY=1,Fill=new SolidColorBrush(cor),VerticalAlignment=VerticalAlignment.Center});row.Children.Add(new TextBlock{Text=c,FontSize=11.5,TextWrapping=TextWrapping.Wrap,MaxWidth=150});s.Children.Add(row);}
            // Facts the AI cited get a filled dot and full opacity. The remaining chart facts get
            // an outlined dot at 70% opacity, which matches the legend below.
            foreach(var f in fatos){bool cit=citados.Contains(f);var row=new StackPanel{Orientation=Orientation.Horizontal,Spacing=6};row.Children.Add(cit?new Ellipse{Width=6,Height=6,Fill=new SolidColorBrush(cor),VerticalAlignment=VerticalAlignment.Center}:new Ellipse{Width=6,Height=6,Stroke=new SolidColorBrush(cor),StrokeThickness=1,VerticalAlignment=VerticalAlignment.Center});row.Children.Add(new TextBlock{Text=FatoLegivel(f),FontSize=11.5,TextWrapping=TextWrapping.Wrap,MaxWidth=150,Opacity=cit?1:.7});s.Children.Add(row);}
            return s;
        }

        // --- duas colunas: a favor x contra ---------
        var columns = new Grid { ColumnSpacing = 14 };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The "for" column is green when the side is "CALL" and red for any other side. The
        // "against" column always uses a neutral grey.
        var corLado = side == "CALL"
            ? Windows.UI.Color.FromArgb(255, 167, 243, 196)
            : Windows.UI.Color.FromArgb(255, 253, 186, 186);

        columns.Children.Add(Secao(AppLanguage.T($"A favor do {side}", $"For the {side}"),
            ItensDoLado("a favor", rx, camFavor, camContra), todosFavor, corLado, muted));
        var colD = Secao(AppLanguage.T($"Contra o {side}", $"Against the {side}"),
            ItensDoLado("contra", rx, camFavor, camContra), todosContra,
            Windows.UI.Color.FromArgb(255, 190, 190, 198), muted);
        Grid.SetColumn(colD, 1);
        columns.Children.Add(colD);
        card.Children.Add(columns);

        card.Children.Add(new TextBlock
        {
            Text = AppLanguage.T("■ voto das camadas (IA1, IA2, painel...)   ● citado pela IA   ○ também no gráfico",
                "■ layer vote (AI1, AI2, panel...)   ● cited by the AI   ○ also on the chart"),
            FontSize = 10, Foreground = muted,
            TextWrapping = TextWrapping.Wrap,
        });

        // --- termômetros -------------------------------------------------
        int memHit = 0, memOf2 = 0;
        // The bar is drawn only if both numbers parse and the total is positive, so the division
        // cannot hit zero. With 6 of 10, frac is 0.6 and the label is "6 of 10 · 60%". It is green
        // because 12 >= 10; a rate of 4 of 10 would be red.
        if (memOf.Success
            && int.TryParse(memOf.Groups[1].Value, out memHit)
            && int.TryParse(memOf.Groups[2].Value, out memOf2)
            && memOf2 > 0)
        {
            var frac = (double)memHit / memOf2;
            Barra(card, muted, AppLanguage.T("Memória: cenários iguais que ganharam",
                "Memory: similar setups that won"),
                $"{memHit} {AppLanguage.T("de", "of")} {memOf2} · {frac * 100:0}%",
                frac, memHit * 2 >= memOf2
                    ? Windows.UI.Color.FromArgb(190, 156, 214, 180)
                    : Windows.UI.Color.FromArgb(190, 236, 172, 172));
        }
        // The percentage text comes straight from the captured group, but the bar length is
        // recomputed from the two counts. With 5/7 the bar fills about 0.714, while the text shows
        // the engine's own "71%".
        if (decFinal.Success
            && int.TryParse(decFinal.Groups[2].Value, out var camadasFavor)
            && int.TryParse(decFinal.Groups[3].Value, out var camTotal)
            && camTotal > 0)
        {
            Barra(card, muted, AppLanguage.T("Camadas do motor a favor", "Engine layers in favor"),
                $"{camadasFavor} {AppLanguage.T("de", "of")} {camTotal} · {decFinal.Groups[4].Value}%",
                (double)camadasFavor / camTotal,
                Windows.UI.Color.FromArgb(200, 255, 179, 92));
        }

        // A faint one-pixel line sits above the card to separate it from whatever comes before it
        // on the page.
        var outer = new StackPanel { Spacing = 10 };
        outer.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(35, 161, 161, 170)),
        });
        outer.Children.Add(card);
        return outer;
    }

    // ================================================================
    // Leitura do motivo do motor v8.
    // "P(CALL) 0.63 x P(PUT) 0.24 -> CALL com 63% (limiar 51%)"
    // ================================================================
    private static (double pCall, double pPut, double conf, string limiar, string regime,
        List<string> sinaisAlta, List<string> sinaisBaixa)? LerV8(string motivo)
    {
        // A shorthand for Regex.Match, used by both the list reader and the probability reader.
        static System.Text.RegularExpressions.Match M(string t, string p)
            => System.Text.RegularExpressions.Regex.Match(t, p);

        List<string> Lista(string nome)
        {
            // Takes the text after "<nome>:" up to the next "| sinais de", a "||" or the end.
            // Entries are separated by ", " and a lone "-" means empty. For example, "sinais de
            // alta: rsi baixo, martelo | sinais de baixa: -" gives two bullish signals and no
            // bearish ones.
            var m = M(motivo, nome + @":\s*(.*?)\s*(?:\| sinais de|\|\||$)");
            if (!m.Success) return [];
            return m.Groups[1].Value
                .Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(x => x != "-")
                .ToList();
        }

        // The invariant culture makes "0.63" parse with a dot decimal on any system locale.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // For "P(CALL) 0.63 x P(PUT) 0.24 -> CALL com 63% (limiar 51%)" this gives 0.63, 0.24, 63
        // and "51". The probabilities are fractions, but the confidence is in percent.
        var probs = M(motivo, @"P\(CALL\)\s*([\d.]+)\s*x\s*P\(PUT\)\s*([\d.]+)\s*->\s*(?:CALL|PUT) com ([\d.]+)%\s*\(limiar (\d+)%\)");
        // Without the probability fragment there is nothing to show, so the whole v8 card is
        // skipped.
        if (!probs.Success) return null;

        // The regime is optional. When it is missing, an empty string is returned and the
        // "Market:" line is not shown.
        var regime = M(motivo, @"\| regime ([A-Z_]+)");
        return (
            double.Parse(probs.Groups[1].Value, ci),
            double.Parse(probs.Groups[2].Value, ci),
            double.Parse(probs.Groups[3].Value, ci),
            probs.Groups[4].Value,
            regime.Success ? regime.Groups[1].Value : "",
            Lista("sinais de alta"),
            Lista("sinais de baixa"));
    }

    /// <summary>
    /// The three known regimes get translated text. Any other code just has its underscores turned
    /// into spaces and is lower-cased, so "FOO_BAR" becomes "foo bar".
    /// </summary>
    private static string RegimeLegivel(string r) => r switch
    {
        "TENDENCIA_ALTA" => AppLanguage.T("tendência de alta", "uptrend"),
        "TENDENCIA_BAIXA" => AppLanguage.T("tendência de baixa", "downtrend"),
        "LATERAL" => AppLanguage.T("lateral", "sideways"),
        _ => r.Replace('_', ' ').ToLowerInvariant(),
    };

    // ================================================================
    // A mesma tela para a IA v8 (rede neural): os sinais de alta e de baixa
    // que ela viu e as chances que deu a cada lado.
    // ================================================================
    private static FrameworkElement? BuildConhecimentoV8(string motivo, string side)
    {
        // A null result from LerV8 passes straight up, so the caller gets no card at all.
        var v8 = LerV8(motivo);
        if (v8 is null) return null;
        var (pCall, pPut, conf, limiar, regime, sinaisAlta, sinaisBaixa) = v8.Value;

        var muted = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 161, 161, 170));
        var green = Windows.UI.Color.FromArgb(255, 122, 201, 155);
        var red = Windows.UI.Color.FromArgb(255, 228, 136, 136);

        var card = new StackPanel { Spacing = 10 };

        // --- duas colunas de sinais que a IA viu --------------------------
        static StackPanel Coluna(string titulo, List<string> itens, Windows.UI.Color cor, SolidColorBrush muted)
        {
            var col = new StackPanel { Spacing = 5 };
            col.Children.Add(new TextBlock
            {
                Text = $"{titulo} · {itens.Count}",
                FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(cor),
            });
            if (itens.Count == 0)
                col.Children.Add(new TextBlock
                {
                    Text = AppLanguage.T("nada", "none"), FontSize = 11, Foreground = muted,
                });
            foreach (var s in itens)
            {
                var linha = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                linha.Children.Add(new Ellipse
                {
                    Width = 6, Height = 6,
                    Fill = new SolidColorBrush(cor),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                linha.Children.Add(new TextBlock
                {
                    Text = s, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 150,
                });
                col.Children.Add(linha);
            }
            return col;
        }

        // --- barra de porcentagem: título, valor e trilho -------------------
        void Barra(string titulo, double frac, Windows.UI.Color cor)
        {
            // Row 0 holds the title and the value, and row 1 holds the track, which spans both
            // columns.
            var linha = new Grid { RowSpacing = 4 };
            linha.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            linha.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.Children.Add(new TextBlock { Text = titulo, FontSize = 11.5, Foreground = muted });
            var valor = new TextBlock
            {
                Text = $"{100 * frac:0.0}%",
                FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            };
            Grid.SetColumn(valor, 1);
            linha.Children.Add(valor);
            var trilho = new Grid
            {
                Height = 5,
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 161, 161, 170)),
            };
            // The two star columns split the track in proportion to frac and 1 − frac. The fill
            // Border sits in column 0, so 0.63 fills 63%. Clamping keeps both weights between
            // 0.001 and 1, so a value of 0, 1 or outside that range still gives two valid columns.
            // At frac 1 the fill covers almost the whole track.
            trilho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(frac, 0.001, 1), GridUnitType.Star) });
            trilho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(1 - frac, 0.001, 1), GridUnitType.Star) });
            trilho.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(cor),
            });
            Grid.SetRow(trilho, 1);
            Grid.SetColumnSpan(trilho, 2);
            linha.Children.Add(trilho);
            // The bar is added straight to the enclosing card, so bars appear in the order Barra
            // is called, after the columns.
            card.Children.Add(linha);
        }

        // --- cabeçalho ------------------------------------------------------
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = AppLanguage.T("Antes: o que a IA v8 viu", "Before: what the v8 AI saw"),
            FontSize = 13, FontWeight = FontWeights.SemiBold,
        });
        var tipo = new TextBlock
        {
            Text = AppLanguage.T("rede neural · sem regras", "neural network · no rules"),
            FontSize = 11, Foreground = muted,
        };
        Grid.SetColumn(tipo, 1);
        header.Children.Add(tipo);
        card.Children.Add(header);
        if (regime.Length > 0)
            card.Children.Add(new TextBlock
            {
                Text = AppLanguage.T("Mercado: ", "Market: ") + RegimeLegivel(regime),
                FontSize = 11.5, Foreground = muted,
            });

        var columns = new Grid { ColumnSpacing = 14 };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // These are copies, so a family label can be inserted without changing the lists returned
        // by LerV8.
        var alta = sinaisAlta.ToList();
        var baixa = sinaisBaixa.ToList();
        // For "FAMILIA 3 no fundo ... DEPOIS: subiu (…)" this captures "3" and "subiu ". The
        // captured text stops at the first '(', ';', '/' or '|'.
        var familia = System.Text.RegularExpressions.Regex.Match(
            motivo, @"FAMILIA (\d+) no (fundo|topo).*?DEPOIS:\s*([^(;/|]+)");
        if (familia.Success)
        {
            var rotulo = AppLanguage.T(
                $"Família {familia.Groups[1].Value} · {familia.Groups[3].Value.Trim()}",
                $"Family {familia.Groups[1].Value} · {familia.Groups[3].Value.Trim()}");
            // The family label goes to the top of the bullish column for a CALL. For any other
            // side it goes to the top of the bearish column.
            if (side == "CALL")
                alta.Insert(0, rotulo);
            else
                baixa.Insert(0, rotulo);
        }
        columns.Children.Add(Coluna(AppLanguage.T("Sinais de alta", "Bullish signals"), alta, green, muted));
        var colBaixa = Coluna(AppLanguage.T("Sinais de baixa", "Bearish signals"), baixa, red, muted);
        Grid.SetColumn(colBaixa, 1);
        columns.Children.Add(colBaixa);
        card.Children.Add(columns);

        // --- termômetros da rede -------------------------------------------
        Barra(AppLanguage.T("Rede neural: chance de CALL", "Neural network: CALL chance"),
            pCall, Windows.UI.Color.FromArgb(190, 156, 214, 180));
        // pCall and pPut are used directly as fractions. They are not made to add up to 1, so the
        // two bars can total less than 100%.
        Barra(AppLanguage.T("Rede neural: chance de PUT", "Neural network: PUT chance"),
            pPut, Windows.UI.Color.FromArgb(190, 236, 172, 172));
        // The confidence arrives in percent and is divided by 100 for the bar. The threshold is
        // only shown in the title and does not change the bar.
        Barra(AppLanguage.T($"Confiança no {side} (precisa de {limiar}%)", $"Confidence in {side} (needs {limiar}%)"),
            conf / 100, Windows.UI.Color.FromArgb(200, 255, 179, 92));

        var outer = new StackPanel { Spacing = 10 };
        outer.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(35, 161, 161, 170)),
        });
        outer.Children.Add(card);
        return outer;
    }

    // ================================================================
    // A IA da árvore de decisão: o motivo dela traz o esqueleto da árvore
    // ("ARVORE: pcall=... pput=... minimo=... prova=... n_prova=... conhece=...").
    // ================================================================
    private static (double pCall, double pPut, double minimo, double prova, int nProva, long conhece)? LerArvore(string motivo)
    {
        // The fields must come in exactly this order, separated by single spaces. For example,
        // "ARVORE: pcall=0.6 pput=0.3 minimo=0.55 prova=0.7 n_prova=40 conhece=1200" gives (0.6,
        // 0.3, 0.55, 0.7, 40, 1200).
        var m = System.Text.RegularExpressions.Regex.Match(motivo,
            @"ARVORE: pcall=([\d.]+) pput=([\d.]+) minimo=([\d.]+) prova=([\d.]+) n_prova=(\d+) conhece=(\d+)");
        // If any field is missing or out of order, the match fails and the result is null rather
        // than a partial tuple.
        if (!m.Success) return null;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        return (
            double.Parse(m.Groups[1].Value, ci), double.Parse(m.Groups[2].Value, ci),
            double.Parse(m.Groups[3].Value, ci), double.Parse(m.Groups[4].Value, ci),
            int.Parse(m.Groups[5].Value), long.Parse(m.Groups[6].Value));
    }
}
