/*
 * Gives a hyperlink button the shared hand cursor, trying when it loads and on each pointer entry,
 * and setting it at most once.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Controls;

/// <summary>HyperlinkButton that forces the pointing-hand cursor.</summary>
public class HandHyperlinkButton : HyperlinkButton
{
    private bool _wired;
    private bool _applied;

    public HandHyperlinkButton()
    {
        EnsureHandCursor();
        Loaded += (_, _) => ApplyCursor();
    }

    public void EnsureHandCursor()
    {
        // The _wired flag keeps repeated calls from subscribing OnPointerEntered more than once.
        if (!_wired)
        {
            PointerEntered += OnPointerEntered;
            _wired = true;
        }
    }

    private void OnPointerEntered(object sender, PointerRoutedEventArgs e) => ApplyCursor();

    private void ApplyCursor()
    {
        if (_applied || !IsEnabled)
            return;
        var hand = HandCursorFactory.SharedHand();
        // Without a cursor, _applied stays false, so the next attempt retries.
        if (hand is not null)
        {
            ProtectedCursor = hand;
            _applied = true;
        }
    }
}
