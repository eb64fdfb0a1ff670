using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvteTo.Desktop.Services;

public sealed class AppUpdateChecker
{
    private const string VersionUrl = "https://updates.example/version.json";

    // Versão LIDA do assembly (InformationalVersion).
    public static readonly string CurrentVersion = LerVersao();

    // SHA-256 esperado por URL de download — só entra aqui depois de verificar a
    // assinatura da entrada do manifesto (version.json.versions[] ou campos no topo).
    public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> ExpectedSha256 = new();

    // Chave pública do manifesto (ECDSA P-256). Protege contra adulteração do
    // version.json (troca de conteúdo p/ entregar .exe malicioso).
    private const string ChavePublica =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfv5O/froeskJLyq/E7VtdZVC66lBxai3ltJmatcG2i5dZ7X1Gbm2RfbPhRR0pjotTJKJRdmzwoqKjkVN762aNA==";

    /// <summary>Versão do assembly (InformationalVersion, sem o "+metadata" do SourceLink),
    /// fallback "0.0.0" se ausente.</summary>
    private static string LerVersao()
    {
        var info = typeof(AppUpdateChecker).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault();
        var v = info?.InformationalVersion;
        // Only the part before '+' is kept, so "1.4.0+abc" becomes "1.4.0".
        return string.IsNullOrWhiteSpace(v) ? "0.0.0" : v.Split('+')[0];
    }

    public sealed record UpdateInfo(
        bool Available,
        string LatestVersion,
        string DownloadUrl,
        string Message);

    public async Task<UpdateInfo> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // The 6 second timeout keeps a slow server from holding up the check.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("EvteTo-Desktop/1.0");

            var json = await http.GetStringAsync(VersionUrl, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Forma MULTI-CANAL versionada:
            // version.json.versions[] = [{version, download_url, sha256, assinatura}, ...].
            // Escolhe o ASSINADO de MAIOR versão. O SHA é guardado por entrada e
            // consultado pelo download_url.
            string? latest = null, url = null;
            if (root.TryGetProperty("versions", out var versions) && versions.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in versions.EnumerateArray())
                {
                    var v = EntradaAssinada(e, out var u);
                    // Unsigned or invalid entries yield null and are skipped. When two entries
                    // have equal versions, the first one seen is kept.
                    if (v is not null && (latest is null || Compare(v, latest) > 0)) { latest = v; url = u; }
                }
            }
            // Fallback: forma de topo (compat com o version.json antigo).
            if (latest is null) latest = EntradaAssinada(root, out url);

            // When nothing signed is found, the current version is reported and no download url is
            // given.
            if (string.IsNullOrWhiteSpace(latest))
                return new UpdateInfo(false, CurrentVersion, null, $"Versão {CurrentVersion}");

            // An equal or older signed version is reported as up to date, with no url.
            return Compare(latest, CurrentVersion) > 0
                ? new UpdateInfo(true, latest, url, $"Nova versão {latest}")
                : new UpdateInfo(false, latest, null, $"Versão {CurrentVersion} atualizada");
        }
        catch
        {
            // Any failure lands here and is reported as offline, including a timeout,
            // cancellation, an HTTP error or malformed JSON.
            return new UpdateInfo(false, CurrentVersion, null, $"Versão {CurrentVersion} · offline");
        }
    }

    /// <summary>True se a assinatura de {version, download_url, sha256} confere com a
    /// chave pública.</summary>
    internal static bool AssinaturaConfere(string versao, string url, string sha, string assinatura)
    {
        // An empty signature is rejected before the key is imported.
        if (string.IsNullOrWhiteSpace(assinatura)) return false;
        try
        {
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ChavePublica), out _);
            // The signed text is "EvteTo|version|url|sha" with the sha in lowercase, so the case
            // of the hex in the manifest never changes the result. The url goes in untrimmed,
            // exactly as it appears in the manifest.
            var conteudo = System.Text.Encoding.UTF8.GetBytes($"EvteTo|{versao}|{url}|{sha.ToLowerInvariant()}");
            return ecdsa.VerifyData(conteudo, Convert.FromBase64String(assinatura),
                System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>Extrai um candidato {version, download_url, sha256, assinatura} de QUALQUER
    /// objeto (entrada do versions[] ou o objeto de topo — EXATAMENTE os mesmos campos) e
    /// valida a assinatura. Devolve a versão (e a URL em <paramref name="url"/>) se válida.</summary>
    private static string? EntradaAssinada(JsonElement e, out string? url)
    {
        url = null;
        string? S(string n) => e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        var v = S("version");
        var u = S("download_url");
        var sha = (S("sha256") ?? "").Trim().ToLowerInvariant();
        var sig = S("assinatura");
        // A SHA-256 in hex is 64 characters. Anything else, or a missing version or url, rejects
        // the entry before any signature work.
        if (string.IsNullOrWhiteSpace(v) || string.IsNullOrWhiteSpace(u) || sha.Length != 64) return null;
        if (!AssinaturaConfere(v, u, sha, sig)) return null;
        // The key is the trimmed url, while the signature covered the raw url. Lookups must
        // therefore trim the download url the same way. Entries that fail the signature check
        // never reach this dictionary.
        ExpectedSha256[u.Trim()] = sha;   // pina o sha SÓ do conjunto assinado
        url = u;
        return v;
    }

    private static int Compare(string a, string b)
    {
        // The result is always four numbers. For example, "v1.2" becomes [1,2,0,0] and "1.2.x.9.7"
        // becomes [1,2,0,9]. A part that is not a pure integer counts as 0.
        static int[] Parse(string v) =>
            (v ?? "").Trim().TrimStart('v', 'V')
                     .Split('.', StringSplitOptions.RemoveEmptyEntries)
                     .Select(x => int.TryParse(x, out var n) ? n : 0)
                     .Concat(new[] { 0, 0, 0, 0 })
                     .Take(4).ToArray();

        var aa = Parse(a); var bb = Parse(b);
        for (int i = 0; i < 4; i++)
        {
            int d = aa[i].CompareTo(bb[i]);
            if (d != 0) return d;
        }
        return 0;
    }
}
