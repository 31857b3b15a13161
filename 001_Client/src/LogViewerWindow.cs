/*
 * Shows the client's log files for one chosen day in a single floating window, and keeps appending
 * new lines while today's day is selected. The flow is FillDays, then LoadDay, then repeated Tail
 * calls. FillDays picks a day, and LoadDay reads each of that day's files through ReadNew and
 * AddLine into the in-memory list _all. After that, Tail runs on a one-second timer and reads only
 * the bytes added since the last read. ApplyFilter rebuilds the visible collection from _all
 * whenever a filter changes, and Tail appends matching new entries to that collection directly.
 * Reading state is shared across calls: the byte offset of the last file and the entry still
 * collecting continuation lines.
 */
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// Viewer that shows the client's own log inside the app, with filters by level, text and time.
/// </summary>
public sealed class LogViewerWindow : Window
{
    /// <summary>
    /// Upper bound on entries kept in _all. TrimOld drops the oldest beyond it; for example, at
    /// 100,050 entries the first 50 are removed.
    /// </summary>
    private const int MaxEntries = 100_000;

    /// <summary>
    /// The one open viewer. ShowFor reuses it, and the Closed handler resets it to null so the next
    /// call builds a fresh window.
    /// </summary>
    private static LogViewerWindow? _open;

    /// <summary>
    /// Every parsed entry of the selected day, oldest first. The filters only pick from this list
    /// and never re-read the files.
    /// </summary>
    private readonly List<LogEntry> _all = new();
    private readonly ComboBox _day = new() { Width = 130, Margin = new Thickness(0, 0, 10, 0) };
    private readonly CheckBox _dbg = Level("DEBUG", false);
    private readonly CheckBox _inf = Level("INFO", true);
    private readonly CheckBox _wrn = Level("WARNING", true);
    private readonly CheckBox _err = Level("ERROR", true);

    private readonly TextBox _search = new()
    {
        Width = 180,
        Margin = new Thickness(0, 0, 10, 0),
        ToolTip = "Pesquisar texto (sem diferenciar maiúsculas)",
    };

    private readonly TextBox _from = new() { Width = 48, ToolTip = "Hora inicial (HH:mm)" };
    private readonly TextBox _to = new() { Width = 48, ToolTip = "Hora final (HH:mm)" };

