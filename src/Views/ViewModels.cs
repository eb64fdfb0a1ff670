// Namespace imported by AiCockpitPage.8.xaml.cs; the page uses nothing from it yet.
namespace EvteTo.Desktop.ViewModels { }
