/*
 * Code-behind for a settings page that loads the brand logo and hand cursor on load and offers a
 * back button.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class SettingsStubPage : Page
{
    public SettingsStubPage()
    {
        InitializeComponent();
        Loaded += SettingsStubPage_Loaded;
    }

    /// <summary>
    /// Assets are set on Loaded, once the visual tree exists.
    /// </summary>
    private void SettingsStubPage_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        LogoImage.Source = BrandAssets.CreateLogoImage();
        HandCursor.ApplyWhenLoaded(this);
    }

    /// <summary>
    /// Prefers the shell's NavigateBack. Without a root window, the page's own Frame goes back or,
    /// with no history, opens HomePage; with no Frame nothing happens.
    /// </summary>
    private void Voltar_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var shell = App.RootWindow;
        if (shell != null)
        {
            shell.NavigateBack();
            return;
        }

        if (Frame?.CanGoBack == true)
            Frame.GoBack();
        else
            Frame?.Navigate(typeof(HomePage));
    }
}
