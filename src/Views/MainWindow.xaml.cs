/*
 * Main patcher window that checks and downloads game updates, verifies the client and starts the
 * game. On load it probes the game server, loads news and runs a quick update. Patch repeats the
 * quick update, while Repair runs a deep one. A one-second timer polls whether the game process is
 * running and enables or disables the buttons. The _busy flag stops update, launch and settings
 * from overlapping. Play first runs an integrity check, reports every issue and offers a deep
 * repair before launching.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenbeTra.Core;

namespace ZenbeTra.Views;

/// <summary>
/// The patcher window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One HttpClient for the whole process, shared by the update, launch and news services.
    /// </summary>
    public static readonly HttpClient Http = CreateHttp();

    private readonly PatcherConfig _cfg;
    private readonly UpdateService _update;
    private readonly IntegrityService _integrity;
    private readonly LaunchService _launch;
    private readonly NewsService _news;
    private readonly bool _onlineNews;
    /// <summary>
    /// Set while an update or launch runs and cleared by SetDone; every button handler checks it
    /// before starting.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Records whether the last operation ended successfully, and together with a loaded manifest
    /// it gates the Play button.
    /// </summary>
    private bool _canPlay;
    /// <summary>
    /// Game state from the previous poll, used to show the "closed" message once after the game
    /// exits.
    /// </summary>
    private bool _wasRunning;
    private readonly System.Windows.Threading.DispatcherTimer _gameTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    private async Task RefreshNewsAsync(Manifest? fallback = null)
    {
        // A window built with onlineNews false never loads news.
        if (!_onlineNews) return;
        var items = await _news.LoadAsync(fallback?.News);
        NewsList.ItemsSource = items;
        NoNews.Visibility = items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // The text is always set but is visible only when the list is empty.
        NoNews.Text = "Patchnotes momentan nicht erreichbar. Du kannst weiter patchen.";
    }

    private void RefreshGameState()
    {
        // Runs on every timer tick and after each finished operation, and recomputes all button
        // states from _busy, the game process and _canPlay.
        bool running = GameSession.IsRunning(_cfg.GameExe);
        DisplaySettingsButton.IsEnabled = !_busy && !running;
        PatchButton.IsEnabled = !_busy && !running;
        RepairButton.IsEnabled = !_busy && !running;
        PlayButton.IsEnabled = !_busy && !running && _canPlay && _update.Manifest != null;
        // Do not disturb an in-progress update's progress text.
        if (!_busy && running)
        {
            StatusText.Text = "Spiel läuft – Patchen ist gesperrt";
            DetailText.Text = "Schließe das Spiel, um erneut zu patchen oder zu reparieren.";
        }
        else if (!_busy && _wasRunning)
        {
            StatusText.Text = "Spiel geschlossen · Erneutes Patchen ist möglich";
            DetailText.Text = "";
        }
        _wasRunning = running;
    }

    private static HttpClient CreateHttp()
    {
        // Connecting fails after 10 seconds, while a whole request, such as a large download, may
        // take up to 30 minutes.
        var h = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        })
        { Timeout = TimeSpan.FromMinutes(30) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("ZenbeTra/" + PatcherConfig.Version);
        return h;
    }

    public MainWindow() : this(true) { }

    public MainWindow(bool onlineNews)
    {
        _cfg = PatcherConfig.Load();
        _news = new NewsService(Http, _cfg.ApiUrl);
        _onlineNews = onlineNews;
        InitializeComponent();
        // Fits the designed size into the screen work area minus 20 pixels. For example, a
        // 1400-pixel-wide design on a 1366-pixel work area becomes 1346.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 20);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 20);
        _update = new UpdateService(_cfg, Http);
        _integrity = new IntegrityService(_update);
        _launch = new LaunchService(_cfg, Http);
        VersionText.Text = "Patcher " + PatcherConfig.Version;
        DiscordButton.Visibility = string.IsNullOrEmpty(_cfg.DiscordUrl) ? Visibility.Collapsed : Visibility.Visible;
        // The server probe and the news load are started without awaiting, so they run alongside
        // the first quick update.
        Loaded += async (_, _) =>
        {
            _ = RefreshServerAsync();
            _ = RefreshNewsAsync();
            await RunUpdateAsync(deep: false);
        };
        _gameTimer.Tick += (_, _) => RefreshGameState();
        _gameTimer.Start();
        Closed += (_, _) => _gameTimer.Stop();
    }

    /// <summary>
    /// A new Progress instance is created per call on the UI thread, so its callbacks update the
    /// controls on that thread.
    /// </summary>
    private IProgress<Progress> ProgressUi() => new Progress<Progress>(p =>
    {
        // Known stage keys map to fixed labels, and any other stage string is shown as it is.
        StatusText.Text = p.Stage switch { "check" => "Dateien werden geprüft …", "download" => "Update wird geladen …", "verify" => "Integrität wird geprüft …", "locked" => "Datei in Benutzung · neuer Versuch …", _ => p.Stage };
        DetailText.Text = p.Detail;
        var track = (FrameworkElement)Bar.Parent;
        // The bar width is the clamped percentage of the parent track's width; for example, a 250
        // px track at 40 gives 100 px.
        Bar.Width = Math.Max(0, track.ActualWidth * Math.Clamp(p.Percent, 0, 100) / 100.0);
    });

    private void SetDone(string text, bool canPlay)
    {
        StatusText.Text = text;
        DetailText.Text = "";
        var track = (FrameworkElement)Bar.Parent;
        // A full bar means success and an empty bar means failure.
        Bar.Width = canPlay ? track.ActualWidth : 0;
        _canPlay = canPlay;
        _busy = false;
        RefreshGameState();
    }

    private async Task RunUpdateAsync(bool deep)
    {
        // Guards against re-entry, and while the game runs it only refreshes the UI instead of
        // patching.
        if (_busy) return;
        if (GameSession.IsRunning(_cfg.GameExe))
        {
            RefreshGameState();
            return;
        }
        _canPlay = false;
        _busy = true;
        PatchButton.IsEnabled = false;
        PlayButton.IsEnabled = false;
        RepairButton.IsEnabled = false;
        try
        {
            // The lock covers the manifest load, the check and the download, and it is released
            // when the try block exits, including on errors.
            using var updateLock = UpdateService.AcquireUpdateLock();
            var manifest = await _update.LoadManifestAsync();
            // Refreshes news with the manifest's entries as fallback, without waiting for it.
            _ = RefreshNewsAsync(manifest);
            // deep is false for the first load and for Patch, and true for Repair and after a
            // failed integrity check.
            var changed = await _update.FindOutdatedAsync(deep, ProgressUi());
            if (changed.Count > 0) await _update.DownloadAsync(changed, ProgressUi());
            SetDone("Aktuell · Version " + manifest.Version, true);
        }
        catch (HttpRequestException e)
        {
            Log.Error("Update: " + e.Message);
            SetDone("Update server not reachable. Check your internet connection and press Repair.", false);
        }
        catch (Exception e)
        {
            Log.Error("Update: " + e);
            SetDone("Update failed: " + e.Message, false);
        }
    }

    private async Task RefreshServerAsync()
    {
        try
        {
            using var c = new TcpClient();
            var t = c.ConnectAsync(_cfg.ServerHost, _cfg.ServerPort);
            // The connect attempt races a 3-second delay. A timeout, or a refused connection that
            // finishes first, leaves Connected false and reads as offline.
            bool up = await Task.WhenAny(t, Task.Delay(3000)) == t && c.Connected;
            ServerText.Text = up ? "● Server online" : "● Server offline";
            ServerText.Foreground = (Brush)FindResource(up ? "Ok" : "Danger");
        }
        catch { ServerText.Text = "● Server offline"; ServerText.Foreground = (Brush)FindResource("Danger"); }
    }

    /// <summary>
    /// Being an event handler this is async void, so every error is caught inside.
    /// </summary>
    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        if (_busy || _update.Manifest == null) return;
        if (GameSession.IsRunning(_cfg.GameExe))
        {
            RefreshGameState();
            return;
        }
        _busy = true;
        PlayButton.IsEnabled = false;
        RepairButton.IsEnabled = false;
        PatchButton.IsEnabled = false;
        try
        {
            var issues = await _integrity.CheckAsync(ProgressUi());
            if (issues.Count > 0)
            {
                // Each issue is reported one after another before the user sees the dialog.
                foreach (var i in issues) await _launch.ReportAsync(i.Kind, i.Path + ": " + i.Detail);
                var foreign = issues.Where(i => i.Kind == "DLL_INJECTED").ToList();
                // At most 8 paths are listed; for example, 11 issues show 8 lines plus "… and 3
                // more".
                var answer = MessageBox.Show(
                    "The client was modified and cannot be started:\n\n" +
                    string.Join("\n", issues.Take(8).Select(i => "• " + i.Path)) +
                    (issues.Count > 8 ? $"\n… and {issues.Count - 8} more" : "") +
                    "\n\nPress OK to repair the client automatically" +
                    (foreign.Count > 0 ? " (unknown modules are moved to the _quarantine folder)." : "."),
                    "Client integrity", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (answer == MessageBoxResult.OK)
                {
                    // Only DLL_INJECTED entries are quarantined, and every other issue is left to
                    // the deep update that follows.
                    if (foreign.Count > 0) IntegrityService.Quarantine(foreign);
                    // _busy must be cleared first, because otherwise RunUpdateAsync would return
                    // at once.
                    _busy = false;
                    await RunUpdateAsync(deep: true);
                    return;
                }
                // Cancelling leaves Play disabled until a repair succeeds.
                SetDone("Client modified – please repair.", false);
                return;
            }
            StatusText.Text = "Starting game…";
            var result = await _launch.LaunchAsync(_update.Manifest.Version);
            if (result.Started)
            {
                WindowState = WindowState.Minimized;
                SetDone("Game is running. Have fun!", true);
                return;
            }
            MessageBox.Show(result.Message, "Evvarex", MessageBoxButton.OK,
                result.Banned ? MessageBoxImage.Stop : MessageBoxImage.Warning);
            // A ban disables Play, while any other failure keeps it enabled for another attempt.
            SetDone(result.Banned ? "Start blocked." : "Start failed.", !result.Banned);
        }
        catch (Exception ex)
        {
            Log.Error("Start: " + ex);
            // Unexpected launch errors keep Play enabled.
            SetDone("Start failed: " + ex.Message, true);
        }
    }

    private async void OnRepair(object sender, RoutedEventArgs e) => await RunUpdateAsync(deep: true);

    private async void OnPatch(object sender, RoutedEventArgs e) => await RunUpdateAsync(deep: false);

    private void OnDisplaySettings(object sender, RoutedEventArgs e)
    {
        if (_busy || GameSession.IsRunning(_cfg.GameExe)) return;
        // Opens a modal dialog owned by this window, and its result is not used.
        new DisplaySettingsWindow(_cfg.GameExe) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Each news button carries its link in Tag.
    /// </summary>
    private void OnNews(object sender, RoutedEventArgs e) => OpenUrl((sender as Button)?.Tag as string);
    private void OnWebsite(object sender, RoutedEventArgs e) => OpenUrl(_cfg.WebsiteUrl);
    private void OnDiscord(object sender, RoutedEventArgs e) => OpenUrl(_cfg.DiscordUrl);
    private void OnDrag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    public static void OpenUrl(string? url)
    {
        // Only http and https URLs are opened, with the shell's default handler. Null, empty and
        // other prefixes are ignored.
        if (string.IsNullOrEmpty(url) || (!url.StartsWith("https://") && !url.StartsWith("http://"))) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
