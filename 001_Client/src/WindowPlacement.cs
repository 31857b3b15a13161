using System;
using System.Collections.Generic;
using System.Linq;

namespace Seamless.Client;


/// <summary>
/// A rectangle in device (physical) pixels, with the meaning of a Win32 window rectangle (GetWindowRect).
/// </summary>
public readonly record struct PxRect(int X, int Y, int W, int H)
{
    public int Right => X + W;
    public int Bottom => Y + H;
    public bool Intersects(PxRect o) => X < o.Right && o.X < Right && Y < o.Bottom && o.Y < Bottom;
}

/// <summary>The frame around the client area, device px.</summary>
public readonly record struct FrameInsets(int Left, int Top, int Right, int Bottom)
{
    public int Horizontal => Left + Right;
    public int Vertical => Top + Bottom;
}

/// <summary>The final placement of a normal window.</summary>
public readonly record struct NormalPlacement(
    PxRect Outer,   // outer rectangle in device px
    int ClientW,    // client area size in device px
    int ClientH,
    double Scale);


/// <summary>
/// Placement of the Seamless windows.
/// Arithmetic only: no windows or HWNDs; everything is relative to the PxRect of the
/// monitor's work area and the measured Win32 frame. Coordinates are device px.
/// </summary>
public static class WindowPlacement
{
    /// <summary>Cascade: the default shift of a normal window, device px.</summary>
    public const int CascadeStep = 32;

    /// <summary>The most cascade steps before a silent clamp.</summary>
    private const int MaxCascade = 8;

    /// <summary>The threshold of the auto fullscreen mode: >= 90% of the work area.</summary>
    public const double FullscreenRatio = 0.9;

    /// <summary>
    /// The starting scale of a normal window: the window with its frame wholly
    /// inside the work area, never enlarged (scale at most 1).
    /// </summary>
    public static double FitScale(PxRect area, FrameInsets frame, int clientW, int clientH)
    {
        if (clientW < 1 || clientH < 1) return 1;
        double maxW = Math.Max(1, area.W - frame.Horizontal);
        double maxH = Math.Max(1, area.H - frame.Vertical);
        return Math.Min(1.0, Math.Min(maxW / clientW, maxH / clientH));
    }

    /// <summary>
    /// The auto/always/never mode. Only explicit conditions.
    /// </summary>
    public static bool WantsFullscreen(string mode, PxRect area, int remoteW, int remoteH, bool hasOwner)
    {
        bool big = remoteW >= area.W * FullscreenRatio && remoteH >= area.H * FullscreenRatio;
        return (mode ?? "auto").Trim().ToLowerInvariant() switch
        {
            "never" => false,
            "always" => big
                || (!hasOwner && remoteW >= area.W / 2 && remoteH >= area.H / 2),
            _ => big, // "auto" and unknown values: conservative
        };
    }

    /// <summary>
    /// Letterbox: the scale only goes down, the content is centred in the client
    /// area. Returns the scale and the content rectangle.
    /// </summary>
    public static (double Scale, PxRect Area) FullscreenLayout(int clientW, int clientH, int remoteW, int remoteH)
    {
        remoteW = Math.Max(1, remoteW);
        remoteH = Math.Max(1, remoteH);
        double scale = Math.Min(1.0, Math.Min((double)clientW / remoteW, (double)clientH / remoteH));
        int contentW = scale < 1.0 ? Math.Max(1, (int)Math.Floor(remoteW * scale)) : remoteW;
        int contentH = scale < 1.0 ? Math.Max(1, (int)Math.Floor(remoteH * scale)) : remoteH;
        PxRect rect = new PxRect((clientW - contentW) / 2, (clientH - contentH) / 2, contentW, contentH);
        return (scale, rect);
    }

    /// <summary>Fits outer into the work area: width/height ≤ area, shifted inside.</summary>
    public static PxRect Clamp(PxRect r, PxRect area)
    {
        int w = Math.Min(r.W, area.W);
        int h = Math.Min(r.H, area.H);
        int x = Math.Clamp(r.X, area.X, area.Right - w);
        int y = Math.Clamp(r.Y, area.Y, area.Bottom - h);
        return new PxRect(x, y, w, h);
    }

