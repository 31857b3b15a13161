using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// The local window of one remote application window: shows its picture, sends the mouse and the keys
/// to it, and carries its moves, sizes, focus and closing both ways. Popups (menus, dropdowns, tooltips)
/// have no frame and never take the focus. Placement arithmetic is <see cref="WindowPlacement"/>'s, the
/// measurements of the monitors <see cref="MonitorHelper"/>'s; everything here is in device pixels.
/// </summary>
public sealed class RemoteWindow : Window
{
    public enum Light { Idle, Ok, Busy, Warn, Error }

    /// <summary>One light of the metrics bar: a Segoe MDL2 Assets glyph, a label and its tip.</summary>
    public sealed record Indicator(string Key, string Glyph, string Label, Light Light, string Tip);

    /// <summary>Whether the metrics bar is shown on the windows.</summary>
    public static bool MetricsOn { get; set; }

    /// <summary>The user asked, from a title bar's menu, to show (true) or hide the metrics bar.</summary>
    public static event Action<bool>? MetricsToggleRequested;

    /// <summary>A zoom the user fixed for the pictures; null lets the placement decide.</summary>
    public static double? ZoomFixed { get; set; } = ParseZoom(ClientEnvironment.Scale ?? ClientConfig.Load().Scale);

    /// <summary>The zoom of a setting: null for automatic, else the factor ("125%" or "1.25").</summary>
    public static double? ParseZoom(string? text)
    {
        // "125%" gives 1.25 and "1,5" gives 1.5; an empty text, zero, a negative value or
        // unparsable text gives null.
        var t = text?.Trim().Replace(',', '.');
        if (string.IsNullOrEmpty(t)) return null;
        var percent = t.EndsWith('%');
        return double.TryParse(percent ? t[..^1] : t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0
            ? percent ? v / 100 : v
            : null;
    }

    const double BarHeight = 24;      // DIPs
    const int MenuMetrics = 0x1010;   // the title bar menu's item; below the system's SC_* range

    readonly Connection _conn;
    readonly bool _framed;
    readonly int _colorKey;
    readonly bool _canMaximize;
    readonly Grid _picture = new() { Background = Brushes.Black, ClipToBounds = true };
    readonly Image _image = new() { Stretch = Stretch.Fill };
    readonly Border _overlay = new() { Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)), Visibility = Visibility.Collapsed };
    readonly TextBlock _overlayText = new()
    {
        Foreground = Brushes.White, FontSize = 15, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24),
    };
    readonly Border? _bar;
    readonly StackPanel _lights = new() { Orientation = Orientation.Horizontal };
    readonly TextBlock _metrics = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11 };
    readonly HashSet<int> _textKeys = [], _keysDown = [];

    WriteableBitmap? _bitmap;
    int _remoteX, _remoteY, _remoteW, _remoteH;
    double _scale = 1;                // device pixels per remote pixel
    bool _fullscreen;
    int _frames;
    bool _hasPicture, _revealWanted, _activateOnReveal, _closingFromRemote;
    DispatcherTimer? _revealTimer;
    string? _offline;
    PxRect? _sizeMoveStart;
    PxRect _lastPopup;
    CaretChanged? _caret;
    static string? _clipboardSent;

    public int Id { get; }
    public int ParentId { get; private set; }
    public bool IsPopup { get; }
    /// <summary>Whether the window has been shown (after its first frame, or the wait for it).</summary>
    public bool Revealed { get; private set; }
    public bool HasMetricsBar => _bar is not null;

    public RemoteWindow(Connection conn, WindowOpened o, bool onTaskbar)
    {
        _conn = conn;
        Id = o.Id;
        ParentId = o.Parent;
        IsPopup = o.IsPopup;
        _colorKey = o.ColorKey;
        _canMaximize = o.CanMaximize;
        // Only ordinary windows get the system frame; popups, self-framed and colour-keyed windows
        // draw their own.
        _framed = !o.IsPopup && !o.OwnFrame && o.ColorKey < 0;
        (_remoteX, _remoteY, _remoteW, _remoteH) = (o.ScreenX, o.ScreenY, Math.Max(1, o.Width), Math.Max(1, o.Height));
        Title = o.Title;
        SetIcon(o.Icon);
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = onTaskbar && !IsPopup;
        UseLayoutRounding = true;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        if (!_framed)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
        }
        if (_colorKey >= 0)
        {
            // Colour-keyed windows are never framed, so WindowStyle is already None, as WPF
            // requires for AllowsTransparency.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            _picture.Background = Brushes.Transparent;
        }
        if (IsPopup)
        {
            ShowActivated = false;
            Focusable = false;
            Topmost = true;
        }

        _overlay.Child = _overlayText;
        _picture.Children.Add(_image);
        _picture.Children.Add(_overlay);
        var root = new DockPanel();
        if (!IsPopup)
        {
            var hide = new MenuItem { Header = "Ocultar a barra de métricas" };
            hide.Click += (_, _) => MetricsToggleRequested?.Invoke(false);
            DockPanel.SetDock(_lights, Dock.Left);
            _bar = new Border
            {
                Height = BarHeight, Padding = new Thickness(6, 0, 6, 0), Background = Ui.Brush("Card"),
                BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0),
                Visibility = MetricsOn ? Visibility.Visible : Visibility.Collapsed,
                Child = new DockPanel { Children = { _lights, _metrics } },
                ContextMenu = new ContextMenu { Items = { hide } },
            };
            TextElement.SetForeground(_bar, Ui.Brush("Ink"));
            DockPanel.SetDock(_bar, Dock.Bottom);
            root.Children.Add(_bar);
        }
        root.Children.Add(_picture);
        Content = root;

        SourceInitialized += (_, _) => OnSourceInitialized();
        _picture.MouseMove += (_, e) => Mouse("move", "l", e, 0);
        _picture.MouseDown += (_, e) =>
        {
            if (ButtonOf(e.ChangedButton) is not { } b) return;
            // Captured so the "up" arrives even outside the picture; the capture is released only
            // once every button is up.
            _picture.CaptureMouse();
            Mouse("down", b, e, 0);
            e.Handled = true;
        };
        _picture.MouseUp += (_, e) =>
        {
            if (ButtonOf(e.ChangedButton) is not { } b) return;
            Mouse("up", b, e, 0);
            if (e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released)
                _picture.ReleaseMouseCapture();
            e.Handled = true;
        };
        _picture.MouseWheel += (_, e) => { Mouse("wheel", "m", e, e.Delta); e.Handled = true; };
        _picture.SizeChanged += (_, _) => { if (_fullscreen) Letterbox(); };
        PreviewKeyDown += OnKeyDown;
        PreviewKeyUp += OnKeyUp;
        PreviewTextInput += OnTextInput;
        Activated += (_, _) => OnActivated();
        Deactivated += (_, _) => OnDeactivated();
        StateChanged += (_, _) =>
        {
            // Run at Background priority so the client size is read after the restore or maximize
            // has been laid out.
            if (WindowState != WindowState.Minimized && !_fullscreen && !IsPopup)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, ReportClientSize);
        };
    }

    // ---- picture -------------------------------------------------------------

    /// <summary>
    /// Draws the W×H BGRA pixels at X,Y of a picture of FullW×FullH, or, for a scroll frame, moves the
    /// picture already held within that rect by Dx/Dy. <paramref name="px"/> is not kept.
    /// </summary>
    public void ApplyFrame(FrameHeader h, byte[] px)
    {
        if (!h.More) _frames++;   // a frame counts once its last fragment arrives
        // A new full size drops the old picture; the new bitmap is only filled in as fragments
        // arrive.
        if (_bitmap is null || _bitmap.PixelWidth != h.FullW || _bitmap.PixelHeight != h.FullH)
        {
            _bitmap = new WriteableBitmap(h.FullW, h.FullH, 96, 96, _colorKey >= 0 ? PixelFormats.Bgra32 : PixelFormats.Bgr32, null);
            _image.Source = _bitmap;
            if (_fullscreen) Letterbox();
        }
        if (h.Scroll)
            Scroll(_bitmap, h);
        else
        {
            // KeyOut rewrites the caller's buffer in place, so it has to run before WritePixels.
            // Only colour-keyed windows get a Bgra32 bitmap; Bgr32 ignores the fourth byte.
            if (_colorKey >= 0) KeyOut(px, h.W * h.H * 4);
            _bitmap.WritePixels(new Int32Rect(h.X, h.Y, h.W, h.H), px, h.W * 4, 0);
        }
        _hasPicture = true;
        if (_revealWanted) Reveal();
    }

    /// <summary>Frames drawn since the last call.</summary>
    public int TakeFrames()
    {
        var n = _frames;
        _frames = 0;
        return n;
    }

    static void Scroll(WriteableBitmap bitmap, FrameHeader h)
    {
        // The source is the part of the rect that stays inside it after the shift. For example,
        // X=0, W=100, Dx=-10 gives x1=10 and x2=100, so 90 columns move from 10 to 0.
        int x1 = Math.Max(h.X, h.X - h.Dx), y1 = Math.Max(h.Y, h.Y - h.Dy);
        int x2 = Math.Min(Math.Min(h.X + h.W, h.X + h.W - h.Dx), h.FullW), y2 = Math.Min(Math.Min(h.Y + h.H, h.Y + h.H - h.Dy), h.FullH);
        // A shift as large as the rect leaves nothing to keep, and the fresh pixels come as a
        // normal frame.
        if (x2 <= x1 || y2 <= y1) return;
        int w = x2 - x1, rows = y2 - y1, stride = w * 4;
        // The rented array may be longer than asked for; stride and rows limit what is used.
        var band = ArrayPool<byte>.Shared.Rent(stride * rows);
        try
        {
            // The band is copied out before it is written back because the source and destination
            // rects overlap; writing straight across would overwrite rows before they are read.
            bitmap.CopyPixels(new Int32Rect(x1, y1, w, rows), band, stride, 0);
            bitmap.WritePixels(new Int32Rect(x1 + h.Dx, y1 + h.Dy, w, rows), band, stride, 0);
        }
        finally { ArrayPool<byte>.Shared.Return(band); }
    }

    /// <summary>The colour key (a COLORREF, 0x00BBGGRR) becomes transparent, everything else opaque.</summary>
    void KeyOut(byte[] px, int length)
    {
        // A COLORREF holds red in its low byte, but the pixels are in BGRA order. A key of
        // 0x00112233 gives r=0x33, g=0x22, b=0x11, and only a pixel stored 0x11,0x22,0x33 gets
        // alpha 0.
        byte r = (byte)_colorKey, g = (byte)(_colorKey >> 8), b = (byte)(_colorKey >> 16);
        for (var i = 0; i + 3 < length; i += 4)
            px[i + 3] = px[i] == b && px[i + 1] == g && px[i + 2] == r ? (byte)0 : (byte)255;
    }

    /// <summary>The size of the picture in remote pixels.</summary>
    (int W, int H) Picture => _bitmap is { } b ? (b.PixelWidth, b.PixelHeight) : (_remoteW, _remoteH);

    // ---- showing -------------------------------------------------------------

    /// <summary>Stays hidden until the first frame, or <paramref name="ms"/> milliseconds, then shows.</summary>
    public void RevealOnFirstFrame(bool activate, int ms)
    {
        // OR-ed so that an earlier request to activate is not lost by a later call.
        _activateOnReveal |= activate;
        _revealWanted = true;
        if (_hasPicture) { Reveal(); return; }
        _revealTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        _revealTimer.Tick += (_, _) => Reveal();
        _revealTimer.Start();
    }

    /// <summary>The server activated this window before it was shown: it is activated when it shows.</summary>
    public void ActivateOnReveal() => _activateOnReveal = true;

    void Reveal()
    {
        _revealTimer?.Stop();
        // Reveal can come from both the timer and a frame; Revealed makes it show once, and a
        // window closed by the server never shows.
        if (Revealed || _closingFromRemote) return;
        Revealed = true;
        // Popups never take the focus, whatever was asked.
        ShowActivated = _activateOnReveal && !IsPopup;
        Show();
        if (ShowActivated) Activate();
    }

    /// <summary>The text over the frozen picture while the link is down; null takes it away and asks for a fresh picture.</summary>
    public void SetOffline(string? text)
    {
        _offline = text;
        if (text is not null)
        {
            _overlayText.Text = text;
            _overlay.Visibility = Visibility.Visible;
            // A held button's capture is dropped while the link is down.
            _picture.ReleaseMouseCapture();
            return;
        }
        _overlay.Visibility = Visibility.Collapsed;
        // The picture was frozen while offline, so a new one is asked for.
        _ = _conn.SendAsync(new RefreshRequest(Id));
    }

    /// <summary>The server closed the window: closes it without telling the server.</summary>
    public void CloseFromRemote()
    {
        _closingFromRemote = true;
        _revealTimer?.Stop();
        // Its dialogs stay until the server closes them too: WPF would close them along with their owner.
        foreach (var owned in OwnedWindows.Cast<Window>().ToList()) owned.Owner = null;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Once the dispatcher is shutting down, the close cannot be cancelled, or the application
        // could not exit.
        if (_closingFromRemote || Dispatcher.HasShutdownStarted) return;
        // The application decides (it may ask to save): the window goes when the server says it closed.
        e.Cancel = true;
        _ = _conn.SendAsync(new CloseRequest(Id));
    }

    public void SetRemoteCursor(Cursor c) => _picture.Cursor = c;

    /// <summary>The remote caret, in remote screen pixels, as this window's system caret; all zeros hides it.</summary>
    public void SetCaret(CaretChanged c)
    {
        _caret = c;
        if (IsActive) PlaceCaret();
    }

    void PlaceCaret()
    {
        // A thread has one system caret, so it is destroyed and made again on each placement.
        DestroyCaret();
        if (_caret is not { W: > 0, H: > 0 } c || _image.ActualWidth <= 0 || PresentationSource.FromVisual(this) is null) return;
        var (pw, ph) = Picture;
        // Remote caret to device pixels: with the window at 500,300, a caret at 510,320 and
        // kx=ky=2 lies at (20,40) DIPs in the image; a DpiScale of 1.5 makes that (30,60) px in
        // the window.
        double kx = _image.ActualWidth / pw, ky = _image.ActualHeight / ph;
        var at = _image.TranslatePoint(new Point((c.X - _remoteX) * kx, (c.Y - _remoteY) * ky), this);
        var dpi = VisualTreeHelper.GetDpi(this);
        // At least 1 px, because a one-pixel caret at a small zoom would round to 0.
        CreateCaret(Hwnd, 0, Math.Max(1, (int)Math.Round(c.W * kx * dpi.DpiScaleX)), Math.Max(1, (int)Math.Round(c.H * ky * dpi.DpiScaleY)));
        SetCaretPos((int)Math.Round(at.X * dpi.DpiScaleX), (int)Math.Round(at.Y * dpi.DpiScaleY));
    }

    // ---- remote changes ------------------------------------------------------

    /// <summary>The remote window changed its title, size or position.</summary>
    public void ApplyChange(WindowChanged c)
    {
        Title = c.Title;
        Resized(c.Width, c.Height);
        Moved(c.ScreenX, c.ScreenY);
    }

    /// <summary>The same window announced again after a reconnection: its values are the new ones.</summary>
    public void Reannounced(WindowOpened o)
    {
        Title = o.Title;
        ParentId = o.Parent;
        SetIcon(o.Icon);
        Resized(o.Width, o.Height);
        Moved(o.ScreenX, o.ScreenY);
    }

    void Resized(int w, int h)
    {
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        if (w == _remoteW && h == _remoteH) return;
        (_remoteW, _remoteH) = (w, h);
        // The remote size is stored even when the local window is not resized (popup, fullscreen,
        // not Normal), so later comparisons and Picture use it.
        if (IsPopup || _fullscreen || WindowState != WindowState.Normal || OuterRectPx() is not { } old) return;
        var (cw, ch) = ClientPx();
        int wantW = (int)Math.Round(w * _scale), wantH = (int)Math.Round(h * _scale);
        // At scale 1.25 and w=801, wantW is 1001; a client of 1000 is within one pixel and is left
        // alone.
        if (Math.Abs(wantW - cw) <= 1 && Math.Abs(wantH - ch) <= 1) return;
        var area = MonitorHelper.WorkArea(MonitorHelper.MonitorOfWindow(Hwnd));
        // The outer size is the old one plus the change the client needs, so the frame and the bar
        // keep their size.
        SetOuterPx(WindowPlacement.AfterRemoteResize(old, old with { W = old.W - cw + wantW, H = old.H - ch + wantH }, area));
    }

    void Moved(int x, int y)
    {
        int dx = x - _remoteX, dy = y - _remoteY;
        (_remoteX, _remoteY) = (x, y);
        // The remote position is always recorded. A remote move of 40 at scale 1.5 moves the local
        // window by 60.
        if (IsPopup || _fullscreen || (dx == 0 && dy == 0) || WindowState != WindowState.Normal || OuterRectPx() is not { } old) return;
        var area = MonitorHelper.WorkArea(MonitorHelper.MonitorOfWindow(Hwnd));
        SetOuterPx(WindowPlacement.EnsureVisible(old with { X = old.X + (int)Math.Round(dx * _scale), Y = old.Y + (int)Math.Round(dy * _scale) }, area));
    }

    void SetIcon(string? icon)
    {
        if (string.IsNullOrEmpty(icon)) return;
        try { Icon = BitmapFrame.Create(new MemoryStream(Convert.FromBase64String(icon)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }
        catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException or IOException)
        { ClientLog.Debug("Place", $"Window {Id}: unreadable icon ({e.Message})"); }
    }

    // ---- placement -----------------------------------------------------------

    /// <summary>
    /// The first placement: on the monitor of the anchor, else of the main window, else of the cursor;
    /// filling the work area (letterboxed) when WantsFullscreen says so, else cascading off <paramref name="avoid"/>.
    /// </summary>
    public void PlaceNormal(RemoteWindow? anchor, List<PxRect> avoid, nint selfHwnd, string fullscreen)
    {
        var monitor = anchor is not null ? MonitorHelper.MonitorOfWindow(anchor.Hwnd)
            : selfHwnd != 0 ? MonitorHelper.MonitorOfWindow(selfHwnd)
            : MonitorHelper.MonitorOfCursor();
        var area = MonitorHelper.WorkArea(monitor);
        var dpi = MonitorHelper.Dpi(monitor);
        // The frame includes the bar in device pixels: 24 DIPs at 144 dpi is 36 px.
        var frame = _framed ? MonitorHelper.Frame(dpi) : default;
        if (_bar is { Visibility: Visibility.Visible })
            frame = frame with { Bottom = frame.Bottom + (int)Math.Round(BarHeight * dpi / 96) };

        _fullscreen = WindowPlacement.WantsFullscreen(fullscreen, area, _remoteW, _remoteH, anchor is not null);
        if (_fullscreen)
        {
            SetOuterPx(area);
            Letterbox();
            ClientLog.Info("Place", $"Window {Id} '{Title}' {_remoteW}x{_remoteH}: fullscreen on {area}, scale {_scale:0.###}");
            return;
        }
        var p = WindowPlacement.PlaceNormal(area, frame, _remoteW, _remoteH, anchor?.OuterRectPx(), avoid);
        var outer = p.Outer;
        _scale = p.Scale;
        if (ZoomFixed is { } zoom)
        {
            _scale = zoom;
            // A fixed zoom overrides the placement's scale. An 800×600 picture at 1.25 is 1000×750
            // plus the frame, centred on the proposed rect and kept in the work area.
            int w = (int)Math.Round(_remoteW * zoom) + frame.Horizontal, h = (int)Math.Round(_remoteH * zoom) + frame.Vertical;
            outer = WindowPlacement.Clamp(WindowPlacement.Center(p.Outer, w, h), area);
        }
        SetOuterPx(outer);
        ClientLog.Info("Place", $"Window {Id} '{Title}' {_remoteW}x{_remoteH}: {outer} on {area}, scale {_scale:0.###}");
    }

    /// <summary>
    /// A popup at its remote position relative to its anchor's, from the anchor's picture origin and at its
    /// scale; without an anchor, on the work area at its remote position. The first anchor becomes its owner, so
    /// later placements find the same one.
    /// </summary>
    public void PlacePopup(RemoteWindow? anchor)
    {
        if (anchor is not null && Owner is null) Owner = anchor;
        (PxRect Area, double Scale) placed;
        if (anchor is not null && anchor.PictureOriginPx() is { } origin)
            placed = WindowPlacement.PlacePopup(MonitorHelper.WorkArea(MonitorHelper.MonitorOfWindow(anchor.Hwnd)),
                (int)Math.Round(origin.X), (int)Math.Round(origin.Y), anchor._scale,
                _remoteX - anchor._remoteX, _remoteY - anchor._remoteY, _remoteW, _remoteH);
        else
        {
            var area = MonitorHelper.WorkArea(MonitorHelper.MonitorOfCursor());
            // Without an anchor, the remote position is taken from the work area's corner at scale
            // 1.
            placed = WindowPlacement.PlacePopup(area, area.X, area.Y, 1.0, _remoteX, _remoteY, _remoteW, _remoteH);
        }
        _scale = placed.Scale;
        // SetWindowPos is skipped when the popup is already there.
        if (placed.Area == _lastPopup) return;
        _lastPopup = placed.Area;
        SetOuterPx(placed.Area);
    }

    /// <summary>The outer rectangle of the window, shown or not.</summary>
    public PxRect? OuterRectPx() => MonitorHelper.OuterRectAny(Hwnd);

    /// <summary>Where the picture's top left corner is on the screen.</summary>
    Point? PictureOriginPx()
    {
        // PointToScreen needs the image connected to a PresentationSource; the check and the catch
        // both cover a window that is not yet, or no longer, shown.
        try { return PresentationSource.FromVisual(_image) is null ? null : _image.PointToScreen(new Point(0, 0)); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Fullscreen: the picture centred in the client area, scaled down only (or at the fixed zoom).</summary>
    void Letterbox()
    {
        var (cw, ch) = ClientPx();
        var (pw, ph) = Picture;
        var (scale, rect) = WindowPlacement.FullscreenLayout(cw, ch, pw, ph);
        if (ZoomFixed is { } zoom)
        {
            scale = zoom;
            int w = (int)Math.Round(pw * zoom), h = (int)Math.Round(ph * zoom);
            // The rect is centred in the client area by integer division and clamped into it.
            rect = WindowPlacement.Clamp(new PxRect((cw - w) / 2, (ch - h) / 2, w, h), new PxRect(0, 0, cw, ch));
        }
        _scale = scale;
        var k = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        _image.HorizontalAlignment = HorizontalAlignment.Left;
        _image.VerticalAlignment = VerticalAlignment.Top;
        // The layout is in device pixels and WPF wants DIPs: X=160 at 1.25 pixels per DIP is a
        // margin of 128.
        _image.Margin = new Thickness(rect.X / k, rect.Y / k, 0, 0);
        _image.Width = rect.W / k;
        _image.Height = rect.H / k;
    }

    /// <summary>
    /// EnsureHandle creates the HWND before Show, so a hidden window can be placed and measured.
    /// </summary>
    nint Hwnd => new WindowInteropHelper(this).EnsureHandle();

    /// <summary>
    /// Placement changes neither the stacking order nor the focus.
    /// </summary>
    void SetOuterPx(PxRect r) => SetWindowPos(Hwnd, 0, r.X, r.Y, r.W, r.H, SWP_NOZORDER | SWP_NOACTIVATE);

    /// <summary>The client area in device pixels, the metrics bar left out.</summary>
    (int W, int H) ClientPx()
    {
        GetClientRect(Hwnd, out var rc);
        // The bar is part of WPF's content and so of the Win32 client rect: 24 DIPs at 1.5 is 36
        // px taken off.
        var bar = _bar is { Visibility: Visibility.Visible } ? (int)Math.Round(BarHeight * VisualTreeHelper.GetDpi(this).PixelsPerDip) : 0;
        // At least 1, so the divisions by the client size never meet zero.
        return (Math.Max(1, rc.Right - rc.Left), Math.Max(1, rc.Bottom - rc.Top - bar));
    }

    // ---- moves and sizes -----------------------------------------------------

    /// <summary>
    /// The application began a move or a resize (WM_NC* hit-test code <paramref name="hit"/>): the local
    /// window carries it out as the system's own, the server hears the result, then the mouse "up".
    /// </summary>
    public void StartLocalMoveSize(int hit)
    {
        _picture.ReleaseMouseCapture();
        if (IsVisible && System.Windows.Input.Mouse.LeftButton == MouseButtonState.Pressed)
        {
            GetCursorPos(out var at);
            // The system's move loop needs the mouse, so both the WPF capture and the Win32
            // capture are released first.
            ReleaseCapture();
            // Runs the system's move/size loop until the button is released; WM_EXITSIZEMOVE reports it.
            SendMessage(Hwnd, WM_NCLBUTTONDOWN, hit, (at.Y << 16) | (at.X & 0xFFFF));
        }
        // The "up" is sent even when the button was already released, so the remote application is
        // never left with the button down.
        var (x, y) = RemotePoint(System.Windows.Input.Mouse.GetPosition(_image));
        Send(new MouseInput(Id, "up", "l", x, y, 0));
    }

    /// <summary>After the user moved or sized the window: the server moves or sizes the remote one.</summary>
    void ReportMoveSize(PxRect before, PxRect after)
    {
        if (_fullscreen || IsPopup) return;
        // A local move in device pixels becomes a remote one: 60 px at scale 1.5 is 40 remote
        // pixels. Updating _remoteX first means the server's echoing WindowChanged gives dx=0 in
        // Moved, so the window does not move again.
        int dx = (int)Math.Round((after.X - before.X) / _scale), dy = (int)Math.Round((after.Y - before.Y) / _scale);
        if (dx != 0 || dy != 0)
        {
            (_remoteX, _remoteY) = (_remoteX + dx, _remoteY + dy);
            Send(new MoveRequest(Id, dx, dy));
        }
        if (after.W != before.W || after.H != before.H) ReportClientSize();
    }

    void ReportClientSize()
    {
        var (cw, ch) = ClientPx();
        int w = Math.Max(1, (int)Math.Round(cw / _scale)), h = Math.Max(1, (int)Math.Round(ch / _scale));
        // A one-pixel tolerance stops rounding from bouncing sizes between the two sides.
        if (Math.Abs(w - _remoteW) <= 1 && Math.Abs(h - _remoteH) <= 1) return;
        (_remoteW, _remoteH) = (w, h);
        Send(new ResizeRequest(Id, w, h));
    }

    // ---- metrics bar ---------------------------------------------------------

    public void SetMetricsText(string text, string tip)
    {
        _metrics.Text = text;
        _metrics.ToolTip = tip;
    }

    public void SetIndicators(List<Indicator> indicators)
    {
        _lights.Children.Clear();
        foreach (var i in indicators)
        {
            var light = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0), ToolTip = i.Tip, Background = Brushes.Transparent };
            light.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = LightBrush(i.Light), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
            light.Children.Add(new TextBlock { Text = i.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
            light.Children.Add(new TextBlock { Text = i.Label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            System.Windows.Automation.AutomationProperties.SetName(light, i.Label + ": " + i.Tip);
            _lights.Children.Add(light);
        }
    }

    static Brush LightBrush(Light light) => light switch
    {
        Light.Ok => Ui.Success,
        Light.Busy => Ui.Brush("Accent"),
        Light.Warn => Ui.Warning,
        Light.Error => Ui.Danger,
        _ => Ui.Muted,
    };

    /// <summary>Shows or hides the bar; the window grows or shrinks by it, so the picture keeps its size.</summary>
    public void SetMetricsVisible(bool on)
    {
        if (_bar is null || (_bar.Visibility == Visibility.Visible) == on) return;
        _bar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the system menu's check mark in step with the bar.
        CheckMenuItem(GetSystemMenu(Hwnd, false), (uint)MenuMetrics, on ? MF_CHECKED : MF_UNCHECKED);
        if (_fullscreen || WindowState != WindowState.Normal || OuterRectPx() is not { } r) return;
        var bar = (int)Math.Round(BarHeight * VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The window grows or shrinks by the bar so the picture keeps its size: 24 DIPs at 1.25 is
        // 30 px.
        SetOuterPx(r with { H = r.H + (on ? bar : -bar) });
    }

    // ---- input ---------------------------------------------------------------

    /// <summary>Input and requests go to the server only while the link is up.</summary>
    void Send(Message m)
    {
        if (_offline is null) _ = _conn.SendAsync(m);
    }

    static string? ButtonOf(MouseButton b) => b switch
    {
        MouseButton.Left => "l",
        MouseButton.Right => "r",
        MouseButton.Middle => "m",
        _ => null,
    };

    /// <summary>A point over the picture in the remote window's own pixels.</summary>
    (int X, int Y) RemotePoint(Point p)
    {
        var (pw, ph) = Picture;
        // Before the first layout there is no size to scale by.
        if (_image.ActualWidth <= 0 || _image.ActualHeight <= 0) return (0, 0);
        // While captured, the mouse can leave the picture; clamping keeps it on the last pixel, so
        // p.X equal to ActualWidth gives pw-1.
        return (Math.Clamp((int)(p.X * pw / _image.ActualWidth), 0, pw - 1), Math.Clamp((int)(p.Y * ph / _image.ActualHeight), 0, ph - 1));
    }

    void Mouse(string action, string button, MouseEventArgs e, int delta)
    {
        var (x, y) = RemotePoint(e.GetPosition(_image));
        Send(new MouseInput(Id, action, button, x, y, delta));
    }

    /// <summary>Whether the key types text (sent as TextInput instead): a character key, without Ctrl or Alt, or with both (AltGr).</summary>
    static bool TypesText(int vk)
    {
        var m = Keyboard.Modifiers;
        // Ctrl without Alt, or Alt without Ctrl, makes a shortcut, which is sent as keys. Neither,
        // or both (AltGr), types text.
        if (m.HasFlag(ModifierKeys.Control) != m.HasFlag(ModifierKeys.Alt)) return false;
        // MapVirtualKey gives 0 for keys without a character and sets the top bit for dead keys;
        // the mask keeps the character. Control characters below 0x20, such as Backspace's 8, are
        // sent as keys.
        return vk is >= 0x60 and <= 0x6F and not 0x6C || (MapVirtualKey((uint)vk, MAPVK_VK_TO_CHAR) & 0xFFFF) >= 0x20;
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        // On key up, ImeProcessedKey is resolved, but it is in neither set, so nothing is sent.
        if (e.Key == Key.ImeProcessed) return;   // the IME composes: its text comes as TextInput
        var key = e.Key switch { Key.System => e.SystemKey, Key.DeadCharProcessed => e.DeadCharProcessedKey, _ => e.Key };
        var vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0) return;
        // Left unhandled so WPF raises TextInput; remembered so its key up is left alone too.
        if (TypesText(vk)) { _textKeys.Add(vk); return; }
        e.Handled = true;   // no local meaning: Alt, F10, Tab and the arrows belong to the application
        if (_offline is not null) return;
        _keysDown.Add(vk);
        Send(new KeyInput(true, vk));
    }

    void OnKeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key switch { Key.System => e.SystemKey, Key.ImeProcessed => e.ImeProcessedKey, Key.DeadCharProcessed => e.DeadCharProcessedKey, _ => e.Key };
        var vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0 || _textKeys.Remove(vk)) return;
        e.Handled = true;
        // Only keys whose down was sent get an up; a key already held when the focus arrived sends
        // nothing.
        if (_keysDown.Remove(vk)) Send(new KeyInput(false, vk));
    }

    void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        // Control characters are dropped here because their keys were already sent as KeyInput.
        if (e.Text.Length == 0 || e.Text.All(char.IsControl)) return;
        e.Handled = true;
        Send(new TextInput(e.Text));
    }

    void OnActivated()
    {
        if (IsPopup) return;
        Send(new FocusRequest(Id));
        try
        {
            // _clipboardSent is static, so switching between windows does not send the same text
            // again.
            if (_offline is null && Clipboard.ContainsText() && Clipboard.GetText() is { Length: > 0 } text && text != _clipboardSent)
            {
                _clipboardSent = text;
                Send(new ClipboardText(text));
            }
        }
        catch (ExternalException e) { ClientLog.Debug("Clipboard", "Could not read the clipboard: " + e.Message); }
        PlaceCaret();
    }

    /// <summary>Keys still held when the focus leaves (Alt+Tab) are released on the server too.</summary>
    void OnDeactivated()
    {
        // These releases go through Send, so they are dropped while offline; the sets are cleared
        // either way.
        foreach (var vk in _keysDown) Send(new KeyInput(false, vk));
        _keysDown.Clear();
        _textKeys.Clear();
        DestroyCaret();
    }

    // ---- the window's own messages -------------------------------------------

    void OnSourceInitialized()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (IsPopup)
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, GetWindowLongPtr(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        else
        {
            if (!_canMaximize && _framed)
                SetWindowLongPtr(hwnd, GWL_STYLE, GetWindowLongPtr(hwnd, GWL_STYLE) & ~WS_MAXIMIZEBOX);
            var menu = GetSystemMenu(hwnd, false);
            AppendMenu(menu, MF_SEPARATOR, 0, null);
            AppendMenu(menu, MF_STRING | (MetricsOn ? MF_CHECKED : MF_UNCHECKED), MenuMetrics, "Barra de métricas da conexão");
        }
        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
    }

    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            // The system uses the low four bits of SC_* codes, so the mask is applied; MenuMetrics
            // has those bits clear.
            case WM_SYSCOMMAND when ((int)wParam & 0xFFF0) == MenuMetrics:
                MetricsToggleRequested?.Invoke(!MetricsOn);
                handled = true;
                break;
            case WM_ENTERSIZEMOVE:
                _sizeMoveStart = OuterRectPx();
                break;
            case WM_EXITSIZEMOVE:
                // A click on the title bar that moves nothing reports nothing.
                if (_sizeMoveStart is { } before && OuterRectPx() is { } after && before != after)
                    ReportMoveSize(before, after);
                _sizeMoveStart = null;
                break;
        }
        // Leaving handled false lets WPF process the message too.
        return 0;
    }

    const int WM_SYSCOMMAND = 0x0112, WM_ENTERSIZEMOVE = 0x0231, WM_EXITSIZEMOVE = 0x0232, WM_NCLBUTTONDOWN = 0x00A1;
    const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    const nint WS_MAXIMIZEBOX = 0x00010000, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080;
    const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    const uint MF_STRING = 0, MF_CHECKED = 0x8, MF_UNCHECKED = 0, MF_SEPARATOR = 0x800;
    const uint MAPVK_VK_TO_CHAR = 2;

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }

    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, uint flags);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern nint SendMessage(nint hwnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] static extern nint GetSystemMenu(nint hwnd, bool revert);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool AppendMenu(nint menu, uint flags, nint id, string? text);
    [DllImport("user32.dll")] static extern uint CheckMenuItem(nint menu, uint id, uint check);
    [DllImport("user32.dll")] static extern uint MapVirtualKey(uint code, uint mapType);
    [DllImport("user32.dll")] static extern bool CreateCaret(nint hwnd, nint bitmap, int w, int h);
    [DllImport("user32.dll")] static extern bool SetCaretPos(int x, int y);
    [DllImport("user32.dll")] static extern bool DestroyCaret();
}
