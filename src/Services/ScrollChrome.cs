using Microsoft.UI.Xaml.Controls;

namespace EvteTo.Desktop.Services;

/// <summary>Esconde a barra de rolagem sem tirar a rolagem (menu lateral).</summary>
public static class ScrollChrome
{
    public static void Hide(ScrollViewer scroll)
    {
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
    }
}