    /// <summary>Centres an outer size w×h in the work area.</summary>
    public static PxRect Center(PxRect area, int w, int h)
        => new PxRect(area.X + (area.W - w) / 2, area.Y + (area.H - h) / 2, w, h);

    /// <summary>A window outside the work area is brought back into it.</summary>
    public static PxRect EnsureVisible(PxRect r, PxRect area)
    {
        if (!r.Intersects(area)) r = Center(area, Math.Min(r.W, area.W), Math.Min(r.H, area.H));
        return Clamp(r, area);
    }

    /// <summary>
    /// A resize on the remote side. The position is kept; an edge that was
    /// inside the work area stays inside it. The size is at most the work
    /// area.
    /// </summary>
    public static PxRect AfterRemoteResize(PxRect old, PxRect wanted, PxRect area)
    {
        int w = Math.Min(wanted.W, area.W);
        int h = Math.Min(wanted.H, area.H);
        int x = old.X, y = old.Y;
        if (x + w > area.Right && old.Right <= area.Right) x = area.Right - w;
        if (y + h > area.Bottom && old.Bottom <= area.Bottom) y = area.Bottom - h;
        if (x < area.X && old.X >= area.X) x = area.X;
        if (y < area.Y && old.Y >= area.Y) y = area.Y;
        return new PxRect(x, y, w, h);
    }

    /// <summary>
    /// The whole pipeline: fit scale → outer size → centred on the owner, or
    /// cascaded (32 device px, ≤ 8 steps, silent clamp).
    /// </summary>
    public static NormalPlacement PlaceNormal(PxRect area, FrameInsets frame,
        int remoteW, int remoteH, PxRect? owner, IReadOnlyList<PxRect> occupied)
    {
        remoteW = Math.Max(1, remoteW);
        remoteH = Math.Max(1, remoteH);
        double scale = FitScale(area, frame, remoteW, remoteH);
        int cw = scale < 1.0 ? Math.Max(1, (int)Math.Floor(remoteW * scale)) : remoteW;
        int ch = scale < 1.0 ? Math.Max(1, (int)Math.Floor(remoteH * scale)) : remoteH;
        int outerW = cw + frame.Horizontal, outerH = ch + frame.Vertical;

        PxRect outer;
        if (owner is { } o && o.Intersects(area))
        {
            outer = Clamp(Center(o, outerW, outerH), area);
        }
        else
        {
            outer = Clamp(Center(area, outerW, outerH), area);
            // cascade: one step right and down from the centre
            for (int i = 0; i < MaxCascade && occupied.Any(p => Math.Abs(p.X - outer.X) < 8 && Math.Abs(p.Y - outer.Y) < 8); i++)
            {
                var shifted = Clamp(outer with { X = outer.X + CascadeStep, Y = outer.Y + CascadeStep }, area);
                if (shifted == outer) break; // the edge of the work area was reached: silent clamp
                outer = shifted;
            }
        }
        return new NormalPlacement(outer, cw, ch, scale < 1.0 ? (double)cw / remoteW : 1.0);
    }

    /// <summary>
    /// A popup at its REMOTE coordinates within the parent, at the parent's scale.
    /// Larger than the work area: one shrinking step (no clipping); then clamped
    /// to the work area. Returns the outer rectangle and the actual scale.
    /// </summary>
    public static (PxRect Area, double Scale) PlacePopup(PxRect area,
        int parentOriginX, int parentOriginY, double parentScale,
        int dx, int dy, int remoteW, int remoteH)
    {
        remoteW = Math.Max(1, remoteW);
        remoteH = Math.Max(1, remoteH);
        int w = Math.Max(1, (int)Math.Round(remoteW * parentScale));
        int h = Math.Max(1, (int)Math.Round(remoteH * parentScale));
        if (w > area.W || h > area.H)
        {
            double k = Math.Min((double)area.W / w, (double)area.H / h);
            w = Math.Max(1, (int)Math.Floor(w * k));
            h = Math.Max(1, (int)Math.Floor(h * k));
        }
        int x = parentOriginX + (int)Math.Round(dx * parentScale);
        int y = parentOriginY + (int)Math.Round(dy * parentScale);
        PxRect outer = Clamp(new PxRect(x, y, w, h), area);
        return (outer, (double)outer.W / remoteW);
    }
}
