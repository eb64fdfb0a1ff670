/*
 * Shows a title and body handed over by navigation, and redraws a grid overlay whenever the page
 * loads or changes size.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvteTo.Desktop.Views
{
    /// <summary>Payload for a section stub page.</summary>
    public sealed record SectionStubArgs(string Title, string Body);

    /// <summary>
    /// Placeholder page that shows a section title and body passed on navigation.
    /// </summary>
    public sealed partial class SectionStubPage : Page
    {
        public SectionStubPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // Rebuilding on every resize keeps the overlay matched to the page's current
            // ActualWidth and ActualHeight.
            SizeChanged += (_, _) => RebuildScratch();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RebuildScratch();
            Services.HandCursor.ApplyWhenLoaded(this);
        }

        private void RebuildScratch()
        {
            try
            {
                // Any exception from the rebuild is swallowed, so a failed overlay draw leaves the
                // page without its grid instead of ending the resize or load handler.
                Services.ScratchGrid.Rebuild(GridOverlay, ActualWidth, ActualHeight, 56, 8);
            }
            catch
            {
                /* rendering guard */
            }
        }

        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // A null parameter or any other type leaves both text blocks as the XAML sets them.
            if (e.Parameter is SectionStubArgs args)
            {
                SectionTitle.Text = args.Title;
                SectionBody.Text = args.Body;
            }
        }
    }
}
