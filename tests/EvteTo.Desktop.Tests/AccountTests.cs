/*
 * Runs the account jobs end to end through the app's classes: code login with a device move,
 * password login and remembered passwords, password change, licence refusal, phone link with
 * two-step verification, and chat usage totals. Most tests share the Login helper. The Totp helper
 * computes the current code from the two-step secret, so activation can be checked.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>The account jobs through the app's classes against stubs/desktop_conta.py.</summary>
public class AccountTests
{
    const string Demo = "demo@evteto.example";

    /// <summary>
    /// Fixes the language to pt; codigo, pedir and forcar pass through as the code, the request for
    /// a code and the force flag.
    /// </summary>
    internal static Task<AuthLoginResult> Login(string email, string senha, string? codigo = null, bool pedir = false, bool forcar = false) =>
        DesktopAuthBridge.LoginAsync(email, senha, "pt", default, codigo, pedir, forcar);

    [Fact]
    public async Task Code_login_moves_the_account_to_this_computer_and_saves_the_session()
    {
        TestRoot.UseStubs();
        // A different device id during the password login places the account on another computer,
        // so the later code login hits device_limit.
        File.WriteAllText(Path.Combine(LocalPrefsStore.UserRoot(), "device_id.txt"), "outro-pc");
        Assert.True((await Login(Demo, "demo1234")).Ok);
        File.Delete(Path.Combine(LocalPrefsStore.UserRoot(), "device_id.txt"));

        Assert.True((await Login(Demo, "", pedir: true)).Ok);
        var mail = File.ReadAllText(Path.Combine(TestRoot.Home, ".evteto", "stub_conta", "ultimo_codigo.txt"));
        // The six-digit code is read from the last mail file, and the wrong code is any six digits
        // that differ from it.
        var codigo = Regex.Match(mail, @"\d{6}").Value;
        var errado = codigo == "000000" ? "111111" : "000000";
        Assert.Equal("bad_code", (await Login(Demo, "", errado)).Error);
        Assert.Equal("device_limit", (await Login(Demo, "", codigo)).Error);

        // Forcing with the right code moves the account here, and RealAccount stays false.
        var r = await Login(Demo, "", codigo, forcar: true);
        Assert.True(r.Ok);
        Assert.Equal(("pro", "Intermediário", false), (r.PlanId, r.DisplayName, r.RealAccount));
        Assert.Equal(new[] { "iq_option", "bullex" }, r.AllowedBrokers);

        await SessaoLogin.SalvarAsync(r);
        var s = await SessaoLogin.CarregarAsync();
        Assert.Equal(Demo, s!.Value.Result.Email);
        AuthSession.SignIn(s.Value.Result);
        Assert.True(AuthSession.IsAuthenticated);
    }

    [Fact]
    public async Task Password_login_checks_the_password_and_remembers_it()
    {
        TestRoot.UseStubs();
        Assert.Equal("account", (await Login("ninguem@evteto.example", "demo1234")).Error);
        Assert.Equal("bad_password", (await Login(Demo, "errada")).Error);
        // The e-mail is matched after trimming and without regard to case.
        Assert.True((await Login(" DEMO@evteto.example ", "demo1234")).Ok);

        // Remembering stores the password under the normalised e-mail; turning it off removes both
        // the password and the saved credentials.
        DesktopAuthBridge.LembrarSenha(Demo, "demo1234", true);
        Assert.Equal((true, Demo, "demo1234"), await DesktopAuthBridge.LoadSavedCredentialsAsync());
        Assert.Equal("demo1234", DesktopAuthBridge.SenhaLembrada("Demo@Evteto.example"));
        DesktopAuthBridge.LembrarSenha(Demo, "demo1234", false);
        Assert.Null(DesktopAuthBridge.SenhaLembrada(Demo));
        Assert.False((await DesktopAuthBridge.LoadSavedCredentialsAsync()).Ok);
    }

    [Fact]
    public async Task Change_password_needs_the_current_one_and_prefills_the_next_login_once()
    {
        TestRoot.UseStubs();
        DesktopAuthBridge.LembrarSenha(Demo, "demo1234", true);
        Assert.False((await DesktopAuthBridge.SavePasswordAsync(Demo, "nova123", "errada")).Ok);
        var ok = await DesktopAuthBridge.SavePasswordAsync("Demo@evteto.example", "nova123", "demo1234");
        Assert.Equal((true, Demo), (ok.Ok, ok.Email));

        DesktopAuthBridge.SaveLoginPrefill(ok.Email!, "nova123");
        // The prefill is read once: a second read reports not ok, while the remembered password
        // already holds the new one.
        Assert.Equal((true, Demo, "nova123"), DesktopAuthBridge.TryLoadLoginPrefill());
        Assert.False(DesktopAuthBridge.TryLoadLoginPrefill().Ok);
        Assert.Equal("nova123", DesktopAuthBridge.SenhaLembrada(Demo));
        Assert.Equal("bad_password", (await Login(Demo, "demo1234")).Error);
        Assert.True((await Login(Demo, "nova123")).Ok);
    }

    [Fact]
    public async Task Licence_refusal_of_the_stand_in_is_offline_grace_and_purchase_is_unpaid()
    {
        TestRoot.UseStubs();
        AuthSession.SignIn(await Login(Demo, "demo1234"));
        var conta = await ContaServidor.GetContaAsync();
        // Here the account reply is a no_license refusal with a zero balance.
        Assert.Equal((false, "no_license", 0L), (conta.Ok, conta.Erro, conta.Saldo));
        var g = await LicenseGuard.CheckAsync();
        // That refusal must not block: the guard allows with an Offline message, and the purchase
        // does not succeed.
        Assert.Equal((true, false), (g.Allowed, g.Blocked));
        Assert.StartsWith("Offline", g.Message);
        Assert.False((await ContaServidor.ComprarAsync("trader")).ok);
    }

    [Fact]
    public async Task Phone_link_and_two_step_verification()
    {
        TestRoot.UseStubs();
        Assert.False((await ContaServidor.TelegramAsync("estado")).Ok);
        await Login(Demo, "demo1234");
        var c = await ContaServidor.TelegramAsync("codigo");
        Assert.True(c.Ok && c.Codigo!.Length >= 3 && c.ExpiraSeg > 0);
        var e = await ContaServidor.TelegramAsync("estado");
        Assert.Equal((true, false, false), (e.Ok, e.Ligado, e.Totp));

        var d = await ContaServidor.DoisFatoresAsync("iniciar");
        Assert.StartsWith("otpauth://totp/", d.Uri);
        Assert.False((await ContaServidor.DoisFatoresAsync("ativar", "12345x")).Ok);
        // Waits 5 s when fewer than 5 seconds are left in the 30-second step, so the code is not
        // stale when it is checked; at second 27, for example, it waits and the code is computed
        // in the next step.
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 30 > 25) await Task.Delay(5000);
        Assert.True((await ContaServidor.DoisFatoresAsync("ativar", Totp(d.Segredo!))).Ativo);
        Assert.True((await ContaServidor.TelegramAsync("estado")).Totp);
    }

    [Fact]
    public async Task Chat_usage_is_summed_for_the_credits_page()
    {
        TestRoot.UseStubs();
        await Login(Demo, "demo1234");
        var (ok, content) = await ContaServidor.ChatAsync("sistema", "qual o placar de hoje");
        Assert.True(ok);
        Assert.Contains("placar", content);
        await ContaServidor.ChatAsync("sistema", "e agora");
        var uso = await ContaServidor.GetUsoAsync(30);
        // Two chat calls must show as two calls, with credits spent equal to input plus output
        // tokens.
        Assert.Equal((true, 2L), (uso.Ok, uso.Chamadas));
        Assert.True(uso.TokensEntrada > 0 && uso.CreditosGastos == uso.TokensEntrada + uso.TokensSaida);
        await ContaServidor.SairAsync();
        Assert.False((await ContaServidor.GetUsoAsync(30)).Ok);
    }

    /// <summary>RFC 6238 code of the current 30-second step.</summary>
    static string Totp(string base32)
    {
        // Base32 decode: each letter adds 5 bits to buf, and once 8 or more are held the top byte
        // is emitted and masked off; two letters give 10 bits, so one byte goes out and 2 bits
        // stay.
        var key = new List<byte>();
        int buf = 0, bits = 0;
        foreach (var ch in base32.TrimEnd('='))
        {
            buf = (buf << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch);
            if ((bits += 5) < 8) continue;
            key.Add((byte)(buf >> (bits -= 8)));
            buf &= (1 << bits) - 1;
        }
        var msg = new byte[8];
        // The counter is the Unix time divided by 30, written as 8 big-endian bytes.
        BinaryPrimitives.WriteInt64BigEndian(msg, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var h = HMACSHA1.HashData(key.ToArray(), msg);
        // The low 4 bits of the last hash byte pick an offset; the 31-bit value read there is
        // taken modulo one million and padded to six digits.
        return ((BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(h[^1] & 15)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }
}
