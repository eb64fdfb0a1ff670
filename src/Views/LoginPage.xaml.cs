/*
 * Runs the sign-in screen, which has two modes: an e-mail code (the default) and e-mail plus
 * password. On load it fills the fields from several stored sources in turn, and later sources
 * overwrite earlier ones. Entrar_Click either asks for a code through PedirCodigoAsync or sends
 * the credentials to DesktopAuthBridge.LoginAsync. A successful result is saved with SessaoLogin
 * and passed to EntrarNoApp, which signs in and navigates. The _modoSenha and _codigoEnviado flags
 * together decide what the main button does, and ShowTopAlert reports every validation or server
 * error.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvteTo.Desktop.Controls;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class LoginPage : Page
{
    /// <summary>
    /// Set once the grid overlay matches the current size; SizeChanged clears it so the next build
    /// runs again.
    /// </summary>
    private bool _gridBuilt;
    /// <summary>
    /// True while the plain-text box is shown in place of the masked PasswordBox; GetPassword reads
    /// whichever box is visible.
    /// </summary>
    private bool _showPassword;
    private DispatcherTimer? _infoBarTimer;
    /// <summary>
    /// False means code mode, true means password mode; it is toggled only by ModoSenha_Click.
    /// </summary>
    private bool _modoSenha;
    /// <summary>
    /// In code mode, becomes true only after a code request succeeds, so the next Entrar click
    /// submits the code instead of asking again.
    /// </summary>
    private bool _codigoEnviado;

    public LoginPage()
    {
        this.InitializeComponent();
        Loaded += LoginPage_Loaded;
        SizeChanged += LoginPage_SizeChanged;
    }

    private async void LoginPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Resets all feedback so nothing is left over from an earlier visit to the page.
        AuthHookHint.Text = string.Empty;
        AuthHookHint.Visibility = Visibility.Collapsed;
        StatusText.Text = string.Empty;
        StatusText.Visibility = Visibility.Collapsed;
        LoginInfoBar.IsOpen = false;

        try
        {
            LoginInfoBar.FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["BrandBodyFont"];
        }
        catch
        {
            // recurso de fonte não disponível, mantém padrão
        }

        try
        {
            // Saved credentials come first; the prefill and remembered-password steps below can
            // overwrite what is set here.
            var saved = await DesktopAuthBridge.LoadSavedCredentialsAsync().ConfigureAwait(true);
            if (saved.Ok)
            {
                if (!string.IsNullOrWhiteSpace(saved.Email))
                    EmailBox.Text = saved.Email;
                if (!string.IsNullOrEmpty(saved.Password))
                {
                    PasswordBox.Password = saved.Password;
                    PasswordRevealBox.Text = saved.Password;
                }
                if (RememberCheck is not null)
                    RememberCheck.IsChecked = true;
            }
        }
        catch
        {
            // sem credenciais salvas — fluxo normal
        }

        try
        {
            // Prefill wins over saved credentials; when it fails, the session e-mail is used only
            // if the box is still empty.
            var prefill = DesktopAuthBridge.TryLoadLoginPrefill();
            if (prefill.Ok)
            {
                if (!string.IsNullOrWhiteSpace(prefill.Email))
                    EmailBox.Text = prefill.Email;
                if (!string.IsNullOrEmpty(prefill.Password))
                {
                    PasswordBox.Password = prefill.Password;
                    PasswordRevealBox.Text = prefill.Password;
                }
                if (RememberCheck is not null)
                    RememberCheck.IsChecked = true;
            }
            else if (!string.IsNullOrWhiteSpace(AuthSession.Email) && string.IsNullOrWhiteSpace(EmailBox.Text))
            {
                EmailBox.Text = AuthSession.Email;
            }
        }
        catch
        {
            if (!string.IsNullOrWhiteSpace(AuthSession.Email) && string.IsNullOrWhiteSpace(EmailBox.Text))
                EmailBox.Text = AuthSession.Email;
        }

        // Looks up a remembered password for whatever e-mail ended up in the box, so it must run
        // after the e-mail steps above.
        var senhaLembrada = DesktopAuthBridge.SenhaLembrada(EmailBox.Text ?? string.Empty);
        if (!string.IsNullOrEmpty(senhaLembrada))
        {
            PasswordBox.Password = senhaLembrada;
            PasswordRevealBox.Text = senhaLembrada;
            if (RememberCheck is not null)
                RememberCheck.IsChecked = true;
        }

        try
        {
            var session = await SessaoLogin.CarregarAsync().ConfigureAwait(true);
            // Applies only in code mode. A valid session lets PedirCodigoAsync sign in straight
            // away when the e-mail matches, and the subtitle shows the local expiry time.
            if (session.HasValue && !_modoSenha)
            {
                EmailBox.Text = session.Value.Result.Email;
                EntrarButton.Content = "Entrar";
                SubtituloText.Text =
                    $"Você já confirmou o código neste computador. Entre sem código até {session.Value.ExpiresUtc.ToLocalTime():HH:mm}.";
            }
        }
        catch
        {
            // sessão anterior indisponível — fluxo normal
        }

        // Loaded also builds the overlay because SizeChanged alone may have seen a size under 40
        // and skipped it.
        BuildGridOverlay();
        PlayEntrance();

        try
        {
            HandCursor.Apply(EntrarButton);
            HandCursor.Apply(VoltarButton);
            HandCursor.Apply(RevealEyeButton);
        }
        catch
        {
            // cursor de mão indisponível nesta plataforma
        }
    }

    private void LoginPage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Clears the flag so the overlay is rebuilt at the new width and height.
        _gridBuilt = false;
        BuildGridOverlay();
    }

    private void BuildGridOverlay()
    {
        // Below 40 pixels in either dimension the build is skipped and the flag stays false, so a
        // later call tries again.
        if (_gridBuilt || ActualWidth < 40 || ActualHeight < 40)
            return;
        ScratchGrid.Rebuild(GridOverlay, ActualWidth, ActualHeight, 56, 18);
        _gridBuilt = true;
    }

    private void PlayEntrance()
    {
        LoginPanel.Opacity = 1;
    }

    private void RevealEye_Click(object sender, RoutedEventArgs e)
    {
        _showPassword = !_showPassword;
        ApplyPasswordReveal();
    }

    private void ApplyPasswordReveal()
    {
        // Copies the text across on each switch so edits made in the visible box are kept when the
        // other box takes its place.
        if (_showPassword)
        {
            PasswordRevealBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordRevealBox.Visibility = Visibility.Visible;
            RevealEyeIcon.Glyph = "\uED1A";
            ToolTipService.SetToolTip(RevealEyeButton, "Ocultar senha");
        }
        else
        {
            PasswordBox.Password = PasswordRevealBox.Text ?? string.Empty;
            PasswordRevealBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            RevealEyeIcon.Glyph = "\uE7B3";
            ToolTipService.SetToolTip(RevealEyeButton, "Mostrar senha");
        }
    }

    private string GetPassword()
    {
        return _showPassword ? (PasswordRevealBox.Text ?? string.Empty) : (PasswordBox.Password ?? string.Empty);
    }

    private void ModoSenha_Click(object sender, RoutedEventArgs e)
    {
        _modoSenha = !_modoSenha;
        // Switching mode in either direction drops any pending code, so code mode always starts
        // again at "Enviar código".
        _codigoEnviado = false;
        SenhaArea.Visibility = _modoSenha ? Visibility.Visible : Visibility.Collapsed;
        LembrarArea.Visibility = _modoSenha ? Visibility.Visible : Visibility.Collapsed;
        CodigoBox.Visibility = Visibility.Collapsed;
        ReenviarLink.Visibility = Visibility.Collapsed;
        ModoSenhaLink.Content = _modoSenha ? "Entrar com código do e-mail" : "Entrar com senha";
        SubtituloText.Text = _modoSenha
            ? "Acesse com o e-mail e senha da sua conta."
            : "Use o e-mail cadastrado na sua conta EvteTo (o mesmo do pagamento pela Stripe). Enviamos um código para entrar.";
        EntrarButton.Content = _modoSenha ? "Entrar" : "Enviar código";
    }

    private async void Reenviar_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the flag first means a failed resend leaves the page in its send-code state, so
        // the next Entrar click asks for a code again.
        _codigoEnviado = false;
        await PedirCodigoAsync();
    }

    private async Task PedirCodigoAsync()
    {
        var email = EmailBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(email))
        {
            ShowTopAlert("Campo obrigatório", "Informe o seu e-mail.", InfoBarSeverity.Error);
            return;
        }

        // If a stored session exists for the same e-mail, compared without regard to case and
        // after trimming, it signs in without sending a code.
        var session = await SessaoLogin.CarregarAsync().ConfigureAwait(true);
        if (session.HasValue &&
            string.Equals(session.Value.Result.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase))
        {
            EntrarNoApp(session.Value.Result);
            return;
        }

        // Disabled to block repeat requests; the finally block re-enables it on every exit,
        // including the early return on failure.
        EntrarButton.IsEnabled = false;
        try
        {
            // A code request passes an empty password and no code, and its sixth argument is true
            // only in this call.
            var r = await DesktopAuthBridge.LoginAsync(email, string.Empty, "pt", default, null, true, false).ConfigureAwait(true);
            if (!r.Ok)
            {
                ShowTopAlert("Não foi possível enviar o código",
                    string.IsNullOrWhiteSpace(r.Message) ? "Tente de novo em instantes." : r.Message,
                    InfoBarSeverity.Error);
                return;
            }

            _codigoEnviado = true;
            CodigoBox.Text = string.Empty;
            CodigoBox.Visibility = Visibility.Visible;
            ReenviarLink.Visibility = Visibility.Visible;
            EntrarButton.Content = "Entrar";
            // Code mode switches to its second step: the code box and the resend link appear, and
            // the button now submits.
            SubtituloText.Text = "Enviamos um código de 6 números para " + email + ". Ele vale 10 minutos.";
            CodigoBox.Focus(FocusState.Programmatic);
        }
        finally
        {
            EntrarButton.IsEnabled = true;
        }
    }

    private async void Entrar_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Visibility = Visibility.Collapsed;
        StatusText.Text = string.Empty;
        LoginInfoBar.IsOpen = false;

        var email = EmailBox.Text?.Trim() ?? string.Empty;
        // Only the field for the current mode is read; the other is sent empty or null.
        var password = _modoSenha ? GetPassword() : string.Empty;
        var code = _modoSenha ? string.Empty : (CodigoBox.Text?.Trim() ?? string.Empty);

        // In code mode, the first click only requests a code.
        if (!_modoSenha && !_codigoEnviado)
        {
            await PedirCodigoAsync();
            return;
        }

        // The code must be exactly 6 characters after trimming; for example, "12345 " trims to 5
        // and is rejected here before any network call.
        if (string.IsNullOrWhiteSpace(email) ||
            (_modoSenha ? string.IsNullOrWhiteSpace(password) : code.Length != 6))
        {
            ShowTopAlert(
                "Campos obrigatórios",
                _modoSenha ? "Informe e-mail e senha." : "Digite o código de 6 números do e-mail.",
                InfoBarSeverity.Error);
            return;
        }

        EntrarButton.IsEnabled = false;
        try
        {
            var result = await DesktopAuthBridge.LoginAsync(
                email,
                password,
                "pt",
                default,
                _modoSenha ? null : code,
                false,
                false);

            // The device-transfer prompt appears only in code mode and only when the server
            // returns "device_limit".
            if (!result.Ok && string.Equals(result.Error, "device_limit", StringComparison.OrdinalIgnoreCase) && !_modoSenha)
            {
                var troca = new ContentDialog
                {
                    Title = "Conta em outro computador",
                    Content =
                        "Esta conta está conectada em outro computador. Quer passar a usar neste?\n\nO outro computador sai da conta. Você pode trocar 1 vez a cada 7 dias.",
                    PrimaryButtonText = "Usar neste computador",
                    CloseButtonText = "Cancelar",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRoot,
                };
                // Cancelling returns at once; the finally block still re-enables the button.
                if (await troca.ShowAsync() != ContentDialogResult.Primary)
                    return;
                // The retry passes the same arguments, except that the last one is true, which
                // happens only in this call.
                result = await DesktopAuthBridge.LoginAsync(
                    email,
                    password,
                    "pt",
                    default,
                    code,
                    false,
                    true);
            }

            if (!result.Ok)
            {
                // Normalises the error before matching, so " Bad_Code " matches "bad_code". Codes
                // that are not listed fall through to the generic failure alert.
                switch ((result.Error ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "bad_password":
                        ShowTopAlert("Senha incorreta", "Senha incorreta.", InfoBarSeverity.Error);
                        break;
                    case "bad_code":
                        ShowTopAlert("Código incorreto",
                            !string.IsNullOrWhiteSpace(result.Message) ? result.Message : "Confira o código do e-mail.",
                            InfoBarSeverity.Error);
                        break;
                    case "account":
                        ShowTopAlert("E-mail não encontrado",
                            string.IsNullOrWhiteSpace(result.Message)
                                ? "E-mail não encontrado. Confira o e-mail da sua conta."
                                : result.Message,
                            InfoBarSeverity.Error);
                        break;
                    case "no_license":
                    case "subscription":
                        ShowTopAlert("Conta EvteTo",
                            string.IsNullOrWhiteSpace(result.Message) ? "Conta sem acesso. Fale com o suporte EvteTo." : result.Message,
                            InfoBarSeverity.Error);
                        break;
                    default:
                        ShowTopAlert("Falha na autenticação",
                            string.IsNullOrWhiteSpace(result.Message) ? "Não foi possível autenticar. Tente novamente." : result.Message,
                            InfoBarSeverity.Error);
                        break;
                }
                return;
            }

            if (_modoSenha)
            {
                // The password is remembered only in password mode, and the checkbox state is
                // passed along with it.
                DesktopAuthBridge.LembrarSenha(email, password, RememberCheck?.IsChecked == true);
            }
            // Saves the session before navigating, so a later load or code request can reuse it.
            await SessaoLogin.SalvarAsync(result);

            EntrarNoApp(result);
        }
        finally
        {
            EntrarButton.IsEnabled = true;
        }
    }

    private void EntrarNoApp(AuthLoginResult result)
    {
        AuthSession.SignIn(result);
        try
        {
            var prefs = LocalPrefsStore.LoadPrefs();
            // Keeps the stored plan when the result has no plan id. A failure to load or save
            // preferences does not stop the sign-in.
            prefs.ProductPlan = string.IsNullOrWhiteSpace(result.PlanId) ? prefs.ProductPlan : result.PlanId;
            LocalPrefsStore.SavePrefs(prefs);
        }
        catch
        {
            // preferências de plano são opcionais
        }

        // Navigates through the root window when there is one; otherwise it falls back to this
        // page's Frame.
        var main = App.RootWindow;
        if (main is not null)
            main.NavigateTo(typeof(MenuShellPage));
        else
            Frame?.Navigate(typeof(MenuShellPage));
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var main = App.RootWindow;
        if (main is not null)
            main.NavigateTo(typeof(ChangePasswordPage));
        else
            Frame?.Navigate(typeof(ChangePasswordPage));
    }

    private void Voltar_Click(object sender, RoutedEventArgs e)
    {
        var main = App.RootWindow;
        if (main is not null)
            main.NavigateBack();
        else if (Frame?.CanGoBack == true)
            Frame.GoBack();
    }

    private void ShowTopAlert(string title, string message, InfoBarSeverity severity = InfoBarSeverity.Error)
    {
        // Stopping first means each new alert stays open for the full 6 seconds, even if an
        // earlier alert's timer is still running.
        _infoBarTimer?.Stop();
        LoginInfoBar.Title = title;
        LoginInfoBar.Message = message;
        LoginInfoBar.Severity = severity;
        LoginInfoBar.IsOpen = true;

        // The timer is created only once. Removing the handler before adding it keeps exactly one
        // subscription however many alerts are shown.
        _infoBarTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _infoBarTimer.Tick -= InfoBarTimer_Tick;
        _infoBarTimer.Tick += InfoBarTimer_Tick;
        _infoBarTimer.Start();
    }

    private void InfoBarTimer_Tick(object? sender, object e)
    {
        // Stopping the timer here makes the close happen only once per alert.
        _infoBarTimer?.Stop();
        LoginInfoBar.IsOpen = false;
    }
}
