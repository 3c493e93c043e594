/*
 * Drives the search popup. ShowFor resets and shows it for one tab, either projects or offers,
 * together with the Explorer window handle and folder it was opened from. Refresh rebuilds the
 * result list on every text or catalog change: it shows recent entries when the query is empty,
 * and otherwise ProjectSearch hits capped at MaxResults. Key and mouse handlers move the selection
 * and route opens through RunAsync, which forwards the stored Explorer handle to app.OpenAsync.
 * The shared flags busy and KeepOpen decide whether losing focus hides the window, and settingTab
 * keeps tab updates made in code from re-entering SetTab.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RenreTia.Projects.V2;
using Wpf.Ui.Appearance;
using InfoBarSeverity = Wpf.Ui.Controls.InfoBarSeverity;
using Path = System.IO.Path;

namespace OpenProject.V2.Views;

/// <summary>
/// The search box. A normal window, centred near the top of the work area,
/// that hides on Esc or when it loses focus.
/// </summary>
public partial class SearchWindow
{
    /// <summary>
    /// Caps each search, and also signals overflow: a count exactly equal to this value is shown as
    /// "50+".
    /// </summary>
    private const int MaxResults = 50;

    private readonly AppController app;
    /// <summary>
    /// The Explorer window captured by the last full ShowFor, passed to every OpenAsync call.
    /// </summary>
    private nint explorerWindow;

    private ProjectKind kind;
    /// <summary>
    /// True only while SetTab writes IsChecked, so OnTabChanged ignores the events those writes
    /// raise.
    /// </summary>
    private bool settingTab;
    /// <summary>
    /// The project matching the Explorer folder, or null. The context Innsikt and copy-link buttons
    /// act on it instead of on the selection.
    /// </summary>
    private ProjectSummary? contextProject;
    /// <summary>
    /// Set for the whole of RunAsync. It rejects a second open and stops OnDeactivated from hiding
    /// the window mid-open.
    /// </summary>
    private bool busy;

    public SearchWindow(AppController app)
    {
        this.app = app;
        InitializeComponent();
        SystemThemeWatcher.Watch(this);
        // Refresh is posted through the Dispatcher so it runs on the window's thread. A hidden
        // window skips it because ShowFor refreshes anyway.
        app.Catalog.Changed += (_, _) => Dispatcher.BeginInvoke(() => { if (IsVisible) Refresh(); });
    }

    /// <summary>
    /// While true the window does not hide when it loses focus
    /// (used while the Help window or the sign-in is up).
    /// </summary>
    public bool KeepOpen { get; set; }

    /// <summary>The currently selected tab (Oppdrag or Tilbud).</summary>
    public ProjectKind Kind => kind;

    /// <summary>
    /// If the window is already visible and active, only the tab changes, and the query and
    /// Explorer handle are kept. Otherwise everything is reset. At most one message is shown, in
    /// this priority: the caller's tip, then missing sign-in configuration, then the last sync
    /// error.
    /// </summary>
    public void ShowFor(ProjectKind tab, nint explorerHwnd, string? folder, string? tip)
    {
        if (IsVisible && IsActive)
        {
            SetTab(tab);
            SearchBox.Focus();
            return;
        }
        explorerWindow = explorerHwnd;
        var projectsKeys = app.HotkeyText(ProjectKind.Project);
        var offersKeys = app.HotkeyText(ProjectKind.Offer);
        ProjectsHotkeyText.Text = ProjectsTabKeys.Text = projectsKeys;
        OffersHotkeyText.Text = OffersTabKeys.Text = offersKeys;
        // SetTab is called without refreshing here because Refresh runs once below, after the text
        // and context are reset.
        SetTab(tab, refresh: false);
        SearchBox.Text = "";
        Message.IsOpen = false;
        SetContext(folder);
        Refresh();
        if (tip != null)
        {
            ShowMessage(tip, InfoBarSeverity.Informational, null);
        }
        else if (!app.Auth.IsConfigured)
        {
            ShowMessage("Innlogging mot Innsikt er ikke satt opp ennå (appsettings.json). Viser lagret liste.", InfoBarSeverity.Warning, null);
        }
        else if (app.LastSyncError is { } err)
        {
            ShowSyncError(err);
        }

        PlaceOnScreen();
        Show();
        Activate();
        SearchBox.Focus();
    }

    private void PlaceOnScreen()
    {
        var work = SystemParameters.WorkArea;
        // UpdateLayout runs before Width is read for centring. The top edge sits 18% down the work
        // area, so a 1000-pixel-high work area starting at 0 gives Top = 180.
        UpdateLayout();
        Left = work.Left + (work.Width - Width) / 2;
        Top = work.Top + work.Height * 0.18;
    }

    // Oppdraget/tilbudet mappen i Explorer hører til, vist over lista.
    private void SetContext(string? folder)
    {
        contextProject = null;
        // Nothing is shown when the folder is not inside a project. If KindOf cannot tell the
        // kind, the enum's default value is used. A catalog entry is preferred, and otherwise a
        // summary is built from the folder name.
        if (folder != null && app.Locator.TryFindProjectInPath(folder, out var number, out _))
        {
            var projectKind = ProjectNumbers.KindOf(number).GetValueOrDefault();
            contextProject = app.Catalog.Find(projectKind, number) ?? new ProjectSummary
            {
                Kind = projectKind,
                Number = number,
                Name = NameFromFolder(folder, number),
            };
        }
        ContextPanel.Visibility = contextProject == null ? Visibility.Collapsed : Visibility.Visible;
        if (contextProject != null)
        {
            ContextTitle.Text = contextProject.DisplayName;
            ContextInnsiktButton.Visibility = app.InnsiktUrl(contextProject) == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// The path lookup runs again only to get the project folder. The number prefix and any leading
    /// spaces or hyphens are stripped, so "12345 - Bru" with number "12345" becomes "Bru". A name
    /// that does not start with the number is returned unchanged.
    /// </summary>
    private string NameFromFolder(string folder, string number)
    {
        app.Locator.TryFindProjectInPath(folder, out _, out var projectFolder);
        var name = Path.GetFileName(projectFolder);
        if (!name.StartsWith(number))
        {
            return name;
        }
        return name[number.Length..].TrimStart(' ', '-');
    }

    private void SetTab(ProjectKind tab, bool refresh = true)
    {
        kind = tab;
        settingTab = true;
        ProjectsTab.IsChecked = tab == ProjectKind.Project;
        OffersTab.IsChecked = tab == ProjectKind.Offer;
        settingTab = false;
        SearchBox.PlaceholderText = tab == ProjectKind.Offer
            ? "Søk etter tilbud – nummer, navn eller kunde"
            : "Søk etter oppdrag – nummer, navn eller kunde";
        if (refresh)
        {
            Refresh();
        }
    }

    private void OnTabChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while the XAML is still loading, before the window is
        // initialized, so those are ignored.
        if (settingTab || !IsInitialized)
        {
            return;
        }
        SetTab(sender == OffersTab ? ProjectKind.Offer : ProjectKind.Project);
        SearchBox.Focus();
    }

    private static string Noun(ProjectKind k) => k == ProjectKind.Offer ? "tilbud" : "oppdrag";

    /// <summary>
    /// The header text is chosen from what was found: recent items, an empty catalog still loading,
    /// zero hits, or a count.
    /// </summary>
    private void Refresh()
    {
        var query = SearchBox.Text.Trim();
        // Et nummer som tydelig hører til den andre fanen bytter selv.
        if (ProjectNumbers.KindOfPrefix(query) is { } prefixKind && prefixKind != kind)
        {
            // No refresh happens here because the rest of this method already uses the updated
            // kind.
            SetTab(prefixKind, refresh: false);
        }

        IReadOnlyList<ProjectSummary> items;
        if (query.Length == 0)
        {
            // Recent entries are swapped for their catalog version when one exists, so renamed
            // projects show current names. Otherwise the name saved with the entry is used.
            items = app.Recent.Entries
                .Where(r => r.Kind == kind)
                .Select(r => app.Catalog.Find(r.Kind, r.Number) ?? new ProjectSummary { Kind = r.Kind, Number = r.Number, Name = r.Name })
                .ToList();
            ListHeader.Text = items.Count > 0
                ? "Nylig brukte " + Noun(kind)
                : app.Catalog.Items.Count > 0
                    ? "Skriv for å søke"
                    : "Henter oppdrag og tilbud fra Innsikt …";
        }
        else
        {
            items = ProjectSearch.Search(app.Catalog.Items.Where(p => p.Kind == kind), query, MaxResults);
            if (items.Count == 0)
            {
                // With no hits, the other kind is searched only to count its hits and point the
                // user to Ctrl+Tab. For example, 50 hits there show as "50+ treff i Tilbud".
                var other = kind == ProjectKind.Offer ? ProjectKind.Project : ProjectKind.Offer;
                var otherCount = ProjectSearch.Search(app.Catalog.Items.Where(p => p.Kind == other), query, MaxResults).Count;
                ListHeader.Text = otherCount <= 0
                    ? "Ingen treff"
                    : $"Ingen {Noun(kind)} – {(otherCount == MaxResults ? $"{MaxResults}+" : otherCount.ToString())} treff i {(other == ProjectKind.Offer ? "Tilbud" : "Oppdrag")} (Ctrl+Tab)";
            }
            else
            {
                // A full page such as 50 hits asks for a narrower query, because there may be more
                // matches.
                ListHeader.Text = items.Count switch
                {
                    1 => "1 " + Noun(kind),
                    MaxResults => $"{MaxResults}+ treff – skriv mer for å snevre inn",
                    _ => $"{items.Count} {Noun(kind)}",
                };
            }
        }

        // The first row is selected so Enter works without touching the list.
        Results.ItemsSource = items.Select(p => new ResultItem(p)).ToList();
        if (Results.Items.Count > 0)
        {
            Results.SelectedIndex = 0;
        }
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => Refresh();

    private ProjectSummary? Selected => (Results.SelectedItem as ResultItem)?.Project;

    /// <summary>
    /// Preview handling catches Up, Down and Enter before the focused search box consumes them.
    /// Keys that are not matched fall through to normal text input. With Enter, Ctrl takes
    /// precedence over Shift.
    /// </summary>
    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (e.Key)
        {
            case Key.Tab:
                if (ctrl)
                {
                    e.Handled = true;
                    SetTab(kind == ProjectKind.Offer ? ProjectKind.Project : ProjectKind.Offer);
                    SearchBox.Focus();
                }
                break;
            case Key.Escape:
                e.Handled = true;
                Hide();
                break;
            case Key.Down:
                e.Handled = true;
                Move(1);
                break;
            case Key.Up:
                e.Handled = true;
                Move(-1);
                break;
            case Key.PageDown:
                e.Handled = true;
                Move(8);
                break;
            case Key.PageUp:
                e.Handled = true;
                Move(-8);
                break;
            case Key.Enter:
                if (Selected is { } project)
                {
                    e.Handled = true;
                    await RunAsync(ctrl ? OpenMode.Web : shift ? OpenMode.NewWindow : OpenMode.Default, project);
                }
                break;
            case Key.I:
                if (ctrl && Selected is { } innsiktProject)
                {
                    e.Handled = true;
                    await RunAsync(OpenMode.Innsikt, innsiktProject);
                }
                break;
            case Key.L:
                if (ctrl && Selected is { } linkProject)
                {
                    e.Handled = true;
                    await CopyLinkAsync(linkProject);
                }
                break;
            case Key.F1:
                e.Handled = true;
                // KeepOpen is true for the whole ShowHelp call, so the deactivation the help
                // window causes does not hide the search.
                KeepOpen = true;
                app.ShowHelp(this);
                KeepOpen = false;
                SearchBox.Focus();
                break;
        }
    }

    /// <summary>
    /// The new index is clamped to the list's bounds. With 5 items and index 3, PageDown gives 3 +
    /// 8 = 11, which is clamped to 4. With nothing selected (-1), Up lands on 0.
    /// </summary>
    private void Move(int delta)
    {
        if (Results.Items.Count == 0)
        {
            return;
        }
        Results.SelectedIndex = Math.Clamp(Results.SelectedIndex + delta, 0, Results.Items.Count - 1);
        Results.ScrollIntoView(Results.SelectedItem);
    }

    private async void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Selected is { } project)
        {
            await RunAsync(OpenMode.Default, project);
        }
    }

    /// <summary>
    /// A request arriving while busy is dropped, not queued. The window hides only after a silent
    /// successful open, so any message stays readable. The finally block restores the cursor and
    /// list even if OpenAsync throws.
    /// </summary>
    private async Task RunAsync(OpenMode mode, ProjectSummary project)
    {
        if (busy)
        {
            return;
        }
        busy = true;
        Cursor = Cursors.AppStarting;
        SetBusy(project, mode);
        // La «Åpner …» bli tegnet før arbeidet starter.
        await Dispatcher.Yield(DispatcherPriority.Background);
        try
        {
            var result = await app.OpenAsync(project, mode, explorerWindow);
            if (result.Message != null)
            {
                ShowMessage(result.Message, result.Opened ? InfoBarSeverity.Informational : InfoBarSeverity.Warning, null);
            }
            if (result.Opened && result.Message == null)
            {
                Hide();
            }
        }
        finally
        {
            busy = false;
            Cursor = null;
            SetBusy(null, mode);
        }
    }

    /// <summary>
    /// Passing null restores the list. BusyText is only rewritten when starting, so the old text
    /// just sits hidden.
    /// </summary>
    private void SetBusy(ProjectSummary? project, OpenMode mode)
    {
        var isBusy = project != null;
        BusyPanel.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        ListHeader.Visibility = isBusy ? Visibility.Collapsed : Visibility.Visible;
        Results.Opacity = isBusy ? 0.55 : 1.0;
        Results.IsHitTestVisible = !isBusy;
        if (project != null)
        {
            var where = mode switch
            {
                OpenMode.Web => " i SharePoint",
                OpenMode.Innsikt => " i Innsikt",
                _ => "",
            };
            BusyText.Text = "Åpner " + project.DisplayName + where + " …";
        }
    }

    /// <summary>
    /// This does not set busy, so a copy can overlap an open that is running.
    /// </summary>
    private async Task CopyLinkAsync(ProjectSummary project)
    {
        var url = await app.GetWebUrlAsync(project);
        if (url == null)
        {
            ShowMessage("Fant ingen SharePoint-lenke for " + project.DisplayName + ".", InfoBarSeverity.Warning, null);
            return;
        }
        Clipboard.SetText(url);
        ShowMessage("SharePoint-lenken er kopiert.", InfoBarSeverity.Success, null);
    }

    private async void OnContextInnsikt(object sender, RoutedEventArgs e)
    {
        if (contextProject != null)
        {
            await RunAsync(OpenMode.Innsikt, contextProject);
        }
    }

    private async void OnContextCopyLink(object sender, RoutedEventArgs e)
    {
        if (contextProject != null)
        {
            await CopyLinkAsync(contextProject);
        }
    }

    private void ShowSyncError(Exception err)
    {
        // Only an HTTP 401 from Innsikt gets a sign-in button. Any other error just shows its
        // message.
        if (err is InnsiktApiException { Status: HttpStatusCode.Unauthorized })
        {
            var signIn = new Wpf.Ui.Controls.Button
            {
                Content = "Logg inn",
                Margin = new Thickness(0, 4, 0, 0),
            };
            // KeepOpen stops the sign-in UI from hiding the search. The info bar closes only if
            // SignInAsync finishes without throwing, while the finally block always returns focus.
            signIn.Click += async (_, _) =>
            {
                KeepOpen = true;
                try
                {
                    await app.SignInAsync();
                    Message.IsOpen = false;
                }
                finally
                {
                    KeepOpen = false;
                    Activate();
                    SearchBox.Focus();
                }
            };
            ShowMessage("Du er ikke logget inn i Innsikt. Viser lagret liste.", InfoBarSeverity.Warning, signIn);
            return;
        }
        ShowMessage("Fikk ikke kontakt med Innsikt (" + err.Message + "). Viser lagret liste.", InfoBarSeverity.Warning, null);
    }

    /// <summary>
    /// The action becomes the info bar's content, so passing null also clears a button left by an
    /// earlier message.
    /// </summary>
    private void ShowMessage(string text, InfoBarSeverity severity, UIElement? action = null)
    {
        Message.Message = text;
        Message.Severity = severity;
        Message.Content = action;
        Message.IsOpen = true;
    }

    /// <summary>
    /// Losing focus hides the window unless help, sign-in or an open is in progress.
    /// </summary>
    private void OnDeactivated(object sender, EventArgs e)
    {
        if (!KeepOpen && !busy)
        {
            Hide();
        }
    }
}
