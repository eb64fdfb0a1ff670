/*
 * Builds and shows a modal dialog for buying credits, always in Brazilian Portuguese. The account
 * is fetched once, and that single result fills the greeting, the two balance boxes, one card per
 * package (each with its own buy button) and a shared status line. Buy buttons call
 * ContaServidor.ComprarAsync and report in that status line. A 10-second DispatcherTimer polls the
 * account, and once the purchased balance rises above the starting value it writes a confirmation
 * and turns the close button into "Começar". A static flag stops a second dialog from opening
 * while one is shown; both the flag and the timer are reset in finally.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvteTo.Desktop.Controls;
using Windows.UI;

namespace EvteTo.Desktop.Services;

/// <summary>
/// POPUP DE COMPRA DE CRÉDITOS — sempre em PORTUGUÊS do Brasil, mesmo com o
/// app todo em inglês. Cada pacote tem o botão DIRETO na própria caixa.
/// </summary>
public static class CompraCreditosDialog
{
    /// <summary>
    /// Fixed pt-BR culture, so "N0" always groups with dots and "N1" uses a comma whatever the app
    /// culture is: 2000000 becomes "2.000.000" and 2.5 becomes "2,5".
    /// </summary>
    static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Unpacks 0xAARRGGBB, and each byte cast keeps the low 8 bits of its shift: 0x22FF7A00 gives
    /// alpha 0x22 (mostly transparent), red 0xFF, green 0x7A, blue 0x00.
    /// </summary>
    static SolidColorBrush Cor(uint argb) => new(
        Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
    static readonly SolidColorBrush Fundo = Cor(0xFF0F0F13);
    static readonly SolidColorBrush Card = Cor(0xFF1A1A1F);
    static readonly SolidColorBrush CardHi = Cor(0xFF222228);
    static readonly SolidColorBrush Linha = Cor(0xFF2D2D33);
    static readonly SolidColorBrush LinhaHi = Cor(0xFF3A3A42);
    static readonly SolidColorBrush Texto = Cor(0xFFFFFFFF);
    static readonly SolidColorBrush Mudo = Cor(0xFFA1A1AA);
    static readonly SolidColorBrush Laranja = Cor(0xFFFF7A00);
    static readonly SolidColorBrush LaranjaTinta = Cor(0xFF1A0B00);
    static readonly SolidColorBrush LaranjaSuave = Cor(0x22FF7A00);
    static readonly SolidColorBrush Verde = Cor(0xFF35D07F);

    /// <summary>
    /// Shared by every call. It is set before the first await and cleared only in MostrarAsync's
    /// finally, so a call made while a dialog is open returns false without showing anything.
    /// </summary>
    static bool _aberto;

    /// <summary>Diálogo estreito não pode ter palavra grande: "2.000.000" na
    /// largura de uma coluna quebrava a cifra letra por letra.</summary>
    static string Milhoes(long n) => n < 1_000_000
        ? n.ToString("N0", Pt)
        : (n / 1_000_000.0).ToString(n % 1_000_000 == 0 ? "N0" : "N1", Pt) + " milhões";

    /// <summary>
    /// Returns false when root is null, when a dialog is already open, or on any exception. It
    /// returns true once the dialog closes, whether or not anything was bought.
    /// </summary>
    public static async Task<bool> MostrarAsync(XamlRoot root, string titulo, string mensagem)
    {
        if (root is null || _aberto) return false;
        _aberto = true;
        DispatcherTimer? vigia = null;
        try
        {
            // saldoInicial is the baseline the timer compares against. If this fetch fails the
            // baseline is 0, so any positive purchased balance seen later counts as a confirmed
            // payment.
            var antes = await ContaServidor.GetContaAsync();
            long saldoInicial = antes.Ok ? antes.Saldo : 0;
            string nome = PrimeiroNome(AuthSession.Email);

            var lateral = new StackPanel { Spacing = 14, MinWidth = 460, MaxWidth = 560 };
            lateral.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 4, 12, 4),
                CornerRadius = new CornerRadius(999),
                Background = LaranjaSuave,
                Child = new TextBlock { Text = "EvteTo IA", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Laranja }
            });
            lateral.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(nome) ? "Olá!" : $"Olá, {nome}!",
                FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Texto
            });
            lateral.Children.Add(new TextBlock { Text = mensagem, TextWrapping = TextWrapping.Wrap, Foreground = Mudo });

            // Saldo em duas caixas, lado a lado.
            if (antes.Ok) lateral.Children.Add(Saldos(antes));

            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Mudo };
            // The status line only gets text here on failure or when there are no packages;
            // otherwise it stays empty until a buy click or the timer writes to it.
            if (!antes.Ok || antes.Pacotes.Count == 0)
                status.Text = !antes.Ok
                    ? antes.Mensagem ?? "Não foi possível falar com o servidor EvteTo."
                    : "Nenhum pacote disponível agora. Fale com o suporte EvteTo.";
            if (antes.Pacotes.Count > 0)
                lateral.Children.Add(CriarCards(antes.Pacotes, status));
            lateral.Children.Add(new TextBlock
            {
                Text = "Pagamento seguro pelo Stripe · sem mensalidade · use o mesmo e-mail da sua conta EvteTo. Sem créditos comprados a IA só opera na conta DEMO, usando os créditos de teste.",
                FontSize = 11, Foreground = Mudo, TextWrapping = TextWrapping.Wrap
            });
            // This one TextBlock is shared by every buy button and by the timer, so the latest
            // message replaces the earlier one.
            lateral.Children.Add(status);

            var fechar = new HandButton
            {
                Content = "Agora não",
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(18, 9, 18, 9),
                Background = CardHi,
                Foreground = Texto,
                BorderBrush = LinhaHi,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10)
            };
            lateral.Children.Add(fechar);

            // No primary or secondary button is set; the shown way to close is the "Agora não"
            // button, whose handler calls Hide.
            var dlg = new ContentDialog
            {
                XamlRoot = root,
                Title = new TextBlock { Text = titulo, FontSize = 15, Foreground = Mudo, FontWeight = FontWeights.SemiBold },
                Content = new ScrollViewer { Content = lateral, MaxHeight = 600 },
                // Card escuro arredondado, sem cara de WinUI default.
                Background = Fundo,
                BorderBrush = LinhaHi,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                RequestedTheme = ElementTheme.Dark
            };

            // A vigia confere o saldo a cada 10s: se subiu, o pagamento entrou.
            bool conferindo = false;
            void Fechar(object a, RoutedEventArgs b) => dlg.Hide();
            fechar.Click += Fechar;
            // A DispatcherTimer ticks on the UI thread, so the handler can change status and
            // fechar directly.
            vigia = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            vigia.Tick += async (a, b) =>
            {
                // If a request takes longer than 10 s, later ticks return at once instead of
                // stacking overlapping requests.
                if (conferindo) return;
                conferindo = true;
                try
                {
                    var agora = await ContaServidor.GetContaAsync();
                    // Only the purchased balance (Saldo) is compared, not SaldoTeste. A failed
                    // fetch leaves the timer running, so it tries again on the next tick.
                    if (agora.Ok && agora.Saldo > saldoInicial)
                    {
                        // Stopping here writes the confirmation once. The button keeps its Fechar
                        // handler, so "Começar" still closes the dialog.
                        vigia!.Stop();
                        status.Foreground = Verde;
                        status.Text = "Pagamento confirmado! Saldo agora: "
                            + agora.Saldo.ToString("N0", Pt)
                            + " créditos. A IA já pode operar na conta REAL.";
                        fechar.Content = "Começar";
                        fechar.Background = Laranja;
                        fechar.Foreground = LaranjaTinta;
                    }
                }
                finally { conferindo = false; }
            };
            vigia.Start();
            // Completes only when the dialog is hidden. The finally below then stops the timer,
            // which would otherwise keep polling after the dialog closes.
            await dlg.ShowAsync();
            return true;
        }
        catch { return false; }
        finally
        {
            vigia?.Stop();
            _aberto = false;
        }
    }

    static string PrimeiroNome(string email)
    {
        // Keeps the text before '@', then before the first '.', '_', '-' or '+', and capitalizes
        // the first letter: "maria_clara@x" gives "Maria". A null or empty email gives "", and the
        // greeting falls back to "Olá!".
        string local = (email ?? "").Split('@')[0].Split('.', '_', '-', '+')[0];
        return local.Length == 0 ? "" : char.ToUpper(local[0], Pt) + local[1..].ToLower(Pt);
    }

    // Duas colunas IGUAIS: comprados (a cara da conta real) à esquerda,
    // teste à direita. Cada cifra em fonte GRANDE de propósito.
    public static FrameworkElement Saldos(ContaServidor.Conta conta)
    {
        var grade = new Grid { ColumnSpacing = 10 };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The test box is highlighted only when there are no purchased credits and some test
        // credits. The purchased box needs Saldo > 0, so the two highlights never appear together.
        var wrapSaldoTeste = Caixa("Créditos de teste", conta.SaldoTeste, "só na conta DEMO", conta.Saldo <= 0 && conta.SaldoTeste > 0);
        FrameworkElement reais = Caixa("Créditos comprados", conta.Saldo, "conta REAL e DEMO", conta.Saldo > 0);
        // Only the test box gets an explicit column; the purchased box stays in the default column
        // 0, on the left.
        Grid.SetColumn(wrapSaldoTeste, 1);
        grade.Children.Add(reais);
        grade.Children.Add(wrapSaldoTeste);
        return grade;
    }

    /// <summary>
    /// Milhoes keeps wide numbers short: 999999 gives "999.999", 2000000 gives "2 milhões" and
    /// 2500000 gives "2,5 milhões" (N1 is used only when there is a remainder).
    /// </summary>
    static FrameworkElement Caixa(string titulo, long valor, string nota, bool destaque) => new Border
    {
        Padding = new Thickness(14, 10, 14, 10),
        CornerRadius = new CornerRadius(12),
        Background = Card,
        BorderBrush = destaque ? Laranja : Linha,
        BorderThickness = new Thickness(1),
        Child = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = titulo, FontSize = 11, Foreground = Mudo },
                // cada cifra inteira, num tamanho que cabe lado a lado a outra
                new TextBlock
                {
                    Text = Milhoes(valor), FontSize = 20, FontWeight = FontWeights.Bold,
                    Foreground = destaque ? Laranja : Texto
                },
                new TextBlock { Text = nota, FontSize = 11, Foreground = Mudo, TextWrapping = TextWrapping.Wrap }
            }
        }
    };

    // Pacotes lado a lado, em cards separados: o preço, a quantidade e o
    // BOTÃO em português estão no próprio card. O pacote "trader" sai
    // destacado.
    public static FrameworkElement CriarCards(IReadOnlyList<ContaServidor.Pacote> pacotes, TextBlock status)
    {
        // One equal star column per package, so the cards share the width evenly; an empty list
        // yields an empty grid.
        var grade = new Grid { ColumnSpacing = 10 };
        for (int i = 0; i < pacotes.Count; i++)
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < pacotes.Count; i++)
        {
            var pacote = pacotes[i];
            // Exact, case-sensitive match on the Id; only that package gets the orange border, the
            // "MAIS ESCOLHIDO" label and the orange button.
            bool chamariz = pacote.Id == "trader";

            // O botão de compra fica DENTRO do próprio card de cada pacote.
            var botao = new EvteTo.Desktop.Controls.HandButton
            {
                Content = "Comprar",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(0, 8, 0, 8),
                CornerRadius = new CornerRadius(10),
                Background = chamariz ? Laranja : CardHi,
                Foreground = chamariz ? LaranjaTinta : Texto,
                BorderBrush = chamariz ? Laranja : LinhaHi,
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
            // pacote and botao are declared inside the loop, so each handler captures its own
            // card. Disabling only this button blocks repeat clicks on it while the request runs;
            // the other cards stay clickable.
            botao.Click += async (_, _) =>
            {
                botao.IsEnabled = false;
                var (ok, msg) = await ContaServidor.ComprarAsync(pacote.Id);
                // NomeCurto keeps the text before '·', trimmed: "Trader Pro · 500 operações"
                // becomes "Trader Pro", and a name without '·' comes back whole. On failure the
                // server message is shown as it is.
                status.Text = ok
                    ? $"Pagamento do pacote {NomeCurto(pacote.Nome)} aberto no navegador. Assim que o Stripe confirmar, os créditos entram aqui sozinhos."
                    : msg;
                botao.IsEnabled = true;
            };

            var card = new Border
            {
                Padding = new Thickness(14, 12, 14, 14),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                BorderBrush = chamariz ? Laranja : Linha,
                Background = chamariz ? CardHi : Card,
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = chamariz ? "MAIS ESCOLHIDO" : " ", FontSize = 10, Foreground = Laranja, FontWeight = FontWeights.Bold, CharacterSpacing = 60 },
                        new TextBlock { Text = NomeCurto(pacote.Nome), FontWeight = FontWeights.SemiBold, Foreground = Texto },
                        new TextBlock { Text = pacote.Preco, FontSize = 21, Foreground = Laranja, FontWeight = FontWeights.Bold },
                        new TextBlock { Text = Milhoes(pacote.Creditos) + " de créditos", FontSize = 12, Foreground = Mudo, TextWrapping = TextWrapping.Wrap },
                        botao
                    }
                }
            };
            // Index i matches the i-th star column added above, in the order the server sent the
            // packages.
            Grid.SetColumn(card, i);
            grade.Children.Add(card);
        }
        return grade;
    }

    // Os pacotes vêm do servidor como "Trader Pro · 500 operações": fica só
    // o nome antes do "·".
    static string NomeCurto(string nome) => nome.Split('·')[0].Trim();
}
