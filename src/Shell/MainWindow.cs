using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using EvteTo.Desktop.Services;
using EvteTo.Desktop.Views;

namespace EvteTo.Desktop.Shell;

/// <summary>Janela principal: um Frame raiz com histórico. Início → Login → Menu; Sair volta ao início.</summary>
public sealed class MainWindow : Window
{
    private readonly Frame _frame = new() { Background = new SolidColorBrush(Color.FromArgb(255, 11, 14, 20)) };

    public MainWindow()
    {
        Title = "EvteTo";
        try { AppWindow.SetIcon(BrandAssets.IconPath); } catch { /* sem ícone */ }
        // A tabela de operações da IA precisa de uma janela larga.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1280, 800));
        Content = _frame;
        HandCursor.InstallGlobal(_frame);
        _frame.Navigate(typeof(HomePage));
    }

    public void NavigateTo(Type pageType)
    {
        // Uma página que já está no histórico é reaberta voltando até ela: assim Sair (→ início) e a
        // licença bloqueada (→ login) não deixam o menu da conta atrás de um "Voltar".
        var i = -1;
        for (var k = 0; k < _frame.BackStack.Count; k++)
            if (_frame.BackStack[k].SourcePageType == pageType) i = k;
        if (i < 0)
        {
            _frame.Navigate(pageType);
            return;
        }
        while (_frame.BackStack.Count > i + 1)
            _frame.BackStack.RemoveAt(_frame.BackStack.Count - 1);
        _frame.GoBack();
    }

    public void NavigateBack()
    {
        if (_frame.CanGoBack) _frame.GoBack();
        else _frame.Navigate(typeof(HomePage));
    }
}
