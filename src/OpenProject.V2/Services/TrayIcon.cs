/*
 * Shows the running program's own icon in the notification area and routes its mouse clicks. A
 * left click raises LeftClick for the owner to handle. A right click asks the supplied factory for
 * a new WPF context menu and opens it at the pointer. Balloon notifications and their click event
 * pass straight through to the WinForms NotifyIcon.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using WinForms = System.Windows.Forms;

namespace OpenProject.V2.Services;

/// <summary>Tray-ikon med høyreklikk-meny.</summary>
public sealed class TrayIcon : IDisposable {
  private readonly WinForms.NotifyIcon icon;
  private readonly Func<ContextMenu> buildMenu;
  private Window menuHost;

  public TrayIcon(Func<ContextMenu> buildMenu) {
    this.buildMenu = buildMenu;
    icon = new WinForms.NotifyIcon {
      Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath),
      Visible = true,
    };
    icon.MouseUp += this.OnMouseUp;
  }

  /// <summary>Venstreklikk.</summary>
  public event EventHandler LeftClick;

  public string Tooltip {
    // Longer text is cut, so a 200-character tooltip keeps only its first 127 characters.
    set => icon.Text = value.Length > 127 ? value[..127] : value;
  }

  /// <summary>Boblevarsel.</summary>
  public void Notify(string title, string text, bool warning = false)
    => icon.ShowBalloonTip(8000, title, text, warning ? WinForms.ToolTipIcon.Warning : WinForms.ToolTipIcon.Info);

  public event EventHandler NotificationClicked {
    add => icon.BalloonTipClicked += value;
    remove => icon.BalloonTipClicked -= value;
  }

  private void OnMouseUp(object sender, WinForms.MouseEventArgs e) {
    if (e.Button == WinForms.MouseButtons.Left) {
      this.LeftClick?.Invoke(this, EventArgs.Empty);
    }
    else if (e.Button == WinForms.MouseButtons.Right) {
      this.ShowMenu();
    }
  }

  private void ShowMenu() {
    // WPF-meny trenger et usynlig vindu som eier
    this.menuHost ??= new Window {
      WindowStyle = WindowStyle.None, AllowsTransparency = true,
      Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false,
      Width = 0, Height = 0, Topmost = true,
    };
    this.menuHost.Show();
    this.menuHost.Activate();

    ContextMenu menu = buildMenu();
    menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
    // Hiding the host when the menu closes keeps the invisible window from staying shown between
    // menus.
    menu.Closed += (_, _) => this.menuHost.Hide();
    menu.IsOpen = true;
  }

  /// <summary>
  /// Hiding the icon before disposing it takes it out of the notification area, and closing the
  /// host window ends the helper window that menus used.
  /// </summary>
  public void Dispose() {
    this.icon.Visible = false;
    this.icon.Dispose();
    this.menuHost?.Close();
  }
}
