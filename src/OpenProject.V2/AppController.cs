/*
 * Wires the tray app together from the deployment and user settings. Start hooks a hidden
 * HwndSource for hotkey messages and registers one global hotkey each for projects and offers. It
 * then handles the launch arguments and starts a ten-minute timer that syncs the catalog and
 * checks for updates. Hotkeys, the tray click and the tray menu's search items open the search
 * window through ShowFor with a kind; hotkeys also pass the foreground Explorer window and its
 * folder. OpenAsync opens a chosen project in the browser or in Explorer and records it in Recent.
 * Explorer windows are reached through the Shell.Application COM object with dynamic calls, and
 * callers treat COM and binder errors as "no Explorer window".
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Identity.Client;

using OpenProject.V2.Services;
using OpenProject.V2.Views;

using RenreTia.Projects.V2;

namespace OpenProject.V2;

/// <summary>Resultatet av å åpne et oppdrag; Message vises i søkevinduet.</summary>
public sealed record OpenResult(bool Opened, string Message);

/// <summary>Setter appen sammen: tray-ikon, hurtigtaster, synk mot Innsikt, oppdateringer og vinduene.</summary>
public sealed class AppController {
  /// <summary>
  /// Message id Windows posts to the hook window when a registered hotkey is pressed; OnMessage
  /// reacts only to this one.
  /// </summary>
  private const int WmHotkey = 0x0312;
  /// <summary>
  /// Or-ed into every registration so that holding the keys down does not fire the hotkey again and
  /// again.
  /// </summary>
  private const uint ModNoRepeat = 0x4000;
  /// <summary>
  /// A ready update is applied silently only after the user has been idle longer than this, and the
  /// check runs once per timer tick.
  /// </summary>
  private static readonly TimeSpan IdleBeforeUpdate = TimeSpan.FromMinutes(30);

  private readonly DeploymentSettings deployment = DeploymentSettings.Load();
  /// <summary>
  /// The gesture currently registered for each kind, kept so that a failed re-registration can fall
  /// back to it.
  /// </summary>
  private readonly Dictionary<ProjectKind, HotkeyGesture> hotkeys = [];
  /// <summary>
  /// Drives the periodic sync and update checks; Start also runs the handler once right away.
  /// </summary>
  private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMinutes(10) };
  /// <summary>
  /// Owns the hotkey registrations and receives their messages; its Handle is the hWnd given to
  /// RegisterHotKey and UnregisterHotKey.
  /// </summary>
  private readonly HwndSource hotkeyWindow = new(new HwndSourceParameters("OpenProject.V2.Hotkeys") { ParentWindow = -3 });
  private readonly SearchWindow search;
  private readonly TrayIcon tray;

  public AppController() {
    this.Settings = UserSettings.Load();
    // The lambda runs later, by which time search has been assigned further down; EnsureHandle
    // yields a handle even if the window has never been shown.
    this.Auth = new AuthService(this.deployment.Entra, () => new WindowInteropHelper(this.search).EnsureHandle());
    this.Locator = new ProjectLocator(this.Settings.Roots);
    this.Catalog = new ProjectCatalog(new InnsiktClient(this.Auth.CreateInnsiktOptions(this.deployment.InnsiktApiUrl)), this.Locator);
    this.Recent = new RecentProjects();
    this.Updates = new UpdateService(this.deployment.UpdateFeedUrl);
    this.search = new SearchWindow(this);
    // BuildMenu is passed rather than a built menu, and it reads the hotkey texts and ReadyVersion
    // at the moment it runs.
    this.tray = new TrayIcon(this.BuildMenu) { Tooltip = "Oppdragsmappe" };
  }

  public UserSettings Settings { get; }
  public AuthService Auth { get; }
  public ProjectLocator Locator { get; }
  public ProjectCatalog Catalog { get; }
  public RecentProjects Recent { get; }
  public UpdateService Updates { get; }

  /// <summary>Siste feil fra synk mot Innsikt, eller null.</summary>
  public Exception LastSyncError { get; private set; }

  public void Start(string[] args) {
    // Hooked before any registration, so the hotkeys registered below reach OnMessage.
    this.hotkeyWindow.AddHook(this.OnMessage);
    this.tray.LeftClick += (_, _) => this.search.ShowFor(this.search.Kind, 0, null, null);
    this.tray.NotificationClicked += (_, _) => this.Updates.RestartAndApply();
    this.Updates.UpdateReady += (_, _) => this.tray.Notify(
      "Ny versjon av Oppdragsmappe", $"Versjon {this.Updates.ReadyVersion} er klar. Klikk her for å starte på nytt og oppdatere.");
    WindowsIntegration.Apply(this.Settings, this.HotkeyText(ProjectKind.Project));

    // If either hotkey fails to parse or register, the settings window opens with a message; when
    // both fail, only the offer hotkey's message remains, since the loop overwrites error.
    string error = null;
    foreach (ProjectKind kind in new[] { ProjectKind.Project, ProjectKind.Offer }) {
      if (!HotkeyGesture.TryParse(this.HotkeyText(kind), out HotkeyGesture gesture) || !this.TryApplyHotkey(kind, gesture)) {
        error = $"{this.HotkeyText(kind)} brukes allerede av et annet program. Velg en annen kombinasjon.";
      }
    }
    if (error != null) {
      new SettingsWindow(this, error).Show();
    }

    this.HandleArgs(args);
    this.timer.Tick += this.OnTimer;
    this.timer.Start();
    // Runs the first tick at once instead of after ten minutes; OnTimer is async void, so Start
    // returns at its first await.
    this.OnTimer(null, EventArgs.Empty);
  }

  /// <summary>Argumentene fra oppstarten, eller fra en ny oppstart mens appen kjører.</summary>
  public void HandleArgs(string[] args) {
    // --folder needs a following value; a trailing --folder with no path falls through to the
    // --background check.
    int at = Array.IndexOf(args, "--folder");
    if (at >= 0 && at + 1 < args.Length) {
      string folder = args[at + 1];
      // Picks Offer only when the folder holds a recognised number whose kind is Offer; an
      // unrecognised folder or a number with no kind falls back to Project.
      ProjectKind kind = this.Locator.TryFindProjectInPath(folder, out string number, out _)
        ? ProjectNumbers.KindOf(number) ?? ProjectKind.Project
        : ProjectKind.Project;
      // Only the handle is taken from the foreground Explorer window; the folder comes from the
      // argument.
      this.search.ShowFor(kind, ForegroundExplorer().Hwnd, folder, null);
    }
    else if (!args.Contains("--background")) {
      this.search.ShowFor(ProjectKind.Project, 0, null,
        $"Oppdragsmappe ligger ved klokken. Trykk {this.HotkeyText(ProjectKind.Project)} for oppdrag og {this.HotkeyText(ProjectKind.Offer)} for tilbud, fra hvor som helst.");
    }
  }

  /// <summary>
  /// Offer uses OffersHotkey; every other kind uses Hotkey.
  /// </summary>
  public string HotkeyText(ProjectKind kind) => kind == ProjectKind.Offer ? this.Settings.OffersHotkey : this.Settings.Hotkey;

  /// <summary>Registrerer hurtigtasten i Windows; false når kombinasjonen er tatt.</summary>
  public bool TryApplyHotkey(ProjectKind kind, HotkeyGesture gesture) {
    // Hotkey ids are kind + 1, and OnMessage subtracts 1 from wParam to get the kind back.
    int id = (int)kind + 1;
    // Frees this kind's id first, so the new combination replaces the old one instead of both
    // firing.
    UnregisterHotKey(this.hotkeyWindow.Handle, id);
    if (this.Register(id, gesture)) {
      this.hotkeys[kind] = gesture;
      return true;
    }
    // On failure the previous gesture is registered again, so the kind keeps its old hotkey
    // instead of having none, and hotkeys is left unchanged.
    if (this.hotkeys.TryGetValue(kind, out HotkeyGesture previous)) {
      this.Register(id, previous);
    }
    return false;
  }

  /// <summary>
  /// WPF's ModifierKeys flags have the same bit values as the RegisterHotKey modifier flags, so
  /// they are cast directly; the WPF Key is converted to a Win32 virtual-key code.
  /// </summary>
  private bool Register(int id, HotkeyGesture gesture)
    => RegisterHotKey(this.hotkeyWindow.Handle, id, (uint)gesture.Modifiers | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(gesture.Key));

  /// <summary>
  /// Returns 0 for every message and marks only hotkey messages as handled.
  /// </summary>
  private nint OnMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) {
    if (msg == WmHotkey) {
      handled = true;
      (nint explorer, string folder) = ForegroundExplorer();
      // wParam carries the id set in TryApplyHotkey, so subtracting 1 gives the kind.
      this.search.ShowFor((ProjectKind)((int)wParam - 1), explorer, folder, null);
    }
    return 0;
  }

  /// <summary>
  /// Hotkeys are not re-registered here; changing them goes through TryApplyHotkey.
  /// </summary>
  public void SaveSettings() {
    this.Settings.Save();
    WindowsIntegration.Apply(this.Settings, this.HotkeyText(ProjectKind.Project));
  }

  /// <summary>Synker mot Innsikt; interaktivt lar brukeren skrive passordet først.</summary>
  public async Task SyncAsync(bool force = false, bool interactive = false) {
    try {
      if (interactive) {
        // The returned token is not used here; the call only lets the user sign in before the
        // sync.
        await this.Auth.GetTokenAsync(allowInteractive: true, CancellationToken.None);
      }
      await this.Catalog.SyncAsync(force);
      this.LastSyncError = null;
    }
    catch (Exception ex) when (ex is HttpRequestException or InnsiktApiException or TaskCanceledException or MsalException or IOException) {
      this.LastSyncError = ex;
    }
  }

  public Task SignInAsync() => this.SyncAsync(interactive: true);

  /// <summary>
  /// Order: apply a ready update if the user is idle, then sync, then check for new updates.
  /// </summary>
  private async void OnTimer(object sender, EventArgs e) {
    if (this.Updates.ReadyVersion != null && UpdateService.UserIdleTime() > IdleBeforeUpdate) {
      this.Updates.RestartAndApply(silent: true);
    }
    await this.SyncAsync();
    await this.Updates.CheckIfDueAsync();
  }

  /// <summary>
  /// Null when the project has no Id or no web URL is configured; for example, base "B/" and an
  /// offer with Id "o7" give "B/offers/o7", and any other kind uses "projects".
  /// </summary>
  public string InnsiktUrl(ProjectSummary project)
    => string.IsNullOrEmpty(project.Id) || string.IsNullOrWhiteSpace(this.deployment.InnsiktWebUrl)
      ? null
      : $"{this.deployment.InnsiktWebUrl.TrimEnd('/')}/{(project.Kind == ProjectKind.Offer ? "offers" : "projects")}/{project.Id}";

  /// <summary>
  /// The URL comes from the catalog's location lookup and may be null, which OpenAsync reports to
  /// the user.
  /// </summary>
  public async Task<string> GetWebUrlAsync(ProjectSummary project) => (await this.Catalog.LocateAsync(project)).WebUrl;

  /// <summary>
  /// Web and Innsikt open a URL in the default browser, and every other mode opens the local
  /// folder. The given Explorer window is reused only in Default mode with ReuseExplorerWindow on;
  /// otherwise a new explorer.exe starts. Recent is updated only when something was opened, and a
  /// failure returns a message instead.
  /// </summary>
  public async Task<OpenResult> OpenAsync(ProjectSummary project, OpenMode mode, nint explorerHwnd) {
    if (mode is OpenMode.Web or OpenMode.Innsikt) {
      string url = mode == OpenMode.Web ? await this.GetWebUrlAsync(project) : this.InnsiktUrl(project);
      if (url == null) {
        return new OpenResult(false, $"Fant ingen {(mode == OpenMode.Web ? "SharePoint-lenke" : "Innsikt-lenke")} for {project.DisplayName}.");
      }
      Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
    else {
      ProjectLocation location = await this.Catalog.LocateAsync(project);
      if (!location.CanOpenLocally) {
        return new OpenResult(false, $"Mappen til {project.DisplayName} finnes ikke på denne PC-en"
          + (location.LocalPath != null ? $" ({location.LocalPath})" : "")
          + ". Sjekk at biblioteket er synkronisert, eller åpne i SharePoint (Ctrl+Enter).");
      }
      bool reuse = mode == OpenMode.Default && this.Settings.ReuseExplorerWindow;
      if (!reuse || !NavigateExplorer(explorerHwnd, location.LocalPath)) {
        // The path is quoted so that a folder name with spaces reaches Explorer as one argument.
        Process.Start("explorer.exe", $"\"{location.LocalPath}\"");
      }
    }
    this.Recent.Add(project);
    return new OpenResult(true, null);
  }

  public void ShowHelp(Window owner)
    => new HelpWindow(this.HotkeyText(ProjectKind.Project), this.HotkeyText(ProjectKind.Offer)) { Owner = owner }.ShowDialog();

  private ContextMenu BuildMenu() {
    ContextMenu menu = new();
    AddItem(menu, $"Søk i oppdrag ({this.HotkeyText(ProjectKind.Project)})", () => this.search.ShowFor(ProjectKind.Project, 0, null, null));
    AddItem(menu, $"Søk i tilbud ({this.HotkeyText(ProjectKind.Offer)})", () => this.search.ShowFor(ProjectKind.Offer, 0, null, null));
    AddItem(menu, "Innstillinger", () => new SettingsWindow(this).Show());
    // The update item appears only if an update is ready when the menu is built.
    if (this.Updates.ReadyVersion != null) {
      AddItem(menu, "Start på nytt og oppdater", () => this.Updates.RestartAndApply());
    }
    menu.Items.Add(new Separator());
    // The tray icon is disposed before shutting down; the app uses explicit shutdown, so closing
    // windows alone does not end it.
    AddItem(menu, "Avslutt", () => {
      this.tray.Dispose();
      Application.Current.Shutdown();
    });
    return menu;
  }

  private static void AddItem(ContextMenu menu, string header, Action action) {
    MenuItem item = new() { Header = header };
    item.Click += (_, _) => action();
    menu.Items.Add(item);
  }

  // Utforsker-vinduet brukeren sto i, og mappen det viser.
  private static (nint Hwnd, string Folder) ForegroundExplorer() {
    nint hwnd = GetForegroundWindow();
    try {
      dynamic window = FindExplorer(hwnd);
      return window == null ? (0, null) : (hwnd, (string)window.Document.Folder.Self.Path);
    }
    catch (Exception ex) when (ex is COMException or RuntimeBinderException) {
      return (0, null);
    }
  }

  /// <summary>
  /// Returns false, so the caller starts a new explorer.exe, when no handle was given, the window
  /// is no longer listed, or COM fails.
  /// </summary>
  private static bool NavigateExplorer(nint hwnd, string path) {
    try {
      dynamic window = hwnd == 0 ? null : FindExplorer(hwnd);
      if (window == null) {
        return false;
      }
      window.Navigate2(path);
      SetForegroundWindow(hwnd);
      return true;
    }
    catch (Exception ex) when (ex is COMException or RuntimeBinderException) {
      return false;
    }
  }

  /// <summary>
  /// Creates a new Shell.Application object on each call and matches its open windows on HWND.
  /// </summary>
  private static dynamic FindExplorer(nint hwnd) {
    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!);
    foreach (dynamic window in shell.Windows()) {
      if ((long)window.HWND == hwnd) {
        return window;
      }
    }
    return null;
  }

  [DllImport("user32.dll")]
  private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

  [DllImport("user32.dll")]
  private static extern bool UnregisterHotKey(nint hWnd, int id);

  [DllImport("user32.dll")]
  private static extern nint GetForegroundWindow();

  [DllImport("user32.dll")]
  private static extern bool SetForegroundWindow(nint hWnd);
}
