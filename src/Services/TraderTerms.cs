namespace EvteTo.Desktop.Services;

/// <summary>Códigos de fato do motor (fatos_favor/fatos_contra) em português de trader.</summary>
public static class TraderTerms
{
    private static readonly Dictionary<string, string> Fatos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tendencia_alta"] = "Tendência de alta",
        ["tendencia_baixa"] = "Tendência de baixa",
        ["perto_suporte"] = "Preço perto do suporte",
        ["perto_resistencia"] = "Preço perto da resistência",
        ["rompeu_resistencia"] = "Rompeu a resistência",
        ["rompeu_suporte"] = "Rompeu o suporte",
        ["vela_forca_alta"] = "Vela de força compradora",
        ["vela_forca_baixa"] = "Vela de força vendedora",
        ["pavio_rejeicao_baixo"] = "Pavio de rejeição embaixo",
        ["pavio_rejeicao_alto"] = "Pavio de rejeição em cima",
        ["lateral"] = "Mercado lateral",
        ["volatilidade_alta"] = "Volatilidade alta",
        ["pullback"] = "Pullback na tendência",
        ["exaustao"] = "Sinal de exaustão",
    };

    /// <summary>Null para código vazio ou desconhecido.</summary>
    public static string? Fato(string? fato) =>
        !string.IsNullOrWhiteSpace(fato) && Fatos.TryGetValue(fato.Trim(), out var texto) ? texto : null;
}
