using Microsoft.UI.Xaml;
using EvteTo.Desktop.Shell;

namespace EvteTo.Desktop;

public partial class App : Application
{
    /// <summary>A janela principal; null até o app abrir (as páginas caem no próprio Frame).</summary>
    public static MainWindow? RootWindow { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        RootWindow = new MainWindow();
        RootWindow.Activate();
    }
}
