/*
 * Decides whether use may continue by asking the account server, with a 24-hour grace period when
 * no answer succeeds. DeviceId keeps a random id in a file under the user root. CheckAsync lets
 * sessions without an email through and stores the time of each success. It denies use on account
 * or session errors and otherwise allows use until 24 hours after the last success.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Xaml;

namespace EvteTo.Desktop.Services;

public static class LicenseGuard
{
    /// <summary>
    /// In every result built here, Blocked is the inverse of Allowed.
    /// </summary>
    public sealed record GuardResult(bool Allowed, string Message, bool Blocked);

    /// <summary>
    /// Shared across calls; MinValue means no check has run yet.
    /// </summary>
    private static DateTime _lastOkUtc = DateTime.MinValue;
    public static string? LastMessage { get; private set; }

    public static string DeviceId()
    {
        try
        {
            string dir = LocalPrefsStore.UserRoot();
            string path = Path.Combine(dir, "device_id.txt");
            if (File.Exists(path))
            {
                string id = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }
            string gen = Guid.NewGuid().ToString("N");
            // Stored so later calls return the same id; if the folder cannot be used, machine and
            // user names are returned instead.
            File.WriteAllText(path, gen, new System.Text.UTF8Encoding(false));
            return gen;
        }
        catch { return Environment.MachineName + "-" + Environment.UserName; }
    }

    /// <summary>Sessão expirada / sem conta: não usa plano offline.</summary>
    public static async Task<GuardResult> CheckAsync(CancellationToken ct = default)
    {
        string email = (AuthSession.Email ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(email))
            return new GuardResult(true, "Sem email de sessao", false);

        // The first call counts as a success time, so the 24-hour grace starts from it even if the
        // server never answers.
        if (_lastOkUtc == DateTime.MinValue) _lastOkUtc = DateTime.UtcNow;

        var conta = await ContaServidor.GetContaAsync(ct).ConfigureAwait(false);
        if (conta.Ok)
        {
            _lastOkUtc = DateTime.UtcNow;
            LastMessage = "OK";
            return new GuardResult(true, "Licenca OK", false);
        }

        switch (conta.Erro)
        {
            case "conta_bloqueada":
                return new GuardResult(false, "Conta bloqueada pelo administrador EvteTo.", true);
            case "sessao_encerrada":
            case "refresh_invalido":
            case "nao_logado":
            case "token_invalido":
            case "conta_inexistente":
                return new GuardResult(false, conta.Mensagem ?? "Sessao encerrada. Faca login de novo.", true);
        }

        // Any other error, such as no connection, is allowed while the last success (or first
        // call) is under 24 hours old.
        if (_lastOkUtc > DateTime.UtcNow.AddHours(-24))
            return new GuardResult(true, "Offline · usando ultima verificacao", false);

        return new GuardResult(false, "Sem conexao com o servidor EvteTo ha mais de 24h.", true);
    }
}
