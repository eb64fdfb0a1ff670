/*
 * Gives clickable controls a hand pointer in two ways. The attached Enable property, Apply,
 * ApplyToTree and ApplyWhenLoaded reach HandButton and HandHyperlinkButton and ask each to set its
 * own cursor. InstallGlobal instead watches pointer movement under a root element and walks up
 * from the hit element to the first clickable ancestor. It then sets that ancestor's protected
 * cursor through reflection to the shared hand from HandCursorFactory, and records each element it
 * has set.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using EvteTo.Desktop.Controls;

namespace EvteTo.Desktop.Services;

/// <summary>Mãozinha em tudo que for clicável.</summary>
public static class HandCursor
{
    /// <summary>
    /// Changing it to true applies the cursor once; changing it back to false leaves the cursor in
    /// place.
    /// </summary>
    public static readonly DependencyProperty EnableProperty =
        DependencyProperty.RegisterAttached("Enable", typeof(bool), typeof(HandCursor),
            new PropertyMetadata(false, OnEnableChanged));

    /// <summary>
    /// ProtectedCursor is not public on UIElement, so it is reached through reflection; if it is
    /// not found, InstallGlobal does nothing.
    /// </summary>
    private static readonly PropertyInfo? CursorProp =
        typeof(UIElement).GetProperty("ProtectedCursor",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Weak keys let entries disappear along with their elements.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, object> ComMao = new();

    public static void SetEnable(DependencyObject element, bool value) => element.SetValue(EnableProperty, value);
    public static bool GetEnable(DependencyObject element) => (bool)element.GetValue(EnableProperty);

    private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool b && b) Apply(d as UIElement);
    }

    public static void Apply(UIElement? element)
    {
        try
        {
            if (element is HandButton hb) hb.EnsureHandCursor();
            else if (element is HandHyperlinkButton hh) hh.EnsureHandCursor();
        }
        catch (Exception) { }
    }

    public static void ApplyToTree(DependencyObject? root)
    {
        if (root == null) return;
        try
        {
            // The whole subtree is walked, but only ButtonBase nodes go to Apply, which acts on
            // just the two hand control types.
            if (root is ButtonBase) Apply(root as UIElement);
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++) ApplyToTree(VisualTreeHelper.GetChild(root, i));
        }
        catch (Exception) { }
    }

    /// <summary>Após layout: toda a árvore (só ButtonBase).</summary>
    public static void ApplyWhenLoaded(FrameworkElement? root)
    {
        if (root == null) return;
        if (root.IsLoaded) ApplyToTree(root);
        else root.Loaded += (_, _) => ApplyToTree(root);
    }

    /// <summary>PointerMoved na janela inteira — seta a mão no primeiro ancestral clicável.</summary>
    public static void InstallGlobal(UIElement? root)
    {
        if (root == null || CursorProp == null) return;
        // handledEventsToo still runs the handler when a control has already marked the pointer
        // event handled.
        root.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, e) =>
        {
            DependencyObject? o = e.OriginalSource as DependencyObject;
            // Climbs at most 14 levels from the element under the pointer and stops at the first
            // clickable match.
            for (int i = 0; o != null && i < 14; i++, o = VisualTreeHelper.GetParent(o))
            {
                bool clicavel = o is ButtonBase or ComboBox or ToggleSwitch
                    or ListViewItem or GridViewItem or NavigationViewItem
                    or Slider or MenuFlyoutItem;
                if (!clicavel) continue;
                PoeMao((UIElement)o);
                return;
            }
        }), handledEventsToo: true);
    }

    private static void PoeMao(UIElement el)
    {
        // PointerMoved fires constantly, so each element is checked here and set only once.
        if (ComMao.TryGetValue(el, out _)) return;
        ComMao.Add(el, new object());
        try { CursorProp!.SetValue(el, HandCursorFactory.SharedHand()); }
        catch (Exception) { }
    }

}
