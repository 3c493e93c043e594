/*
 * Lets the user edit hotkeys, folder roots and startup and Explorer options, and starts sync,
 * update checks and sign-out through the shared AppController. The constructor fills the controls
 * from app.Settings. Key presses in the two hotkey boxes change only the gesture and offersGesture
 * fields. OnSave writes everything back, registers both hotkeys, saves and closes. ShowStatus
 * rebuilds the status line from catalog, sign-in and update state.
 */
using System.Windows;
using System.Windows.Input;

using Microsoft.Win32;

using OpenProject.V2.Services;

using RenreTia.Projects.V2;

using Wpf.Ui.Appearance;

namespace OpenProject.V2.Views;

/// <summary>Innstillinger: hurtigtast, mapperoten, innlogging og oppdatering.</summary>
public partial class SettingsWindow
{
    private readonly AppController app;
    private HotkeyGesture gesture;
    private HotkeyGesture offersGesture;

    public SettingsWindow(AppController app, string? hotkeyError = null)
    {
        this.app = app;
        this.InitializeComponent();
        SystemThemeWatcher.Watch(this);

        var s = app.Settings;
        // The parse result is discarded, so a stored hotkey that does not parse leaves the field
        // with whatever TryParse writes out on failure.
        _ = HotkeyGesture.TryParse(s.Hotkey, out gesture);
        this.HotkeyBox.Text = this.gesture.ToString();
        _ = HotkeyGesture.TryParse(s.OffersHotkey, out offersGesture);
        this.OffersHotkeyBox.Text = this.offersGesture.ToString();
        this.StartWithWindows.IsChecked = s.StartWithWindows;
        this.ReuseExplorer.IsChecked = s.ReuseExplorerWindow;
        this.ContextMenuToggle.IsChecked = s.ExplorerContextMenu;
        this.ProjectsRoot.Text = s.Roots.Projects;
        this.ArchiveRoot.Text = s.Roots.Archive;
        this.OffersRoot.Text = s.Roots.Offers;
        this.ShowHotkeyError(hotkeyError);
        this.UpdateButton.Visibility = app.Updates.IsInstalled ? Visibility.Visible : Visibility.Collapsed;
        this.ShowStatus();
    }

