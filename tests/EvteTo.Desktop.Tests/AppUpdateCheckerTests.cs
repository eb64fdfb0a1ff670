using System.Security.Cryptography;
using System.Text;
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>AppUpdateChecker: only a manifest entry signed with the maker's key is trusted.</summary>
public class AppUpdateCheckerTests
{
    [Fact]
    public void AssinaturaConfere_refuses_forged_tampered_unsigned_and_garbage_signatures()
    {
        const string versao = "9.9.9", url = "https://updates.example/EvteTo-9.9.9.exe";
        var sha = new string('a', 64);
        // A well-formed P-256 signature over the exact signed text, made with a key other than the maker's.
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var texto = Encoding.UTF8.GetBytes($"EvteTo|{versao}|{url}|{sha}");
        var forjada = Convert.ToBase64String(forger.SignData(texto, HashAlgorithmName.SHA256));
        Assert.True(forger.VerifyData(texto, Convert.FromBase64String(forjada), HashAlgorithmName.SHA256));

        Assert.False(AppUpdateChecker.AssinaturaConfere(versao, url, sha, forjada));
        Assert.False(AppUpdateChecker.AssinaturaConfere(versao, url + "?x", sha, forjada));
        Assert.False(AppUpdateChecker.AssinaturaConfere(versao, url, sha, ""));
        Assert.False(AppUpdateChecker.AssinaturaConfere(versao, url, sha, "não é base64!"));
        Assert.False(AppUpdateChecker.AssinaturaConfere(versao, url, sha, Convert.ToBase64String(new byte[64])));
    }
}
