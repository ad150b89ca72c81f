/*
 * Chooses between two worker modes and the normal UI from the command-line arguments. A matching
 * worker shuts the app down with its own exit code before any theme or window is set up.
 */
using System.Windows;
using MediaBridge.Localization;
using MediaBridge.Services;

namespace MediaBridge;

public partial class App
{
    protected override void OnStartup(StartupEventArgs e)
    {
        if (VideoThumbnailWorker.TryRun(e.Args, out var thumbnailWorkerExitCode))
        {
            Shutdown(thumbnailWorkerExitCode);
            return;
        }

        // This runs after the thumbnail check, so only the delete worker and the UI get
        // localization.
        LocalizationService.Initialize();

        if (ShellDeleteWorker.TryRun(e.Args, out var deleteWorkerExitCode))
        {
            Shutdown(deleteWorkerExitCode);
            return;
        }

        base.OnStartup(e);
        ThemeService.Initialize();
        // Registered on Window with true (handledEventsToo), this applies themed chrome to every
        // window when it loads, dialogs included.
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(Window_Loaded),
            true);

        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    private static void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Window window)
        {
            ThemeService.ApplyWindowChrome(window);
        }
    }
}
