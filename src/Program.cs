using Uno.UI.Hosting;

namespace EvteTo.Desktop;

/// <summary>Início no Linux: o host do Uno desenha a janela no X11.</summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        UnoPlatformHostBuilder.Create()
            .App(() => new App())
            .UseX11()
            .Build()
            .Run();
    }
}
