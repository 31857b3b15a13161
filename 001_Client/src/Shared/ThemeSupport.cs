using System.Windows;
using System.Windows.Media;

namespace Seamless.Shared;

/// <summary>
/// System high-contrast theme support. The existing theme brushes are recolored
/// to <see cref="SystemColors"/> whenever contrast turns on, and the originals
/// are put back afterwards.
///
/// Brushes are mutated in place rather than swapped.
/// </summary>
internal static class ThemeSupport
{
    // Original color per brush key, captured before the first in-place recolor.
    private static readonly Dictionary<string, Color> Original = [];
    private static bool _hooked;

    public static void Start()
    {
        Apply();
        // Apply still runs on every call. Only the handler subscription is guarded against
        // duplicates.
        if (_hooked) return;
        _hooked = true;

        // Marshal to the UI thread.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast))
                Application.Current?.Dispatcher.BeginInvoke(Apply);
        };
    }

    /// <summary>
    /// Built per call so the system colors are read at the time of each switch.
    /// </summary>
    private static (string Key, Color Value)[] HighContrastMap() =>
    [
        // Primary actions
        ("Accent", SystemColors.HighlightColor),
        ("AccentHover", SystemColors.HighlightColor),
        ("AccentPressed", SystemColors.HighlightColor),
        ("OnAccent", SystemColors.HighlightTextColor),

        // Text roles — high contrast must not dim captions to "muted"
        ("Ink", SystemColors.WindowTextColor),
        ("Muted", SystemColors.WindowTextColor),
        ("Line", SystemColors.WindowTextColor),

        // Surfaces
        ("Surface", SystemColors.WindowColor),
        ("Page", SystemColors.WindowColor),
        ("Card", SystemColors.WindowColor),
        ("AccentSoft", SystemColors.WindowColor),

        // Header band
        ("Header", SystemColors.WindowColor),
        ("OnHeader", SystemColors.WindowTextColor),
        ("OnHeaderMuted", SystemColors.WindowTextColor),

        // Status — no literal red/green in high contrast
        ("Success", SystemColors.WindowTextColor),
        ("Warning", SystemColors.WindowTextColor),
        ("Danger", SystemColors.WindowTextColor),
    ];

    private static void Apply()
    {
        var res = Application.Current;
        if (res is null) return;

        if (SystemParameters.HighContrast)
        {
            foreach (var (key, color) in HighContrastMap())
            {
                // Frozen brushes cannot be mutated, so they are skipped and never recorded, and
                // restoring leaves them alone too.
                if (res.TryFindResource(key) is SolidColorBrush { IsFrozen: false } brush)
                {
                    // TryAdd keeps the first captured color, so a second pass while contrast is
                    // still on does not record a system color as the original.
                    Original.TryAdd(key, brush.Color);
                    brush.Color = color;
                }
            }
        }
        else
        {
            foreach (var (key, color) in Original)
                if (res.TryFindResource(key) is SolidColorBrush { IsFrozen: false } brush)
                    brush.Color = color;
            // Cleared so the next switch to high contrast captures the colors current at that
            // time.
            Original.Clear();
        }
    }
}
