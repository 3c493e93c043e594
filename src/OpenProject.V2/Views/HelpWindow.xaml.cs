/*
 * Shows a help window with the two hotkey texts passed in and a two-column table of keys and their
 * descriptions, built from the static Keys array. The window follows the system theme and closes
 * on Escape or F1.
 */
using System.Windows.Input;
using Wpf.Ui.Appearance;

namespace OpenProject.V2.Views;

/// <summary>
/// Det interne hjelpevinduet (F1). Lukkes med F1 eller Esc.
/// </summary>
public partial class HelpWindow
{
    // (tast, forklaring)
    public static readonly (string Tast, string Beskrivelse)[] Keys =
    {
        ("Skriv", "Søk på nummer, navn eller kunde (flere ord = alle må treffe)"),
        ("Ctrl+Tab", "Bytt mellom Oppdrag og Tilbud (et nummer som T25… eller 325… bytter selv)"),
        ("↑ ↓  PgUp PgDn", "Velg i lista"),
        ("Enter", "Åpne mappen (i Utforsker-vinduet du sto i)"),
        ("Shift+Enter", "Åpne mappen i et nytt vindu"),
        ("Ctrl+Enter", "Åpne i SharePoint (nettleser)"),
        ("Ctrl+I", "Åpne oppdraget i Innsikt"),
        ("Ctrl+L", "Kopier SharePoint-lenken"),
        ("F1", "Denne hjelpen"),
        ("Esc", "Lukk søket"),
    };

    /// <summary>
    /// InitializeComponent must run first, because ProjectsHotkeyText, OffersHotkeyText and
    /// KeysGrid come from the XAML. The hotkey strings are shown exactly as the caller formatted
    /// them.
    /// </summary>
    public HelpWindow(string projectsHotkey, string offersHotkey)
    {
        InitializeComponent();
        SystemThemeWatcher.Watch(this);
        ProjectsHotkeyText.Text = projectsHotkey;
        OffersHotkeyText.Text = offersHotkey;

        // Tastene som en tabell – én rad per tast.
        for (int i = 0; i < Keys.Length; i++)
        {
            // Each entry gets its own auto-height row, and row index i matches the entry's index,
            // so the order of Keys is the display order. The key cap stays in the default column 0
            // and the description goes in column 1. FindResource throws if no "KeyCap" style is in
            // reach.
            KeysGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            var cap = new System.Windows.Controls.Border
            {
                Style = (System.Windows.Style)FindResource("KeyCap"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 3, 0, 3),
                Child = new System.Windows.Controls.TextBlock { Text = Keys[i].Tast },
            };
            var desc = new System.Windows.Controls.TextBlock { Text = Keys[i].Beskrivelse, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap };
            System.Windows.Controls.Grid.SetRow(cap, i);
            System.Windows.Controls.Grid.SetRow(desc, i);
            System.Windows.Controls.Grid.SetColumn(desc, 1);
            KeysGrid.Children.Add(cap);
            KeysGrid.Children.Add(desc);
        }
    }

    /// <summary>
    /// Both keys close the window, so the same F1 that opened the help also dismisses it.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape or Key.F1)
        {
            Close();
        }
    }
}
