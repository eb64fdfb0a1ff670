/*
 * Turns the engine's fact codes into Portuguese phrases for display, matching a code
 * case-insensitively after trimming and giving null for a blank or unknown code.
 */
namespace EvteTo.Desktop.Services;

/// <summary>Códigos de fato do motor (fatos_favor/fatos_contra) em português de trader.</summary>
public static class TraderTerms
{
    /// <summary>
    /// OrdinalIgnoreCase makes "Tendencia_Alta" and "tendencia_alta" map to the same phrase; a new
    /// code needs an entry here or it shows nothing.
    /// </summary>
    private static readonly Dictionary<string, string> Fatos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["perto_suporte"] = "Preço perto do suporte",
        ["perto_resistencia"] = "Preço perto da resistência",
        ["meio_faixa"] = "Preço no meio da faixa",
        ["tendencia_alta"] = "Tendência de alta",
        ["tendencia_baixa"] = "Tendência de baixa",
        ["momento_contra"] = "Momento contra a entrada",
        ["faixa_estreita"] = "Faixa de preço estreita",
        ["sem_direcao"] = "Mercado sem direção clara",
    };

    /// <summary>Null para código vazio ou desconhecido.</summary>
    public static string? Fato(string? fato) =>
        !string.IsNullOrWhiteSpace(fato) && Fatos.TryGetValue(fato.Trim(), out var texto) ? texto : null;
}
