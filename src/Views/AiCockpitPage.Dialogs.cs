/*
 * Builds and shows the cockpit page's modal dialogs in code. The first is a broker login form that
 * saves credentials locally and then runs a login test. The second asks for the verification code
 * the broker sent and passes it back to the engine through the Python bridge. The third is a
 * notice for a daily trading block. Each dialog attaches to the page's XamlRoot and uses its
 * current theme, and nothing is shown while that root is null. The code prompt and the block
 * notice each keep a flag, so a second request made while one is open is dropped rather than
 * queued.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using EvteTo.Desktop.Shell;
using EvteTo.Desktop.Services;
using Windows.UI;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage : Page
{
    /// <summary>
    /// Saving happens inside the primary-button handler so a rejected login keeps the dialog open;
    /// the login test runs only after the dialog has closed with the primary result.
    /// </summary>
    private async void LoginHelp_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot == null) return;
        var label = LocalPrefsStore.BrokerDisplay(_loginHelpBroker);
        var emailBox = new TextBox { Header = $"E-mail da {label}", PlaceholderText = "seu@email.com" };
        var senhaBox = new PasswordBox { Header = $"Senha da {label}" };
        var hint = new TextBlock
        {
            Text = $"Use o mesmo e-mail e senha que você usa para entrar no site da {label}. Fica salvo só neste computador.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        };
        // Stays empty until a save fails, then shows the store's message in a light red.
        var errBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 228, 136, 136))
        };
        var content = new StackPanel { Spacing = 12, MinWidth = 360 };
        content.Children.Add(hint);
        content.Children.Add(emailBox);
        content.Children.Add(senhaBox);
        content.Children.Add(errBlock);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Login da {label}",
            Content = content,
            PrimaryButtonText = "Salvar e testar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = ActualTheme
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var result = LocalPrefsStore.SaveBrokerLogin(_loginHelpBroker, emailBox.Text, senhaBox.Password);
            if (!result.Ok)
            {
                errBlock.Text = result.Message;
                // Cancelling the click keeps the dialog open with the error shown, so the user can
                // correct the fields and try again without retyping the rest.
                args.Cancel = true;
            }
        };

        // Cancel gives a non-primary result, so the login test is skipped.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await RunLoginTestAsync();
        }
    }

    /// <summary>
    /// O motor pediu o código que a corretora mandou (e-mail ou SMS): abre uma caixa por vez e
    /// devolve o código ao motor pela ponte.
    /// </summary>
    private void OnCodigoPedido(string pedido)
    {
        // The event comes from the bridge's thread; the dialog must open on the page's thread.
        DispatcherQueue.TryEnqueue(async () =>
        {
            // A request arriving while the code box is open is dropped, not queued, so the engine
            // gets no answer for it.
            if (XamlRoot == null || _codigoAberto) return;
            _codigoAberto = true;
            try
            {
                var codigoBox = new TextBox { Header = "Código", PlaceholderText = "000000" };
                var content = new StackPanel { Spacing = 12, MinWidth = 360 };
                content.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(pedido)
                        ? "A corretora mandou um código por e-mail ou SMS. Digite aqui para a IA entrar."
                        : pedido,
                    TextWrapping = TextWrapping.Wrap
                });
                content.Children.Add(codigoBox);
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Código da corretora",
                    Content = content,
                    PrimaryButtonText = "Enviar",
                    CloseButtonText = "Cancelar",
                    DefaultButton = ContentDialogButton.Primary,
                    RequestedTheme = ActualTheme
                };
                // A blank code or Cancel sends nothing; the code is trimmed, so " 123456 " goes
                // out as "123456".
                if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(codigoBox.Text))
                    PythonProcessBridge.EnviarCodigo(codigoBox.Text.Trim());
            }
            catch (Exception)
            {
                // Outra caixa já aberta (ShowAsync recusa duas): o pedido fica sem resposta.
            }
            finally
            {
                // Cleared in finally so a later request can open the box even after a failure.
                _codigoAberto = false;
            }
        });
    }

    /// <summary>
    /// Guards ShowDailyBlockDialogAsync so only one block notice shows at a time.
    /// </summary>
    private bool _dailyDialogOpen;

    private async Task ShowDailyBlockDialogAsync(DailyTradingBlock block)
    {
        // A block notice requested while another is open is skipped, not shown afterwards.
        if (XamlRoot == null || _dailyDialogOpen) return;
        _dailyDialogOpen = true;
        try
        {
            var content = new StackPanel { Spacing = 12, MaxWidth = 420 };
            content.Children.Add(new SymbolIcon(Symbol.Important)
            {
                HorizontalAlignment = HorizontalAlignment.Left
            });
            content.Children.Add(new TextBlock
            {
                Text = block.Message,
                TextWrapping = TextWrapping.Wrap
            });

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = block.Title,
                Content = content,
                CloseButtonText = "Entendi",
                DefaultButton = ContentDialogButton.Close,
                RequestedTheme = ActualTheme
            };
            await dialog.ShowAsync();
        }
        finally
        {
            // Reset in finally so an exception from ShowAsync, which propagates to the caller,
            // does not leave future notices blocked.
            _dailyDialogOpen = false;
        }
    }
}