    private readonly CheckBox _follow = new()
    {
        Content = "Rolar até o fim",
        IsChecked = true,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 10, 0),
    };

    private readonly ListBox _list = new()
    {
        FontFamily = new FontFamily("Consolas"),
        FontSize = 12,
        SelectionMode = SelectionMode.Extended,
    };

    private readonly TextBlock _count = new()
    {
        Foreground = Ui.Muted,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private readonly TextBlock _empty = new()
    {
        Text = "Nenhuma linha de log com estes filtros.",
        Foreground = Ui.Muted,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 24, 0, 0),
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Polls for newly written lines. Tail returns at once unless today is the selected day.
    /// </summary>
    private readonly DispatcherTimer _tail = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Debounce timer for the text filters. Each keystroke restarts it, so filtering runs once, 250
    /// ms after typing stops.
    /// </summary>
    private readonly DispatcherTimer _filterDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// Files of the selected day in part order. Tail treats the last one as the file still being
    /// written.
    /// </summary>
    private List<string> _files = new();
    /// <summary>
    /// Byte position already consumed in the file being read. After loading, it belongs to the last
    /// file in _files, which is the one Tail resumes.
    /// </summary>
    private long _offset;
    /// <summary>
    /// Entry whose header line has been read but which may still receive continuation lines. Its
    /// text builds up in _pendingText until FlushPending adds it to _all.
    /// </summary>
    private LogEntry? _pending;
    private readonly StringBuilder _pendingText = new();

    /// <summary>What is currently on screen; new lines are appended to it while following today's log.</summary>
    private ObservableCollection<LogEntry> _shown = new();

    /// <summary>Opens the viewer, reusing the floating window when one is already open.</summary>
    public static void ShowFor(Window owner)
    {
        // Only one viewer exists at a time, so a second request brings the open one forward and
        // restores it if minimized.
        if (_open is not null)
        {
            _open.Activate();
            if (_open.WindowState == WindowState.Minimized)
                _open.WindowState = WindowState.Normal;
            return;
        }

        _open = new LogViewerWindow { WindowStartupLocation = WindowStartupLocation.Manual };
        var screen = SystemParameters.WorkArea;
        // Centres the window on the owner, then clamps it into the work area. For example, an
        // owner at Left 100 with ActualWidth 800 gives 100 + (800 - 1000) / 2 = 0, which is then
        // kept between screen.Left and screen.Right - 1000. If the screen is narrower than the
        // window, Math.Max wins and the window sits at the left edge.
        _open.Left = Math.Max(screen.Left, Math.Min(screen.Right - _open.Width,
            owner.Left + (owner.ActualWidth - _open.Width) / 2));
        _open.Top = Math.Max(screen.Top, Math.Min(screen.Bottom - _open.Height,
            owner.Top + (owner.ActualHeight - _open.Height) / 2));
        _open.Show();
    }

    private LogViewerWindow()
    {
        Title = "Logs do Seamless";
        Width = 1000;
        Height = 600;
        Ui.ApplyTheme(this);

        // Recycling virtualization keeps scrolling usable with up to MaxEntries rows, since only
        // the visible rows get containers.
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
        // The list must show the same collection instance that Tail appends to. ApplyFilter
        // replaces both together to keep them in step.
        _list.ItemsSource = _shown;
        _list.ItemTemplate = BuildTemplate();
        AutomationProperties.SetName(_list, "Linhas do log");
        AutomationProperties.SetName(_day, "Dia");
        AutomationProperties.SetName(_search, "Pesquisar texto");
        AutomationProperties.SetName(_from, "Hora inicial");
        AutomationProperties.SetName(_to, "Hora final");
        AutomationProperties.SetName(_count, "Contagem de linhas");

        _list.KeyDown += (_, e) =>
        {
            // Ctrl+C copies only the selection, so it copies nothing when no row is selected. The
            // Copy button instead falls back to every shown line.
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Copy(selectedOnly: true);
                e.Handled = true;
            }
        };

        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(Caption("Dia"));
        top.Children.Add(_day);
        foreach (var box in new[] { _dbg, _inf, _wrn, _err })
        {
            top.Children.Add(box);
            box.Click += (_, _) => ApplyFilter();
        }

        top.Children.Add(Caption("Pesquisar"));
        top.Children.Add(_search);
        top.Children.Add(Caption("Das"));
        top.Children.Add(_from);
        top.Children.Add(Caption("às", new Thickness(6, 0, 6, 0)));
        top.Children.Add(_to);
        top.Children.Add(new Border { Width = 10 });
        top.Children.Add(_follow);

        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(Btn("Copiar", "Copia as linhas selecionadas, ou todas as exibidas se nada estiver selecionado",
            (_, _) => Copy(false)));
        actions.Children.Add(Btn("Exportar...", "Salva as linhas exibidas (com os filtros) em um arquivo", (_, _) => Export()));
        actions.Children.Add(Btn("Abrir pasta", "Abre a pasta dos arquivos de log no Explorer", (_, _) => OpenFolder()));
        DockPanel.SetDock(actions, Dock.Right);
        bottom.Children.Add(actions);
        bottom.Children.Add(_count);

        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(new Grid { Children = { _list, _empty } });
        Content = root;

        // All three text filters share the one debounce timer, so typing in any of them delays a
        // single ApplyFilter.
        _search.TextChanged += (_, _) => { _filterDelay.Stop(); _filterDelay.Start(); };
        _from.TextChanged += (_, _) => { _filterDelay.Stop(); _filterDelay.Start(); };
        _to.TextChanged += (_, _) => { _filterDelay.Stop(); _filterDelay.Start(); };
        // The timer is stopped before filtering so it fires only once per pause in typing.
        _filterDelay.Tick += (_, _) => { _filterDelay.Stop(); ApplyFilter(); };
        _follow.Click += (_, _) =>
        {
            if (_follow.IsChecked == true)
                ScrollToEnd();
        };
        _day.SelectionChanged += (_, _) => LoadDay();
        _tail.Tick += (_, _) => Tail();
        // FillDays sets SelectedIndex to 0, which raises SelectionChanged and runs LoadDay.
        // Tailing starts only after that first load.
        Loaded += (_, _) => { FillDays(); _tail.Start(); };
        Closed += (_, _) =>
        {
            _tail.Stop();
            _filterDelay.Stop();
            _open = null;
        };
    }

    /// <summary>
    /// Draws one entry as a single text block, coloured by its level.
    /// </summary>
    private static DataTemplate BuildTemplate()
    {
        // Each row is one TextBlock bound to the entry's Text, with its colour derived from Level
        // through LevelBrush.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("Text"));
        text.SetBinding(TextBlock.ForegroundProperty, new Binding("Level") { Converter = LevelBrush.Instance });
        return new DataTemplate(typeof(LogEntry)) { VisualTree = text };
    }

    /// <summary>Fills the day picker with today first, then every previous day that has a log file.</summary>
    private void FillDays()
    {
        // Collects the distinct days found in file names, newest first. Files whose names do not
        // parse to a day are dropped.
        var days = SafeFiles().Select(DayOf).Where(d => d is not null).Select(d => d!.Value)
            .Distinct().OrderByDescending(d => d).ToList();
        // Today is always offered, even before any file exists for it, so the live view can begin
        // on an empty day.
        if (days.Count == 0 || days[0] != DateTime.Today)
            days.Insert(0, DateTime.Today);
        _day.ItemsSource = days.Select(d => new ComboBoxItem
        {
            Content = d == DateTime.Today ? "Hoje" : d.ToString("dd/MM/yyyy"),
            Tag = d,
        }).ToList();
        _day.SelectedIndex = 0;
    }

    /// <summary>
    /// Lists the client-*.log files in the log directory. A missing directory, or an IO or access
    /// error, gives an empty list instead of an exception.
    /// </summary>
    private static List<string> SafeFiles()
    {
        try
        {
            return Directory.Exists(ClientLog.Directory)
                ? Directory.EnumerateFiles(ClientLog.Directory, "client-*.log").ToList()
                : new List<string>();
        }
        catch (IOException) { return new List<string>(); }
        catch (UnauthorizedAccessException) { return new List<string>(); }
    }

    /// <summary>The day a log file belongs to, read from its name: <c>client-20260515.107.log</c>.</summary>
    private static DateTime? DayOf(string path)
    {
        // The stem must have at least 15 characters. The eight characters after the
        // seven-character prefix at index 7 are parsed as yyyyMMdd, and anything else yields null.
        var stem = Path.GetFileNameWithoutExtension(path);
        return stem.Length >= 15 && DateTime.TryParseExact(stem.AsSpan(7, 8), "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
            out var day)
            ? day
            : null;
    }

    /// <summary>The part number of a log file: <c>.107</c> of <c>client-20260515.107.log</c>.</summary>
    private static int PartOf(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        // Takes the number after the stem's last dot. A stem with no dot, or a non-numeric suffix,
        // yields 0, so such a file sorts before numbered parts.
        var dot = stem.LastIndexOf('.');
        return dot > 0 && int.TryParse(stem.AsSpan(dot + 1), out var part) ? part : 0;
    }

    /// <summary>
    /// Falls back to today while nothing is selected, for example before FillDays has run.
    /// </summary>
    private DateTime SelectedDay => _day.SelectedItem is ComboBoxItem { Tag: DateTime day } ? day : DateTime.Today;

    /// <summary>Rebuilds the list for the selected day and follows until the end.</summary>
    private void LoadDay()
    {
        // Clears all reading state first, so entries and partial lines from the previous day
        // cannot leak into this one.
        _all.Clear();
        _pending = null;
        _pendingText.Clear();
        _offset = 0;
        var day = SelectedDay;
        // Parts are ordered numerically by PartOf, so part 10 comes after part 9 instead of before
        // it as a string sort would place it.
        _files = SafeFiles()
            .Where(f => DayOf(f) == day)
            .OrderBy(PartOf)
            .ToList();
        // Only today's file can still have unflushed lines, so this never touches another day.
        if (day == DateTime.Today)
            ClientLog.Flush();
        // Read every file of the day, in part order.
        for (var i = 0; i < _files.Count; i++)
        {
            // Each file is read from its start. When the loop ends, _offset refers to the last
            // file, which is where Tail continues.
            _offset = 0;
            ReadNew(_files[i]);
        }

        // The final entry has no following header to complete it, so it is added explicitly.
        // _pending is not flushed between files, so a continuation line at the top of one part
        // joins the last entry of the previous part.
        FlushPending();
        TrimOld();
        ApplyFilter();
    }

    /// <summary>
    /// Appends whatever the client logged since the last read, without repeating anything.
    /// </summary>
    private void Tail()
    {
        if (SelectedDay != DateTime.Today)
            return; // a previous day never changes.
        var before = _all.Count;
        // The last known file is read first, so its remaining lines stay ahead of any newer part.
        // New parts are then read from byte 0 in part order, and _offset ends on the newest one.
        var files = SafeFiles().Where(f => DayOf(f) == DateTime.Today).OrderBy(PartOf).ToList();
        if (_files.Count > 0)
            ReadNew(_files[^1]);
        foreach (var file in files.Where(f => !_files.Contains(f, StringComparer.OrdinalIgnoreCase)))
        {
            _files.Add(file);
            _offset = 0;
            ReadNew(file);
        }

        FlushPending();
        // Nothing new arrived, so the view, the count and the scroll position stay as they are.
        if (_all.Count == before)
            return;
        // After a trim, _shown may hold entries no longer in _all, so the whole view is rebuilt.
        // Otherwise only the new entries are filtered and appended.
        if (TrimOld() > 0)
        {
            ApplyFilter();
            return;
        }

        var (levels, search, from, to) = Filter();
        for (var i = before; i < _all.Count; i++)
        {
            if (Matches(_all[i], levels, search, from, to))
                _shown.Add(_all[i]);
        }

        ShowCount();
        if (_follow.IsChecked == true)
            ScrollToEnd();
    }

    /// <summary>
    /// Reads the bytes written past the last read position, stopping at the last complete line.
    /// Lines logged without a newline are picked up on the next read, once the line is complete.
    /// </summary>
    private void ReadNew(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than the saved position has been truncated or replaced, so reading
            // restarts from its beginning.
            if (stream.Length < _offset)
                _offset = 0; // The file got shorter, so start over.
            if (stream.Length == _offset)
                return;
            stream.Position = _offset;
            // Reads everything after _offset. A short read simply leaves read below the array
            // length.
            var bytes = new byte[stream.Length - _offset];
            var read = 0;
            while (read < bytes.Length)
            {
                var count = stream.Read(bytes, read, bytes.Length - read);
                if (count == 0)
                    break;
                read += count;
            }

            // Stops at the last newline. If 100 bytes are read and the last '\n' is at index 79,
            // _offset advances by 80 and bytes 80 to 99 are read again on the next tick. A '\n'
            // byte never occurs inside a multi-byte UTF-8 character, so the cut never splits one.
            var cut = Array.LastIndexOf(bytes, (byte)'\n', read - 1);
            if (cut < 0)
                return; // No complete line yet, read it again next time.
            _offset += cut + 1;
            // The decoded text ends with '\n', so Split yields a trailing empty string, which
            // AddLine discards as a blank line.
            foreach (var line in Encoding.UTF8.GetString(bytes, 0, cut + 1).Split('\n'))
                AddLine(line.TrimEnd('\r'));
        }
        catch (IOException e)
        {
            // Read failures are logged at debug level and the tick continues. _offset is left
            // unchanged, so the same bytes are tried again later.
            ClientLog.Debug("Ui", $"Log viewer could not read {path}: {e.Message}");
        }
        catch (UnauthorizedAccessException e)
        {
            ClientLog.Debug("Ui", $"Log viewer could not read {path}: {e.Message}");
        }
    }

    /// <summary>
    /// Parses one line of the client log: <c>2026-05-15 11:48:03.108 INF [Smh] Message</c>; a line without
    /// a timestamp continues the previous entry.
    /// </summary>
    private void AddLine(string line)
    {
        // Any line starting with '#' is skipped, including one that appears in the middle of a
        // multi-line entry.
        if (line.Length == 0 || line[0] == '#') // Blank, or the session header.
            return;
        // A header line needs a 23-character timestamp, a '-' at index 4 and a space at index 23.
        // The length above 27 guarantees the three-letter level at indices 24 to 26 exists and is
        // followed by at least one more character.
        if (line.Length > 27 && line[4] == '-' && line[23] == ' '
            && DateTime.TryParseExact(line.AsSpan(0, 23), "yyyy-MM-dd HH:mm:ss.fff",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                out var time))
        {
            FlushPending();
            // Any level code not in the table is treated as Critical, so the Error checkbox still
            // shows it.
            var level = line.AsSpan(24, 3) switch
            {
                "TRC" => LogSeverity.Trace,
                "DBG" => LogSeverity.Debug,
                "INF" => LogSeverity.Information,
                "WRN" => LogSeverity.Warning,
                "ERR" => LogSeverity.Error,
                _ => LogSeverity.Critical,
            };
            // The entry keeps the whole header line, timestamp included, as its text. This is what
            // gets searched, copied and exported.
            _pending = new LogEntry(time, level, "");
            _pendingText.Append(line);
            return;
        }

        // A line without a timestamp continues the pending entry after a '\n'. When no entry is
        // pending, the line is dropped.
        if (_pending is not null)
            _pendingText.Append('\n').Append(line);
    }

    /// <summary>Makes the pending entry part of the list, now that nothing more is expected on its lines.</summary>
    private void FlushPending()
    {
        if (_pending is null)
            return;
        // The entry is copied with the accumulated text, so the builder can be cleared and reused
        // for the next entry.
        _all.Add(_pending with { Text = _pendingText.ToString() });
        _pending = null;
        _pendingText.Clear();
    }

    /// <summary>Drops the oldest lines beyond the limit.</summary>
    private int TrimOld()
    {
        var over = _all.Count - MaxEntries;
        if (over <= 0)
            return 0;
        _all.RemoveRange(0, over);
        return over;
    }

    /// <summary>Reads the filters, marking an invalid hour box so it is not ignored in silence.</summary>
    private (HashSet<LogSeverity> Levels, string Search, TimeSpan? From, TimeSpan? To) Filter()
    {
        TimeSpan? Hour(string text)
        {
            // Accepts an hour with minutes, such as 9:05 or 09:05, or a bare hour, such as 9 or
            // 09. Anything else yields null.
            return TimeSpan.TryParseExact(text.Trim(), new[] { @"h\:mm", @"hh\:mm", "%h", "hh" },
                System.Globalization.CultureInfo.InvariantCulture,
                out var value)
                ? value
                : null;
        }

        var levels = new HashSet<LogSeverity>();
        // The Debug box also covers Trace, and the Error box below also covers Critical, so every
        // severity belongs to some box.
        if (_dbg.IsChecked == true) { levels.Add(LogSeverity.Debug); levels.Add(LogSeverity.Trace); }
        if (_inf.IsChecked == true) levels.Add(LogSeverity.Information);
        if (_wrn.IsChecked == true) levels.Add(LogSeverity.Warning);
        if (_err.IsChecked == true) { levels.Add(LogSeverity.Error); levels.Add(LogSeverity.Critical); }
        // A non-blank box that fails to parse is highlighted. Its value is still null, so that
        // bound is not applied.
        MarkHour(_from, "Hora inicial (HH:mm)", _from.Text.Trim().Length > 0 && Hour(_from.Text) is null);
        MarkHour(_to, "Hora final (HH:mm)", _to.Text.Trim().Length > 0 && Hour(_to.Text) is null);
        return (levels, _search.Text.Trim(), Hour(_from.Text), Hour(_to.Text));
    }

    private static bool Matches(LogEntry e, HashSet<LogSeverity> levels, string search, TimeSpan? from, TimeSpan? to)
    {
        if (!levels.Contains(e.Level))
            return false;
        // The start bound is inclusive.
        if (from is not null && e.Time.TimeOfDay < from)
            return false;
        // The end bound includes its whole minute. With to = 14:30, an entry at 14:30:59.999 is
        // kept and one at 14:31:00 is dropped.
        if (to is not null && e.Time.TimeOfDay >= to.Value + TimeSpan.FromMinutes(1))
            return false;
        // An empty search matches everything. Otherwise the text must contain the search, ignoring
        // case.
        return search.Length == 0 || e.Text.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Puts back on screen only what matches the filters, from the entries already in memory.</summary>
    private void ApplyFilter()
    {
        var (levels, search, from, to) = Filter();
        // Replaces the collection and rebinds instead of editing it item by item. Tail then
        // appends to this new instance.
        _shown = new ObservableCollection<LogEntry>(_all.Where(e => Matches(e, levels, search, from, to)));
        _list.ItemsSource = _shown;
        ShowCount();
        if (_follow.IsChecked == true)
            ScrollToEnd();
    }

    private static void MarkHour(TextBox box, string name, bool invalid)
    {
        // Sets the border, tooltip and automation name together, so an invalid hour shows up both
        // visually and to screen readers.
        box.BorderBrush = invalid ? Ui.Danger : Ui.Brush("Line");
        box.BorderThickness = new Thickness(invalid ? 2 : 1);
        box.ToolTip = invalid ? name + ": formato inválido. Use HH:mm, por exemplo 14:30." : name;
        AutomationProperties.SetName(box, invalid ? name + " inválida" : name);
    }

    private void ShowCount()
    {
        // Shows shown versus total entries with thousands separators, plus a live marker for today
        // and the log directory.
        _count.Text = $"{_shown.Count:N0} de {_all.Count:N0} linhas"
            + (SelectedDay == DateTime.Today ? " · atualizando ao vivo" : "")
            + $" · {ClientLog.Directory}";
        _count.ToolTip = _count.Text;
        // The overlay message appears whenever the filters leave nothing to show, including a day
        // with no entries.
        _empty.Visibility = _shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ScrollToEnd()
    {
        // ScrollIntoView needs an item, so an empty list is left alone.
        if (_shown.Count > 0)
            _list.ScrollIntoView(_shown[^1]);
    }

    /// <summary>The selected lines in order, or all the visible ones when nothing is selected.</summary>
    private string Lines(bool selectedOnly)
    {
        // SelectedItems comes back in selection order, so it is sorted by position in _shown to
        // keep the log order. With no selection and selectedOnly set, the result is empty.
        var picked = selectedOnly || _list.SelectedItems.Count > 0
            ? _list.SelectedItems.Cast<LogEntry>().OrderBy(e => _shown.IndexOf(e))
            : _shown.AsEnumerable();
        var text = new StringBuilder();
        foreach (var e in picked)
            text.Append(e.Text).Append(Environment.NewLine);
        return text.ToString();
    }

    private void Copy(bool selectedOnly)
    {
        var text = Lines(selectedOnly);
        // Empty text means there was nothing to copy, and the clipboard is left untouched.
        if (text.Length == 0)
            return;
        try
        {
            Clipboard.SetText(text);
        }
        catch (COMException e)
        {
            // The clipboard can be held open by another program.
            ClientLog.Warn("Logs", "Could not copy to the clipboard", e);
            Ui.Error(this, "Não foi possível copiar: a área de transferência está em uso por outro programa. Tente de novo.");
        }
    }

    private void Export()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar logs",
            FileName = $"seamless-client-{SelectedDay:yyyyMMdd}.log",
            Filter = "Arquivo de log (*.log)|*.log|Texto (*.txt)|*.txt|Todos os arquivos|*.*",
        };
        // Null means cancelled.
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // Exports every shown line with the current filters, ignoring any selection.
            AtomicFile.WriteAllText(dialog.FileName, Lines(selectedOnly: false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ClientLog.Error("Logs", $"Could not export the log to {dialog.FileName}", e);
            Ui.Error(this, $"Não foi possível salvar: {Ui.Friendly(e)}");
            return;
        }

        ClientLog.Info("Logs", $"Log exported to {dialog.FileName}");
        // Explorer's /select argument opens the folder with the exported file highlighted.
        if (Ui.Ask(this, $"Log salvo em:\n{dialog.FileName}\n\nAbrir a pasta?"))
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{dialog.FileName}\"")
                { UseShellExecute = true });
    }

    public static void OpenFolder()
    {
        // The directory is created first so Explorer has a folder to open even before anything has
        // been logged.
        Directory.CreateDirectory(ClientLog.Directory);
        Process.Start(new ProcessStartInfo("explorer.exe", ClientLog.Directory) { UseShellExecute = true });
    }

    private static CheckBox Level(string text, bool on) => new()
    {
        Content = text,
        IsChecked = on,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 10, 0),
    };

    private static TextBlock Caption(string text, Thickness? margin = null) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = margin ?? new Thickness(0, 0, 6, 0),
        Foreground = Ui.Muted,
    };

    private static Button Btn(string text, string tip, RoutedEventHandler click)
    {
        // The left margin spaces the buttons apart within their horizontal row.
        var button = new Button { Content = text, ToolTip = tip, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8, 0, 0, 0) };
        // Gives screen readers the button's text as its name.
        AutomationProperties.SetName(button, text);
        button.Click += click;
        return button;
    }

    /// <summary>Colours a line by its level using frozen, shared brushes.</summary>
    private sealed class LevelBrush : IValueConverter
    {
        /// <summary>
        /// One shared converter instance serves every row of the template.
        /// </summary>
        public static readonly LevelBrush Instance = new();
        /// <summary>
        /// Frozen brushes cannot change and can be shared by all rows without change tracking.
        /// </summary>
        private static readonly Brush Debug = Frozen(0x6B, 0x72, 0x80);
        private static readonly Brush Warn = Frozen(0x9A, 0x5B, 0x00);
        private static readonly Brush Error = Frozen(0xC6, 0x28, 0x28);

        private static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Information and any other value fall back to the system text colour.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            value is LogSeverity level
                ? level switch
                {
                    LogSeverity.Debug or LogSeverity.Trace => Debug,
                    LogSeverity.Warning => Warn,
                    LogSeverity.Error or LogSeverity.Critical => Error,
                    _ => SystemColors.WindowTextBrush,
                }
                : SystemColors.WindowTextBrush;

        /// <summary>
        /// The binding only goes one way, from level to brush, so nothing is written back.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
    }
}
