using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace EvteTo.Desktop.Views;

/// <summary>Linhas da tabela da decisão da árvore (coluna 0 = rótulo, coluna 1 = valor).</summary>
internal static class Tree
{
    /// <summary>Acrescenta a linha <paramref name="row"/> com o rótulo apagado e o valor; devolve o valor.</summary>
    internal static TextBlock AddLabelValueRow(Grid table, int row, string label, string value, Brush muted)
    {
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var name = new TextBlock { Text = label, FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap };
        var text = new TextBlock { Text = value, FontSize = 11, TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(name, row);
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        table.Children.Add(name);
        table.Children.Add(text);
        return text;
    }
}
