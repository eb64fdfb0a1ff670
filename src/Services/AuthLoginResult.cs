namespace EvteTo.Desktop.Services;

/// <summary>Resultado do login na conta EvteTo (código do e-mail ou senha).</summary>
public sealed class AuthLoginResult
{
    public bool Ok { get; set; }
    /// <summary>device_limit, bad_password, bad_code, account, no_license, subscription ou outro.</summary>
    public string? Error { get; set; }
    public string? Message { get; set; }
    public string? Email { get; set; }
    public string? PlanId { get; set; }
    public string? DisplayName { get; set; }
    public string? StripeProductId { get; set; }
    public IReadOnlyList<string>? AllowedBrokers { get; set; }
    public bool RealAccount { get; set; }
}
