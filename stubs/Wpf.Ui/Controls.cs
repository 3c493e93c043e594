// Stand-in for the WPF-UI package (Wpf.Ui), which is not served here: only the members that the app's
// windows use, as plain WPF controls. It draws no Fluent styles and follows no system theme.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None,
    Mica,
}

public enum ControlAppearance
{
    Secondary,
    Primary,
}

public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error,
}

public class FluentWindow : Window
{
    /// <summary>
    /// Only stored and never read, unlike WPF-UI, which extends the window content into the title
    /// bar.
    /// </summary>
    public bool ExtendsContentIntoTitleBar { get; set; }

    /// <summary>
    /// Only stored, so no Mica backdrop appears, unlike WPF-UI.
    /// </summary>
    public WindowBackdropType WindowBackdropType { get; set; }
}

/// <summary>Shows the title; the window keeps its own Windows title bar.</summary>
public class TitleBar : Label
{
    public string? Title
    {
        get => Content as string;
        set => Content = value;
    }
}

public class Button : System.Windows.Controls.Button
{
    /// <summary>
    /// Ignored here, while WPF-UI restyles the button to match.
    /// </summary>
    public ControlAppearance Appearance { get; set; }
}

public class ToggleSwitch : CheckBox
{
}

public class ProgressRing : ProgressBar
{
}

/// <summary>A text box that shows its placeholder while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    private readonly TextBlock placeholder = new() { Opacity = 0.5, Margin = new Thickness(4, 2, 0, 0) };

    public TextBox()
    {
        TextChanged += (_, _) => ShowPlaceholder();
        Loaded += (_, _) => ShowPlaceholder();
    }

    public string? PlaceholderText
    {
        get => placeholder.Text;
        set
        {
            placeholder.Text = value;
            ShowPlaceholder();
        }
    }

    private void ShowPlaceholder()
    {
        if (Text.Length == 0)
            Background = new VisualBrush(placeholder) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
        else
            ClearValue(BackgroundProperty);
    }
}

/// <summary>A message with an optional action (its Content), shown only while it is open.</summary>
public class InfoBar : Border
{
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ContentPresenter action = new();
    private readonly System.Windows.Controls.Button close = new() { Content = "✕", Padding = new Thickness(6, 0, 6, 0) };

    public InfoBar()
    {
        Padding = new Thickness(8);
        CornerRadius = new CornerRadius(4);
        Visibility = Visibility.Collapsed;
        close.Click += (_, _) => IsOpen = false;
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(action, Dock.Bottom);
        Child = new DockPanel { Children = { close, action, message } };
        Severity = InfoBarSeverity.Informational;
    }

    /// <summary>
    /// A plain property, so a XAML binding cannot target it, unlike WPF-UI, where IsOpen is a
    /// dependency property.
    /// </summary>
    public bool IsOpen
    {
        get => Visibility == Visibility.Visible;
        set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool IsClosable
    {
        get => close.Visibility == Visibility.Visible;
        set => close.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public string Message
    {
        get => message.Text;
        set => message.Text = value;
    }

    public object? Content
    {
        get => action.Content;
        set => action.Content = value;
    }

    public InfoBarSeverity Severity
    {
        get;
        set
        {
            field = value;
            Background = value switch
            {
                InfoBarSeverity.Success => Brushes.Honeydew,
                InfoBarSeverity.Warning => Brushes.LemonChiffon,
                InfoBarSeverity.Error => Brushes.MistyRose,
                _ => Brushes.AliceBlue,
            };
        }
    }
}
