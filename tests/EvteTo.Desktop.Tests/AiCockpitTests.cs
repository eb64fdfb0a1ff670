/*
 * Checks how AiCockpitPage turns the engine's motivo_ia text into the cockpit's Portuguese
 * narrative, splits layer votes and LLM-cited items by side, and labels decision-tree features.
 * The tests set the language to PT first because the expected strings are the Portuguese outputs.
 */
using System.Text.RegularExpressions;
using EvteTo.Desktop.Services;
using EvteTo.Desktop.Views;
using Xunit;

namespace EvteTo.Desktop.Tests;

public class AiCockpitTests
{
    // "Como a IA decidiu": o motivo_ia como o motor (stubs/ws_boot.py) grava, com a análise pós-operação.
    [Fact]
    public void Narrative_tells_the_entry_and_the_price_path_from_the_engine_reasoning()
    {
        AppLanguage.Set("PT");
        // The expected counts, 2 for and 1 against, agree with the two items after "a favor" and
        // the single item after "contra", and "expiracao 1 min" becomes "por 1 minuto".
        var motivo = "DECISAO FINAL: PUT | 2/3 camadas a favor (66%) || a favor: preco perto da resistencia, tendencia de baixa "
            + "|| contra: momento contra || expiracao 1 min || ANALISE POS-OPERACAO: Durante a operacao o preco foi a favor "
            + "desde o inicio: ficou 83% do tempo no lucro, chegou a +1.2 vela a favor e -0.0 contra";
        // The side argument is CALL while the motivo says PUT, and the narrative says PUT, so the
        // entry side shown comes from the motivo text.
        Assert.Equal("Entrei PUT por 1 minuto com 2 fatos a favor e 1 contra.\n\n"
            + "Durante a operação o preço foi a favor desde o começo e segurou: ficou 83% do tempo no lucro, "
            + "chegou a +1.2 vela a favor e -0.0 contra.", AiCockpitPage.BuildAiNarrative(motivo, "CALL"));

        // Motor v8: a leitura das chances e das listas de sinais substitui a frase de entrada.
        var v8 = AiCockpitPage.BuildAiNarrative("MOTOR v8 | P(CALL) 0.63 x P(PUT) 0.24 -> CALL com 63% (limiar 51%) "
            + "| regime TENDENCIA_ALTA | sinais de alta: rompeu topo, pullback | sinais de baixa: pavio || expiracao 1 min", "CALL");
        // Two alta signals (rompeu topo, pullback) and one baixa signal (pavio) give the counts,
        // and regime TENDENCIA_ALTA reads as "tendência de alta".
        Assert.StartsWith("Antes: o mercado estava em tendência de alta; eu vi 2 sinais de alta e 1 de baixa.", v8);
        // The limiar value closes the text as the minimum.
        Assert.EndsWith("(o mínimo é 51%).", v8);
        Assert.DoesNotContain("Entrei", v8);
    }

    // "Conhecimento da IA": votos das camadas pelo lado da entrada e os itens citados pela IA.
    [Fact]
    public void Layer_votes_split_by_the_entered_side_and_cited_items_by_side()
    {
        AppLanguage.Set("PT");
        // With side CALL, the backtest at 62% lands on the favor side and IA1 at 40% on the contra
        // side, IA2 at 50% gives no item, and a behaviour pointing to PUT or a panel that does not
        // approve counts against the entry.
        var (favor, contra) = AiCockpitPage.VotosCamadas("COMITE: backtest 62% | IA1 40% | IA2 50% alta "
            + "|| COMPORTAMENTO alinhamento -3 -> PUT || PAINEL CALL: nota 0.4 | NAO aprova "
            + "|| CONTEXTO 250 VELAS: preco em 20% do range, suporte com 4 toques || RECONFERE vela dos 58s: confirma", "CALL");
        // The CONTEXTO segment gives two favor items, one per comma-separated fact, and the
        // RECONFERE confirmation gives a third.
        Assert.Equal(new[] { "Backtest 62% alta", "250 velas: preço em 20% do range", "Zona com 4 toques (250 velas)",
            "Vela dos 58 s confirmou" }, favor);
        Assert.Equal(new[] { "IA1 40% alta", "Comportamento -3 → PUT", "Painel não aprova" }, contra);

        // Group 1 takes the decision word, group 2 the text in parentheses, and group 3 lets the
        // segment end at "||" or at the end of the text.
        var llm = @"LLM COM MEMORIA:\s*([A-Z ]+?)\s*\((.*?)\)\s*(\|\||$)";
        var rx = Regex.Match("LLM COM MEMORIA: ENTRAR (a favor: suporte forte, alta | contra: pavio) || x", llm);
        // Items after the named label in group 2 are split on commas, with "|" separating the two
        // lists.
        Assert.Equal(new[] { "suporte forte", "alta" }, AiCockpitPage.ItensDoLado("a favor", rx, favor, contra));
        Assert.Equal(new[] { "pavio" }, AiCockpitPage.ItensDoLado("contra", rx, favor, contra));
        // A failed match gives an empty list and does not fall back to the favor or contra lists
        // passed in.
        Assert.Empty(AiCockpitPage.ItensDoLado("contra", Regex.Match("DECISAO FINAL: CALL", llm), favor, contra));
    }

    // Rótulos dos passos da decisão da árvore.
    [Fact]
    public void Tree_step_features_get_readable_labels()
    {
        // Candle numbers in feature names count from zero and are shown counting from one, so
        // candle_2 becomes Vela 3.
        Assert.Equal("Vela 1: corpo", AiCockpitPage.FeatureLabel("candle_0_body"));
        Assert.Equal("Vela 3: pavio superior", AiCockpitPage.FeatureLabel("candle_2_upper_wick"));
        Assert.Equal("Movimento 3 velas", AiCockpitPage.FeatureLabel("trend_3"));
        // The numeric suffix of distance_support_03 does not appear in its label, and a null
        // feature gets the amplitude-variation label.
        Assert.Equal("Distância do suporte", AiCockpitPage.FeatureLabel("distance_support_03"));
        Assert.Equal("Bayes do par: alta", AiCockpitPage.FeatureLabel("pair_bayes_up"));
        Assert.Equal("Variação da amplitude", AiCockpitPage.FeatureLabel(null));
    }
}