    private void ShowStatus()
    {
        // The "g" format gives local short date plus short time.
        var synced = this.app.Catalog.LastSync is { } t
            ? $"Sist synkronisert {t.LocalDateTime:g}, {this.app.Catalog.Items.Count} oppdrag og tilbud."
            : "Ikke synkronisert ennå.";
        var user = this.app.Auth.UserName is { } name ? $"Logget inn som {name}. " : "";
        var current = this.app.Updates.CurrentVersion
            ?? typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3)
            ?? "";
        this.AccountText.Text = $"{user}{synced}  Versjon {current}{(this.app.Updates.ReadyVersion is { } ready ? $" (versjon {ready} er lastet ned)" : "")}";
    }

    /// <summary>Fanger kombinasjonen som trykkes i feltet og skriver den som tekst.</summary>
    private void OnHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the event handled keeps the pressed key from being typed into the TextBox.
        e.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
        // Ctrl+Alt+O arrives as System with SystemKey O.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier pressed alone is ignored, so the box keeps its previous text until a
        // non-modifier key arrives.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            return;
        }

        var modifiers = Keyboard.Modifiers;
        // Modifiers is a flag set, so Shift alone is rejected while Ctrl+Shift or Alt+Shift still
        // pass.
        if (modifiers == ModifierKeys.None || modifiers == ModifierKeys.Shift)
        {
            this.ShowHotkeyError("Bruk minst Ctrl, Alt eller Win sammen med en tast.");
            return;
        }

        var pressed = new HotkeyGesture(modifiers, key);
        // Both hotkey boxes share this handler, and sender decides which gesture field is
        // replaced.
        if (sender == this.OffersHotkeyBox)
        {
            this.OffersHotkeyBox.Text = (this.offersGesture = pressed).ToString();
        }
        else
        {
            this.HotkeyBox.Text = (this.gesture = pressed).ToString();
        }

        this.ShowHotkeyError(null);
    }

    private void OnDefaultHotkey(object sender, RoutedEventArgs e)
    {
        _ = HotkeyGesture.TryParse("Ctrl+Alt+O", out this.gesture);
        this.HotkeyBox.Text = this.gesture.ToString();
        this.ShowHotkeyError(null);
    }

    private void OnDefaultOffersHotkey(object sender, RoutedEventArgs e)
    {
        _ = HotkeyGesture.TryParse("Ctrl+Alt+T", out this.offersGesture);
        this.OffersHotkeyBox.Text = this.offersGesture.ToString();
        this.ShowHotkeyError(null);
    }

    /// <summary>
    /// The button stays disabled during the check so it cannot start a second check at the same
    /// time.
    /// </summary>
    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        this.UpdateButton.IsEnabled = false;
        this.AccountText.Text = "Ser etter ny versjon …";
        await this.app.Updates.CheckAsync();
        // ShowStatus replaces the "checking" text, and the result message is then appended to it.
        this.ShowStatus();
        var ready = this.app.Updates.ReadyVersion;
        this.AccountText.Text += ready is null
            ? "  Du har nyeste versjon."
            : $"  Versjon {ready} er klar – velg «Start på nytt og oppdater» i menyen ved klokken, eller vent, så skjer det av seg selv.";
        this.UpdateButton.IsEnabled = true;
    }

    private void ShowHotkeyError(string? text)
    {
        this.HotkeyError.Text = text ?? "";
        this.HotkeyError.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var s = this.app.Settings;
        // The checkboxes and roots are written to app.Settings before the hotkey checks, so an
        // early return below leaves them changed in memory without SaveSettings.
        s.StartWithWindows = this.StartWithWindows.IsChecked == true;
        s.ReuseExplorerWindow = this.ReuseExplorer.IsChecked == true;
        s.ExplorerContextMenu = this.ContextMenuToggle.IsChecked == true;
        s.Roots.Projects = this.ProjectsRoot.Text.Trim();
        s.Roots.Archive = this.ArchiveRoot.Text.Trim();
        s.Roots.Offers = this.OffersRoot.Text.Trim();

        if (this.gesture == this.offersGesture)
        {
            this.ShowHotkeyError("Oppdrag og tilbud må ha hver sin hurtigtast.");
            return;
        }

        // Begge må registreres, og begge må virke.
        foreach (var (kind, gesture) in new[] { (ProjectKind.Project, this.gesture), (ProjectKind.Offer, this.offersGesture) })
        {
            // Registration runs per kind in order; if the offers hotkey fails, the project hotkey
            // has already been passed to TryApplyHotkey.
            if (!this.app.TryApplyHotkey(kind, gesture))
            {
                this.ShowHotkeyError($"{gesture} brukes allerede av et annet program. Velg en annen kombinasjon.");
                return;
            }
        }

        // The hotkey strings are stored only after both registrations have succeeded.
        s.Hotkey = this.gesture.ToString();
        s.OffersHotkey = this.offersGesture.ToString();
        this.app.SaveSettings();
        this.Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => this.Close();

    private async void OnSync(object sender, RoutedEventArgs e)
    {
        await this.app.SyncAsync(force: true, interactive: true);
        // The outcome is read from LastSyncError after the awaited call, not from a return value.
        this.AccountText.Text = this.app.LastSyncError is null
            ? $"Synkronisert: {this.app.Catalog.Items.Count} oppdrag og tilbud."
            : $"Synkronisering feilet: {this.app.LastSyncError.Message}";
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        await this.app.Auth.SignOutAsync();
        this.AccountText.Text = "Logget ut.";
    }
}
