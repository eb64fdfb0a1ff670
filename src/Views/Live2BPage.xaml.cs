/*
 * Shows today's trade tally and latest entries, refreshing every three seconds while the page is
 * loaded. Each refresh merges live data into the history store before reading stats and rows, so
 * both reflect that merge.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class Live2BPage : Page
{
    private DispatcherTimer? _timer;

    public Live2BPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Refresh();
        // A new timer is made on each load, pairing with the teardown in OnUnloaded.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Stopping and dropping the timer keeps ticks from refreshing an unloaded page.
        _timer?.Stop();
        _timer = null;
    }

    private void Refresh()
    {
        // Any exception ends the refresh silently and the next tick retries; the list may then
        // stay empty or partly filled.
        try
        {
            OpsHistoryStore.MergeFromLive();
            var stats = OpsHistoryStore.ComputeStats("all", DateTime.Today);
            WinsValue.Text = stats.Wins.ToString();
            LossesValue.Text = stats.Losses.ToString();
            // With no wins or losses, a dash replaces the percentage instead of showing a
            // meaningless rate.
            WrValue.Text = stats.Wins + stats.Losses == 0 ? "—" : $"{stats.WinRate:0}%";

            EntriesList.Children.Clear();
            // Keeps today's 16 newest entries by Ts, newest first.
            var rows = OpsHistoryStore.ReadAll(null, DateTime.Today)
                .OrderByDescending(t => t.Ts)
                .Take(16)
                .ToList();
            if (rows.Count == 0)
            {
                EntriesList.Children.Add(new TextBlock
                {
                    Text = "Nenhuma entrada hoje. Ligue a IA no Controle.",
                    Foreground = (Brush)Application.Current.Resources["BrandMutedBrush"],
                    FontSize = 13
                });
                return;
            }

            foreach (var t in rows)
            {
                var result = LiveTradesReader.MapResult(t);
                // Green for WIN, red for LOSS, grey for any other result.
                var color = result == "WIN"
                    ? Windows.UI.Color.FromArgb(255, 88, 203, 132)
                    : result == "LOSS"
                        ? Windows.UI.Color.FromArgb(255, 240, 113, 113)
                        : Windows.UI.Color.FromArgb(255, 140, 149, 170);
                EntriesList.Children.Add(new TextBlock
                {
                    Text = $"{LiveTradesReader.FormatAsset(t.Ativo)}  {t.Dir}  {result}",
                    Foreground = new SolidColorBrush(color),
                    FontSize = 13
                });
            }
        }
        catch
        {
        }
    }
}
