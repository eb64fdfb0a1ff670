using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Login e troca de senha da conta EvteTo pelo mesmo subprocesso ancorado da
/// ContaServidor (desktop_conta.py), mais as credenciais lembradas neste
/// computador (~/.evteto/login_lembrado.json e login_prefill.json).
/// </summary>
public static class DesktopAuthBridge
{
    private static string LembradoPath() => Path.Combine(LocalPrefsStore.UserRoot(), "login_lembrado.json");
    private static string PrefillPath() => Path.Combine(LocalPrefsStore.UserRoot(), "login_prefill.json");

    /// <summary>
    /// requestCode só pede o código ao e-mail; code confere o código; sem os dois vale a senha.
    /// forceThisDevice passa a conta para este computador depois de um device_limit.
    /// </summary>
    public static async Task<AuthLoginResult> LoginAsync(string email, string password, string lang,
        CancellationToken ct, string? code, bool requestCode, bool forceThisDevice)
    {
        using var doc = await ContaServidor.RunAsync(new
        {
            cmd = "login", email, senha = password, codigo = code ?? "",
            pedir_codigo = requestCode, forcar = forceThisDevice,
            device_id = LicenseGuard.DeviceId(), lang,
        }, ct).ConfigureAwait(false);
        var r = doc.RootElement;
        var brokers = r.TryGetProperty("corretoras", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Where(b => b.ValueKind == JsonValueKind.String).Select(b => b.GetString()!).ToList()
            : null;
        return new AuthLoginResult
        {
            Ok = ContaServidor.Bool(r, "ok"),
            Error = ContaServidor.Str(r, "error"),
            Message = ContaServidor.Str(r, "message"),
            Email = ContaServidor.Str(r, "email"),
            PlanId = ContaServidor.Str(r, "plano"),
            DisplayName = ContaServidor.Str(r, "plano_nome"),
            StripeProductId = ContaServidor.Str(r, "stripe_produto"),
            AllowedBrokers = brokers,
            RealAccount = ContaServidor.Bool(r, "real"),
        };
    }

    /// <summary>Troca a senha conferindo a atual; o e-mail devolvido é o da conta.</summary>
    public static async Task<(bool Ok, string? Message, string? Email)> SavePasswordAsync(
        string email, string newPwd, string currentPwd)
    {
        using var doc = await ContaServidor.RunAsync(new
        {
            cmd = "senha", email, senha_atual = currentPwd, senha_nova = newPwd,
            device_id = LicenseGuard.DeviceId(),
        }, default).ConfigureAwait(false);
        var r = doc.RootElement;
        return (ContaServidor.Bool(r, "ok"), ContaServidor.Str(r, "message"), ContaServidor.Str(r, "email"));
    }

    /// <summary>O último e-mail com senha lembrada ("Lembrar senha").</summary>
    public static async Task<(bool Ok, string? Email, string? Password)> LoadSavedCredentialsAsync()
    {
        var o = await Task.Run(Lembrado).ConfigureAwait(false);
        var email = (string?)o["ultimo"];
        var senha = email == null ? null : (string?)o["senhas"]?[Chave(email)];
        return senha == null ? (false, null, null) : (true, email, senha);
    }

    /// <summary>Preenchimento deixado pela troca de senha; vale uma vez (é apagado ao ler).</summary>
    public static (bool Ok, string? Email, string? Password) TryLoadLoginPrefill()
    {
        var path = PrefillPath();
        if (!File.Exists(path)) return (false, null, null);
        try
        {
            var o = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            return (o != null, (string?)o?["email"], (string?)o?["senha"]);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Guarda o preenchimento do próximo login. Uma senha já lembrada para o e-mail passa a ser a
    /// nova, senão o login a trocaria pela antiga.
    /// </summary>
    public static void SaveLoginPrefill(string email, string pwd)
    {
        File.WriteAllText(PrefillPath(), new JsonObject { ["email"] = email, ["senha"] = pwd }.ToJsonString());
        if (SenhaLembrada(email) != null) LembrarSenha(email, pwd, true);
    }

    public static string? SenhaLembrada(string email)
    {
        try { return (string?)Lembrado()["senhas"]?[Chave(email)]; }
        catch { return null; }
    }

    /// <summary>lembrar=true guarda a senha do e-mail; false a esquece.</summary>
    public static void LembrarSenha(string email, string pwd, bool lembrar)
    {
        var o = Lembrado();
        var senhas = o["senhas"] as JsonObject ?? new JsonObject();
        o["senhas"] = senhas;
        if (lembrar)
        {
            senhas[Chave(email)] = pwd;
            o["ultimo"] = email.Trim();
        }
        else
        {
            senhas.Remove(Chave(email));
            if (Chave((string?)o["ultimo"] ?? "") == Chave(email)) o.Remove("ultimo");
        }
        File.WriteAllText(LembradoPath(), o.ToJsonString());
    }

    /// <summary>Arquivo ausente ou ilegível conta como nada lembrado.</summary>
    private static JsonObject Lembrado()
    {
        try { return JsonNode.Parse(File.ReadAllText(LembradoPath())) as JsonObject ?? new(); }
        catch { return new(); }
    }

    private static string Chave(string email) => email.Trim().ToLowerInvariant();
}
