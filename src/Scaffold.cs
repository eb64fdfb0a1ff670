// TEMPORARY compile scaffold for the views branch only. Replaced at merge by the real classes of issues 3, 4, 5.
namespace EvteTo.Desktop.Services;

public sealed class AuthLoginResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public string? Email { get; set; }
    public string? PlanId { get; set; }
    public string? DisplayName { get; set; }
    public string? StripeProductId { get; set; }
    public IEnumerable<string>? AllowedBrokers { get; set; }
    public bool RealAccount { get; set; }
}

public static class DesktopAuthBridge
{
    public sealed record Credenciais(bool Ok, string? Email, string? Password);
    public sealed record SenhaResultado(bool Ok, string? Message, string? Email);
    public static Task<Credenciais> LoadSavedCredentialsAsync() => Task.FromResult(new Credenciais(false, null, null));
    public static Credenciais TryLoadLoginPrefill() => new(false, null, null);
    public static string? SenhaLembrada(string email) => null;
    public static void LembrarSenha(string email, string pwd, bool lembrar) { }
    public static void SaveLoginPrefill(string email, string pwd) { }
    public static Task<AuthLoginResult> LoginAsync(string email, string password, string lang, CancellationToken ct = default,
        string? code = null, bool requestCode = false, bool forceThisDevice = false) =>
        Task.FromResult(new AuthLoginResult { Ok = true, Email = email, PlanId = "pro", DisplayName = "Scaffold" });
    public static Task<SenhaResultado> SavePasswordAsync(string email, string newPwd, string currentPwd) =>
        Task.FromResult(new SenhaResultado(true, null, email));
}

public static class SessaoLogin
{
    public static Task<(AuthLoginResult Result, DateTime ExpiresUtc)?> CarregarAsync() =>
        Task.FromResult<(AuthLoginResult Result, DateTime ExpiresUtc)?>(null);
    public static Task SalvarAsync(AuthLoginResult r) => Task.CompletedTask;
    public static void Apagar() { }
}

public static class VozIa
{
    public static void Falar(string texto) { }
    public static bool Ocupada => false;
    public static bool Falando => false;
    public static float Nivel => 0;
    public static bool Ligada => !Mudo;
    public static bool Mudo { get; set; }
    public static string Saudacao() => "Bom dia";
}
