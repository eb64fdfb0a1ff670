using System.Text.Json;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Sessão do login por código guardada em ~/.evteto/sessao_login.json: enquanto vale, o mesmo
/// e-mail entra sem pedir outro código.
/// </summary>
public static class SessaoLogin
{
    public static readonly TimeSpan Validade = TimeSpan.FromHours(12);

    private sealed record Arquivo(AuthLoginResult Result, DateTime ExpiresUtc);

    private static string Caminho() => Path.Combine(LocalPrefsStore.UserRoot(), "sessao_login.json");

    /// <summary>Null sem sessão, com arquivo ilegível ou vencido (o vencido é apagado).</summary>
    public static async Task<(AuthLoginResult Result, DateTime ExpiresUtc)?> CarregarAsync()
    {
        try
        {
            var path = Caminho();
            if (!File.Exists(path)) return null;
            var a = JsonSerializer.Deserialize<Arquivo>(await File.ReadAllTextAsync(path).ConfigureAwait(false));
            if (a?.Result is not { Ok: true } || string.IsNullOrWhiteSpace(a.Result.Email)) return null;
            // Vencida, ou com prazo além do que uma sessão dura (arquivo mexido): não vale.
            if (a.ExpiresUtc <= DateTime.UtcNow || a.ExpiresUtc > DateTime.UtcNow.Add(Validade)) { Apagar(); return null; }
            // A conta REAL só vem do servidor: quem entra pela sessão salva fica no DEMO.
            a.Result.RealAccount = false;
            return (a.Result, a.ExpiresUtc);
        }
        catch { return null; }
    }

    /// <summary>Só um login aceito vira sessão; vale por <see cref="Validade"/> a partir de agora.</summary>
    public static async Task SalvarAsync(AuthLoginResult result)
    {
        if (result is not { Ok: true }) return;
        var json = JsonSerializer.Serialize(new Arquivo(result, DateTime.UtcNow.Add(Validade)));
        await File.WriteAllTextAsync(Caminho(), json).ConfigureAwait(false);
    }

    public static void Apagar()
    {
        try { File.Delete(Caminho()); } catch { }
    }
}
