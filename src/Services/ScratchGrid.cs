using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace EvteTo.Desktop.Services;

/// <summary>Grade decorativa de fundo das páginas (Canvas GridOverlay).</summary>
public static class ScratchGrid
{
    /// <summary>Apaga e redesenha as linhas a cada <paramref name="cell"/> px; <paramref name="opacidade"/> é a opacidade (0-255).</summary>
    public static void Rebuild(Canvas overlay, double width, double height, double cell, double opacidade)
    {
        overlay.Children.Clear();
        if (width <= 0 || height <= 0 || cell <= 0) return;
        var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(opacidade, 0, 255), 255, 255, 255));
        for (double x = cell; x < width; x += cell)
            overlay.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = height, Stroke = brush, StrokeThickness = 1 });
        for (double y = cell; y < height; y += cell)
            overlay.Children.Add(new Line { X1 = 0, Y1 = y, X2 = width, Y2 = y, Stroke = brush, StrokeThickness = 1 });
    }
}
