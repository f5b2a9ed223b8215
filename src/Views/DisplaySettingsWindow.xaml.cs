/*
 * Dialog that edits the game's display mode and resolution, which are stored in a config file in
 * the game directory. The constructor loads the current values and fills both pickers. Choosing
 * borderless swaps the resolution list for the fixed desktop resolution. Saving is refused while
 * the game runs, and a successful save closes the dialog with a true result.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ZenbeTra.Core;

namespace ZenbeTra.Views;

public partial class DisplaySettingsWindow : Window
{
    private readonly string _gameExe;
    private readonly GameDisplayConfig _config = new(Path.Combine(PatcherConfig.GameDir, "metin2.cfg"));
    private readonly Resolution _previous;

    public DisplaySettingsWindow(string gameExe)
    {
        _gameExe = gameExe;
        InitializeComponent();
        // The loaded resolution is kept as _previous and passed to Save alongside the new choice.
        var (mode, current) = _config.Load();
        _previous = current;
        var resolutions = GameDisplayConfig.Resolutions(current);
        // The order of this list must match the DisplayMode values, because the selected index is
        // cast directly to DisplayMode.
        ModePicker.ItemsSource = new[] { "Fenster", "Randlos", "Vollbild" };
        ResolutionPicker.ItemsSource = resolutions;
        // If the loaded resolution is not among the offered ones, the desktop resolution is
        // preselected instead.
        ResolutionPicker.SelectedItem = resolutions.Contains(current) ? current : GameDisplayConfig.DesktopResolution;
        DesktopResolutionText.Text = GameDisplayConfig.DesktopResolution.ToString();
        ModePicker.SelectedIndex = (int)mode;
    }

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // The borderless entry shows the desktop resolution instead of the picker.
        bool borderless = (DisplayMode)ModePicker.SelectedIndex == DisplayMode.Borderless;
        ResolutionPicker.Visibility = borderless ? Visibility.Collapsed : Visibility.Visible;
        DesktopResolutionText.Visibility = borderless ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (GameSession.IsRunning(_gameExe)) { ErrorText.Text = "Schließe das Spiel vor dem Speichern."; return; }
        // Returns silently when nothing is selected, even in borderless mode where the picker is
        // hidden.
        if (ResolutionPicker.SelectedItem is not Resolution selected) return;
        try
        {
            var mode = (DisplayMode)ModePicker.SelectedIndex;
            // Borderless writes back the previously loaded resolution, not the hidden picker's
            // selection.
            _config.Save(mode, mode == DisplayMode.Borderless ? _previous : selected, _previous);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are shown inline, and the dialog stays open for another
            // try.
            ErrorText.Text = "Die Einstellungen konnten nicht gespeichert werden. " + ex.Message;
        }
    }
}
