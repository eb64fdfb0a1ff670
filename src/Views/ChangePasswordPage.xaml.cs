/*
 * Runs the change-password screen. On load it prefills the signed-in e-mail, draws a decorative
 * grid overlay sized to the page and animates the form in. Saving validates the inputs locally and
 * sends them through the desktop auth bridge. On success it stores the new credentials as login
 * prefill, sets a placeholder session and goes to the login page. Navigation prefers the app's
 * root window and falls back to the page's own Frame when that window is absent.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class ChangePasswordPage : Page
{
    private bool _gridBuilt;

    public ChangePasswordPage()
    {
        InitializeComponent();
        Loaded += ChangePasswordPage_Loaded;
        SizeChanged += ChangePasswordPage_SizeChanged;
    }

    private void ChangePasswordPage_Loaded(object sender, RoutedEventArgs e)
    {
        LogoImage.Source = BrandAssets.CreateLogoImage();
        if (!string.IsNullOrWhiteSpace(AuthSession.Email))
        {
            EmailBox.Text = AuthSession.Email;
        }
        BuildGridOverlay();
        PlayEntrance();
        HandCursor.ApplyWhenLoaded(this);
    }

    private void ChangePasswordPage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Clearing the flag forces a rebuild at the new size; otherwise the overlay would keep the
        // dimensions from its first build.
        _gridBuilt = false;
        BuildGridOverlay();
    }

    private void BuildGridOverlay()
    {
        // Before layout the size can be 0, so the build is skipped without setting the flag, and
        // the next Loaded or SizeChanged call retries.
        if (_gridBuilt || ActualWidth < 40 || ActualHeight < 40)
        {
            return;
        }

        ScratchGrid.Rebuild(GridOverlay, ActualWidth, ActualHeight, 56, 18);
        _gridBuilt = true;
    }

    private void PlayEntrance()
    {
        // Both animations start 40 ms after Begin; the fade ends at 600 ms and the slide at 660
        // ms.
        FadeIn(FormPanel, 40);
        SlideUp(PanelSlide, 40);
    }

    private static void FadeIn(UIElement target, double delayMs)
    {
        // Hidden up front so the element does not show at full opacity during the start delay
        // before the animation applies.
        target.Opacity = 0;
        var anim = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(560),
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, "Opacity");
        var board = new Storyboard();
        board.Children.Add(anim);
        board.Begin();
    }

    private static void SlideUp(Microsoft.UI.Xaml.Media.TranslateTransform target, double delayMs)
    {
        // Same reason as the fade: the panel sits 14 px low during the delay, then rises to its
        // resting place.
        target.Y = 14;
        var anim = new DoubleAnimation
        {
            From = 14,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(620),
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, "Y");
        var board = new Storyboard();
        board.Children.Add(anim);
        board.Begin();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim() ?? string.Empty;
        var newPassword = NewPasswordBox.Password ?? string.Empty;
        var confirm = ConfirmPasswordBox.Password ?? string.Empty;
        // Checks run in this order and stop at the first failure, so only one message shows at a
        // time.
        if (string.IsNullOrWhiteSpace(email))
        {
            ShowStatus("Informe o e-mail da conta Stripe.", true);
            return;
        }

        // Counts characters only: a 5-character password such as abc12 is rejected and abc123
        // passes.
        if (newPassword.Length < 6)
        {
            ShowStatus("A nova senha precisa ter pelo menos 6 caracteres.", true);
            return;
        }

        // Ordinal comparison, so case and accents must match exactly.
        if (!string.Equals(newPassword, confirm, StringComparison.Ordinal))
        {
            ShowStatus("Confirmação não confere com a nova senha.", true);
            return;
        }

        ShowStatus("Gravando a senha…", false);
        // Disabled to stop a second save while the first is in flight; the finally re-enables it
        // on every exit path, including the early return on failure.
        SaveButton.IsEnabled = false;
        try
        {
            var resultado = await DesktopAuthBridge.SavePasswordAsync(
                email,
                newPassword,
                CurrentPasswordBox.Password);
            if (!resultado.Ok)
            {
                ShowStatus(string.IsNullOrWhiteSpace(resultado.Message) ? "Não foi possível gravar a senha." : resultado.Message, true);
                return;
            }

            // Prefers the e-mail the bridge returns, falling back to the typed one.
            DesktopAuthBridge.SaveLoginPrefill(resultado.Email ?? email, newPassword);
            AuthSession.SignInPlaceholder(resultado.Email ?? email, null);
            ShowStatus("Senha gravada. Abrindo o login com e-mail e senha preenchidos.", false);
            // Short pause so the success message can be read before the page changes.
            await Task.Delay(700);

            if (App.RootWindow is { } window)
            {
                window.NavigateTo(typeof(LoginPage));
            }
            else
            {
                Frame?.Navigate(typeof(LoginPage));
            }
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void Voltar_Click(object sender, RoutedEventArgs e)
    {
        if (App.RootWindow is { } window)
        {
            window.NavigateBack();
            return;
        }

        // Without a root window, go back if the frame has history, otherwise open the login page
        // directly.
        if (Frame?.CanGoBack == true)
        {
            Frame.GoBack();
        }
        else
        {
            Frame?.Navigate(typeof(LoginPage));
        }
    }

    private void ShowStatus(string message, bool isError)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
        // Orange-red for errors, green for progress and success.
        StatusText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(isError
            ? ColorHelper.FromArgb(255, 255, 120, 80)
            : ColorHelper.FromArgb(255, 88, 214, 141));
    }
}
