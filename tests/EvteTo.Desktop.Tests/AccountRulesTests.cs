/*
 * Checks account rules through the app's classes: sign-in normalisation, the saved session's
 * lifetime, how account replies are parsed, when the licence blocks, and which payment links are
 * accepted. Replies are set through environment variables, so the tests that set them clear them
 * in finally. The licence test also resets a private static timestamp through reflection.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>
/// Rules of the account classes. Replies come from a one-line desktop_conta.py in a temp repo that
/// prints a log line and then the text of EVTETO_TESTE_RESPOSTA.
/// </summary>
public class AccountRulesTests
{
    /// <summary>Null clears EVTETO_REPO and the reply.</summary>
    static void Resposta(string? texto)
    {
        if (texto == null)
        {
            Environment.SetEnvironmentVariable("EVTETO_REPO", null);
            Environment.SetEnvironmentVariable("EVTETO_TESTE_RESPOSTA", null);
            return;
        }
        var repo = Path.Combine(TestRoot.Home, "repo-falso");
        Directory.CreateDirectory(repo);
        // The script prints a log line holding a JSON object before the reply, so the reply is not
        // the first JSON on the output.
        File.WriteAllText(Path.Combine(repo, "desktop_conta.py"),
            "import os, sys\nsys.stdin.read()\nprint('log {\"x\": 1}')\nprint(os.environ.get('EVTETO_TESTE_RESPOSTA', ''))\n");
        Environment.SetEnvironmentVariable("EVTETO_REPO", repo);
        Environment.SetEnvironmentVariable("EVTETO_TESTE_RESPOSTA", texto);
    }

    [Fact]
    public void SignIn_normalises_the_result_and_a_failed_one_signs_out()
    {
        AuthSession.SignIn(new AuthLoginResult
        {
            Ok = true, Email = " ana@x.example ", PlanId = " ", DisplayName = " Premium ",
            AllowedBrokers = new[] { " iq_option", "IQ_OPTION", "", "bullex" },
        });
        // Expected normalisation: the fields are trimmed, a blank plan id becomes null, and
        // brokers are trimmed, lowercased and deduplicated with empty ones dropped; the first
        // allowed broker becomes the current one.
        Assert.Equal(("ana@x.example", null, "Premium"), (AuthSession.Email, AuthSession.PlanId, AuthSession.PlanDisplayName));
        Assert.Equal(new[] { "iq_option", "bullex" }, AuthSession.AllowedBrokers);
        Assert.Equal("iq_option", AuthSession.Broker);
        // One credit below the minimum must mark the account as out of credits.
        AuthSession.AtualizarSaldo(AuthSession.CreditosMinimos - 1);
        Assert.True(AuthSession.SemCreditos);

        // A refused login signs out completely and clears the balance and the out-of-credits flag;
        // an accepted login with a blank e-mail does not authenticate.
        AuthSession.SignIn(new AuthLoginResult { Ok = false, Email = "ana@x.example" });
        Assert.Equal((false, null, null, false), (AuthSession.IsAuthenticated, AuthSession.Email, AuthSession.SaldoCreditos, AuthSession.SemCreditos));
        AuthSession.SignIn(new AuthLoginResult { Ok = true, Email = "  " });
        Assert.False(AuthSession.IsAuthenticated);
    }

    [Fact]
    public async Task Saved_session_holds_only_an_accepted_login_until_it_expires()
    {
        var root = TestRoot.Fresh();
        await SessaoLogin.SalvarAsync(new AuthLoginResult { Ok = false, Email = "ana@x.example" });
        Assert.Null(await SessaoLogin.CarregarAsync());

        await SessaoLogin.SalvarAsync(new AuthLoginResult { Ok = true, Email = "ana@x.example", PlanId = "pro" });
        var s = await SessaoLogin.CarregarAsync();
        Assert.Equal("pro", s!.Value.Result.PlanId);
        // The expiry must be about 12 hours ahead: no less than 11.9 h and no more than Validade.
        Assert.InRange(s.Value.ExpiresUtc - DateTime.UtcNow, TimeSpan.FromHours(11.9), SessaoLogin.Validade);

        var path = Path.Combine(root, "sessao_login.json");
        var json = JsonNode.Parse(File.ReadAllText(path))!;
        // Moving only the expiry into the past must make CarregarAsync reject the file and delete
        // it.
        json["ExpiresUtc"] = DateTime.UtcNow.AddMinutes(-1);
        File.WriteAllText(path, json.ToJsonString());
        Assert.Null(await SessaoLogin.CarregarAsync());
        Assert.False(File.Exists(path));

        await SessaoLogin.SalvarAsync(new AuthLoginResult { Ok = true, Email = "ana@x.example" });
        SessaoLogin.Apagar();
        Assert.Null(await SessaoLogin.CarregarAsync());
    }

    [Fact]
    public async Task Reply_is_the_last_ok_object_and_anything_else_is_the_failure_document()
    {
        try
        {
            // Two objects on one line: the later ok object is the one used, not the first.
            Resposta("{\"ok\":false} {\"ok\":true,\"ativo\":true,\"segredo\":\"ABCD\"}");
            Assert.Equal(new ContaServidor.DoisFatores(true, null, true, "ABCD"), await ContaServidor.DoisFatoresAsync("iniciar"));

            // No JSON, text after the object, and an object without ok all give the generic
            // failure message.
            foreach (var ruim in new[] { "sem json", "{\"ok\":true} fim", "{\"segredo\":\"ABCD\"}" })
            {
                Resposta(ruim);
                Assert.Equal("Falha ao falar com a conta EvteTo.", (await ContaServidor.DoisFatoresAsync("iniciar")).Mensagem);
            }
            Resposta("{\"ok\":true}");
            // A repository folder without the script must fail, even though a good reply is set.
            Environment.SetEnvironmentVariable("EVTETO_REPO", TestRoot.Home);
            Assert.False((await ContaServidor.DoisFatoresAsync("iniciar")).Ok);
        }
        finally { Resposta(null); }
    }

    [Fact]
    public async Task Licence_blocks_at_once_on_session_errors_and_after_24_hours_offline()
    {
        // The finally resets this private timestamp to MinValue, so the other tests start outside
        // the 24-hour offline window.
        var ultimoOk = typeof(LicenseGuard).GetField("_lastOkUtc", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            AuthSession.SignOut();
            Assert.True((await LicenseGuard.CheckAsync()).Allowed);
            AuthSession.SignInPlaceholder("ana@x.example");

            // Each of these session errors must block at once, whatever the time of the last good
            // check.
            foreach (var erro in new[] { "conta_bloqueada", "sessao_encerrada", "refresh_invalido", "nao_logado", "token_invalido", "conta_inexistente" })
            {
                Resposta($"{{\"ok\":false,\"error\":\"{erro}\"}}");
                Assert.True((await LicenseGuard.CheckAsync()).Blocked, erro);
            }
            // no_license alone does not block while the last good check is recent; moved 25 hours
            // back, it must block.
            Resposta("{\"ok\":false,\"error\":\"no_license\"}");
            Assert.False((await LicenseGuard.CheckAsync()).Blocked);
            ultimoOk.SetValue(null, DateTime.UtcNow.AddHours(-25));
            Assert.True((await LicenseGuard.CheckAsync()).Blocked);
        }
        finally { ultimoOk.SetValue(null, DateTime.MinValue); AuthSession.SignOut(); Resposta(null); }
    }

    [Fact]
    public async Task Purchase_opens_only_a_Stripe_checkout_link()
    {
        // Rejected links: a foreign host, a host that only starts with the checkout domain, and
        // plain http.
        foreach (var url in new[] { "https://evil.example/pay", "https://checkout.stripe.com.evil.example/x", "http://buy.stripe.com/x" })
        {
            Resposta($"{{\"ok\":true,\"url\":\"{url}\"}}");
            Assert.Equal((false, "Link de pagamento invalido."), await ContaServidor.ComprarAsync("trader"));
        }
        // A refused reply gives the can't-open message, not the invalid-link one.
        Resposta("{\"ok\":false}");
        Assert.Equal((false, "Nao foi possivel abrir o pagamento."), await ContaServidor.ComprarAsync("trader"));
        Resposta(null);
    }
}
