/*
 * Hooks unhandled UI-thread exceptions before startup continues, then logs the patcher version.
 */
using System.Windows;
using ZenbeTra.Core;

namespace ZenbeTra;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUnhandled;
        Log.Info($"Patcher {PatcherConfig.Version} gestartet");
        base.OnStartup(e);
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unerwarteter Fehler: " + e.Exception);
        MessageBox.Show("Unexpected error:\n" + e.Exception.Message, "ZenbeTra", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the error dialog,
        // instead of letting WPF shut it down.
        e.Handled = true;
    }
}
