/*
 * Shows the about dialog. The constructor fills the version and network text from localized
 * resources and attaches an edge-snap helper to the window, which is disposed when the window
 * closes. The author link's navigation goes to AuthorWebsiteService.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using MediaBridge.Localization;
using MediaBridge.Services;
using Button = System.Windows.Controls.Button;

namespace MediaBridge;

public partial class AboutWindow
{
    private readonly WindowEdgeSnapService _edgeSnapService;

    public AboutWindow()
    {
        InitializeComponent();
        _edgeSnapService = new WindowEdgeSnapService(this, 18d);

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var shortVersion = version is null ? "—" : $"{version.Major}.{version.Minor}.{version.Build}";
        VersionTextBlock.Text = LocalizationService.Format("AboutVersion", shortVersion);
        NetworkExplanationTextBlock.Text = LocalizationService.Get("AboutNetworkExplanation");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _edgeSnapService.Dispose();
        base.OnClosed(e);
    }

    private void AuthorLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marking the event handled stops it routing further once the website is opened here.
        e.Handled = true;
        AuthorWebsiteService.Open();
    }
}
