using System.Windows;
using System.Windows.Media;

namespace Seamless.Client;

/// <summary>The theme's brushes (App.xaml) and the message boxes every window uses.</summary>
public static partial class Ui
{
    const string Caption = "Seamless";

    public static Brush Muted => Brush("Muted");
    public static Brush Danger => Brush("Danger");
    public static Brush Success => Brush("Success");
    public static Brush Warning => Brush("Warning");

    /// <summary>A brush of the theme by its key; the system's text colour when there is none.</summary>
    public static Brush Brush(string key) =>
        Application.Current?.TryFindResource(key) as Brush ?? SystemColors.WindowTextBrush;

    /// <summary>The theme's page and text colours on a window built in code.</summary>
    public static void ApplyTheme(Window window)
    {
        window.Background = Brush("Page");
        window.Foreground = Brush("Ink");
    }

    /// <summary>
    /// Asks before going on: <paramref name="assent"/> asks for a yes (Sim/Não) rather than OK/Cancelar;
    /// <paramref name="destructive"/> shows the warning sign and makes the refusal the default answer.
    /// </summary>
    public static bool Confirm(Window? owner, string text, bool destructive, bool assent)
    {
        var (yes, no) = assent ? (MessageBoxResult.Yes, MessageBoxResult.No) : (MessageBoxResult.OK, MessageBoxResult.Cancel);
        return Show(owner, text, assent ? MessageBoxButton.YesNo : MessageBoxButton.OKCancel,
            destructive ? MessageBoxImage.Warning : MessageBoxImage.Question, destructive ? no : yes) == yes;
    }

    public static bool Ask(Window? owner, string text) =>
        Show(owner, text, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;

    public static void Info(Window? owner, string text) => Show(owner, text, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
    public static void Warn(Window? owner, string text) => Show(owner, text, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
    public static void Error(Window? owner, string text) => Show(owner, text, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);

    static MessageBoxResult Show(Window? owner, string text, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult byDefault) =>
        owner is { IsLoaded: true }
            ? MessageBox.Show(owner, text, Caption, buttons, image, byDefault)
            : MessageBox.Show(text, Caption, buttons, image, byDefault);
}
