/*
 * Gives a button the shared hand cursor, trying when it loads and on each pointer entry, and
 * setting it at most once.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Controls;

/// <summary>Button that forces a pointing-hand cursor on hover.</summary>
public class HandButton : Button
{
    private bool _wired;
    private bool _applied;

    public HandButton()
    {
        EnsureHandCursor();
        Loaded += (_, _) => ApplyCursor();
    }

    /// <summary>Safe to call repeatedly (ensures the handler is attached once).</summary>
    public void EnsureHandCursor()
    {
        if (!_wired)
        {
            PointerEntered += OnPointerEntered;
            _wired = true;
        }
    }

    private void OnPointerEntered(object sender, PointerRoutedEventArgs e) => ApplyCursor();

    private void ApplyCursor()
    {
        // A disabled button or a null cursor leaves _applied false, so a later hover or load tries
        // again. Once set, the cursor stays even if the button is disabled later.
        if (_applied || !IsEnabled)
            return;
        var hand = HandCursorFactory.SharedHand();
        if (hand is not null)
        {
            ProtectedCursor = hand;
            _applied = true;
        }
    }
}
