using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace EvteTo.Desktop.Services;

/// <summary>Abre a Pocket Option dentro do painel, no login da própria corretora, preenchendo o
/// usuário e a senha que este computador guarda. Quando a conta envia a sessão, o acesso é lido e
/// guardado aqui.</summary>
public static class PocketSsidCapture
{
    private const string DemoUrl = "https://pocketoption.com/en/cabinet/demo-quick-high-low/";
    private const string RealUrl = "https://pocketoption.com/en/cabinet/quick-high-low/";

    // Só observa o envio: a mensagem de autenticação é repassada ao painel e o envio continua
    // com a implementação original do navegador.
    private const string HookScript = @"(() => {
  const send = WebSocket.prototype.send;
  WebSocket.prototype.send = function (data) {
    try {
      if (typeof data === 'string' && data.startsWith('42[""auth""') && String(this.url).includes('po.market'))
        window.chrome.webview.postMessage(data);
    } catch (e) { }
    return send.apply(this, arguments);
  };
})();";

    private static Window? _open;

    public static bool HasSsid(bool demo)
    {
        var ssid = LocalPrefsStore.ReadEnvValue("POCKET_SSID");
        // A missing value, one that cannot be parsed, or the "-" left by Invalidate gives a null
        // mode, so none of them match either account.
        return ssid is not null && SsidIsDemo(ssid) == demo;
    }

    // Marca o acesso guardado como inválido.
    public static void Invalidate()
        => LocalPrefsStore.SaveEnvValues(new Dictionary<string, string> { ["POCKET_SSID"] = "-" });

    /// <summary>O acesso traz se a sessão é de conta DEMO ("isDemo":1) ou REAL. Conferir isso
    /// impede rodar o robô na conta errada.</summary>
    public static bool? SsidIsDemo(string ssid)
    {
        // Only the socket-message form "42[" is recognised; anything else has no known mode.
        if (string.IsNullOrWhiteSpace(ssid) || !ssid.StartsWith("42[", StringComparison.Ordinal))
            return null;
        var i = ssid.IndexOf("\"isDemo\"", StringComparison.Ordinal);
        if (i < 0) return null;
        // 8 is the length of "isDemo" with its quotes; after the colon and spaces, a leading 1
        // means demo and any other value means real.
        return ssid[(i + 8)..].TrimStart(':', ' ').StartsWith('1');
    }

    /// <summary>Devolve o acesso reconhecido, ou null se o usuário fechar a janela antes da sessão
    /// ficar confirmada pela conta.</summary>
    public static async Task<string?> CaptureAsync(bool demo)
    {
        // Only one login window at a time; a second call brings the open window forward and
        // returns null right away.
        if (_open is not null)
        {
            _open.Activate();
            return null;
        }

        var done = new TaskCompletionSource<string?>();
        var window = new Window { Title = demo ? "Pocket Option · entrar (DEMO)" : "Pocket Option · entrar (REAL)" };
        _open = window;

        var status = new TextBlock
        {
            Text = "Entrando na Pocket Option... Se aparecer o captcha, resolva e clique em entrar. A janela fecha sozinha.",
            Margin = new Thickness(16, 10, 16, 10),
            TextWrapping = TextWrapping.Wrap,
        };
        var view = new WebView2();
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(view, 1);
        root.Children.Add(status);
        root.Children.Add(view);

        window.Content = root;
        // Closing the window by any route resolves the task; TrySetResult keeps a result already
        // set by the message handler.
        window.Closed += (_, _) => { _open = null; done.TrySetResult(null); };

        // 1100×820 cabe inteira já de cara.
        try { window.AppWindow.Resize(new Windows.Graphics.SizeInt32(1100, 820)); }
        catch { }

        // A janela começa fora da tela e fora do Alt+Tab; aparece sozinha se o login demorar.
        try { window.AppWindow.IsShownInSwitchers = false; window.AppWindow.Move(new Windows.Graphics.PointInt32(-32000, -32000)); }
        catch { }
        window.Activate();
        // Not awaited on purpose, so the capture continues while the delayed reveal waits in the
        // background.
        _ = MostrarSeDemorarAsync(window, done.Task);

        try
        {
            // Pasta própria para os dados do WebView2.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvteTo", "pocket_webview");
            Directory.CreateDirectory(folder);
            // A separate user-data folder keeps this browser's cookies and login between runs,
            // apart from other WebView2 instances.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, folder, null);
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            // Registered before the first navigation so the hook is in place before the page opens
            // its socket.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(HookScript);

            core.WebMessageReceived += (_, args) =>
            {
                string message;
                try { message = args.TryGetWebMessageAsString(); }
                catch { return; }
                // Only an auth message with a session and the requested account mode is kept, so a
                // demo session is never saved for real use or the other way round.
                if (message is null || !message.Contains("\"session\"", StringComparison.Ordinal)
                    || SsidIsDemo(message) != demo)
                    return;
                // Saved before the window is closed, because closing triggers the Closed handler.
                LocalPrefsStore.SaveEnvValues(new Dictionary<string, string> { ["POCKET_SSID"] = message });
                done.TrySetResult(message);
                window.Close();
            };
            core.NavigationCompleted += async (_, _) =>
            {
                var atual = core.Source ?? string.Empty;
                // O site pode voltar para o login depois do captcha; o preenchimento se repete com o
                // valor salvo no momento em que a página aparece. Só na própria Pocket Option: o
                // login salvo nunca vai para a página de outro site.
                if (atual.Contains("/login", StringComparison.OrdinalIgnoreCase)
                    && Uri.TryCreate(atual, UriKind.Absolute, out var pagina)
                    && (pagina.Host == "pocketoption.com" || pagina.Host.EndsWith(".pocketoption.com", StringComparison.Ordinal)))
                {
                    status.Text = "Preenchendo o login salvo. Se aparecer o captcha, resolva e clique em entrar.";
                    await FillLoginAsync(core);
                    return;
                }
                // O endereço é trocado aqui para entrar no ambiente pedido (DEMO ou REAL).
                if (atual.Contains("/cabinet", StringComparison.OrdinalIgnoreCase)
                    && !atual.StartsWith(demo ? DemoUrl : RealUrl, StringComparison.OrdinalIgnoreCase))
                {
                    // Any cabinet page other than the requested one is redirected; once the target
                    // URL loads, this branch no longer fires, which prevents a loop.
                    core.Navigate(demo ? DemoUrl : RealUrl);
                    return;
                }
                if (atual.Contains("/cabinet", StringComparison.OrdinalIgnoreCase))
                    status.Text = "Conectado. Lendo o acesso da conta...";
            };

            core.Navigate(demo ? DemoUrl : RealUrl);
        }
        catch (Exception error)
        {
            status.Text = "Não foi possível abrir a Pocket Option aqui: " + error.Message;
        }

        // The task only completes when a matching session arrives or the window closes, even after
        // an error shown in the status text.
        return await done.Task;
    }

    // Se o login passar de 25 s sem terminar, a janela volta para o centro da tela e para o Alt+Tab.
    private static async Task MostrarSeDemorarAsync(Window window, Task<string?> pronto)
    {
        // Once the login finishes within the 25 s, the window is never revealed.
        if (await Task.WhenAny(pronto, Task.Delay(TimeSpan.FromSeconds(25))) == pronto)
            return;
        // The window can only be touched on its UI thread, so the reveal is queued on its
        // dispatcher.
        window.DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                // Skips the reveal if this window was closed or replaced in the meantime.
                if (_open != window) return;
                window.AppWindow.IsShownInSwitchers = true;
                var a = Microsoft.UI.Windowing.DisplayArea.Primary.WorkArea;
                // Centres the 1100×820 window in the primary work area; on a screen smaller than
                // that it is pinned to the top-left corner.
                window.AppWindow.Move(new Windows.Graphics.PointInt32(a.X + Math.Max(0, (a.Width - 1100) / 2), a.Y + Math.Max(0, (a.Height - 820) / 2)));
                window.Activate();
            }
            catch { }
        });
    }

    private static async Task FillLoginAsync(CoreWebView2 core)
    {
        var email = LocalPrefsStore.ReadEnvValue("POCKET_EMAIL");
        var password = LocalPrefsStore.ReadEnvValue("POCKET_PASS");
        // Without both saved values nothing is filled, and the user types the login by hand.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) return;
        // The native value setter plus input and change events make the site's framework register
        // the values; Serialize turns them into quoted, escaped JS strings.
        var script = $@"(() => {{
  const set = (el, v) => {{
    if (!el) return false;
    const proto = Object.getPrototypeOf(el);
    Object.getOwnPropertyDescriptor(proto, 'value').set.call(el, v);
    el.dispatchEvent(new Event('input', {{ bubbles: true }}));
    el.dispatchEvent(new Event('change', {{ bubbles: true }}));
    return true;
  }};
  const e = document.querySelector('input[name=""email""], input[type=""email""]');
  const p = document.querySelector('input[name=""password""], input[type=""password""]');
  if (!set(e, {System.Text.Json.JsonSerializer.Serialize(email)}) || !set(p, {System.Text.Json.JsonSerializer.Serialize(password)})) return 'sem-campos';
  const f = p.form || e.form;
  const b = f && f.querySelector('button[type=""submit""], input[type=""submit""]');
  if (b) b.click();
  return 'ok';
}})();";
        try { await core.ExecuteScriptAsync(script); }
        catch { }
    }
}
