using System;
using System.Collections.Generic;
using System.Linq;

namespace Seamless.Client;


/// <summary>
/// Прямоугольник в device (физических) пикселях, в семантике окна Win32 (GetWindowRect).
/// </summary>
public readonly record struct PxRect(int X, int Y, int W, int H)
{
    public int Right => X + W;
    public int Bottom => Y + H;
    public bool Intersects(PxRect o) => X < o.Right && o.X < Right && Y < o.Bottom && o.Y < Bottom;
}

/// <summary>Рамка вокруг client area, device px.</summary>
public readonly record struct FrameInsets(int Left, int Top, int Right, int Bottom)
{
    public int Horizontal => Left + Right;
    public int Vertical => Top + Bottom;
}

/// <summary>Окончательное размещение обычного окна.</summary>
public readonly record struct NormalPlacement(
    PxRect Outer,   // внешняя рамка в device px
    int ClientW,    // размер клиентской области в device px
    int ClientH,
    double Scale);


/// <summary>
/// Размещение окон Seamless по ТЗ v1.3 (geometry-resolve).
/// ЧИСТАЯ математика: никаких окон/HWND — всё привязано к PxRect «рабочей
/// области монитора» и измерениям Win32-рамки. Координаты — device px.
/// </summary>
public static class WindowPlacement
{
    /// <summary>Каскад (23.2.3): сдвиг обычного окна по умолчанию, device px.</summary>
    public const int CascadeStep = 32;

    /// <summary>Верхняя граница попыток каскада перед тихим clamp'ом (23.2.3).</summary>
    private const int MaxCascade = 8;

    /// <summary>Порог fullscreen режима auto (23.3): >= 90% рабочей области.</summary>
    public const double FullscreenRatio = 0.9;

    /// <summary>
    /// Стартовый масштаб обычного окна (23.2.2): окно вместе с рамкой целиком
    /// в рабочей области, без увеличения (масштаб не больше 1).
    /// </summary>
    public static double FitScale(PxRect area, FrameInsets frame, int clientW, int clientH)
    {
        if (clientW < 1 || clientH < 1) return 1;
        double maxW = Math.Max(1, area.W - frame.Horizontal);
        double maxH = Math.Max(1, area.H - frame.Vertical);
        return Math.Min(1.0, Math.Min(maxW / clientW, maxH / clientH));
    }

    /// <summary>
    /// 23.3: режим auto/always/never. Только явные условия ТЗ.
    /// </summary>
    public static bool WantsFullscreen(string mode, PxRect area, int remoteW, int remoteH, bool hasOwner)
    {
        bool big = remoteW >= area.W * FullscreenRatio && remoteH >= area.H * FullscreenRatio;
        return (mode ?? "auto").Trim().ToLowerInvariant() switch
        {
            "never" => false,
            "always" => big
                || (!hasOwner && remoteW >= area.W / 2 && remoteH >= area.H / 2),
            _ => big, // "auto" и неизвестное значение — консервативно
        };
    }

    /// <summary>
    /// 23.3 letterbox: масштаб только вниз, содержимое по центру клиентской
    /// области. Возвращает масштаб и прямоугольник содержимого.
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

    /// <summary>Пересечь outer с рабочей областью: ширина/высота ≤ area, сдвиг внутрь.</summary>
    public static PxRect Clamp(PxRect r, PxRect area)
    {
        int w = Math.Min(r.W, area.W);
        int h = Math.Min(r.H, area.H);
        int x = Math.Clamp(r.X, area.X, area.Right - w);
        int y = Math.Clamp(r.Y, area.Y, area.Bottom - h);
        return new PxRect(x, y, w, h);
    }

    /// <summary>Центрирование outer-размера w×h в рабочей области.</summary>
    public static PxRect Center(PxRect area, int w, int h)
        => new PxRect(area.X + (area.W - w) / 2, area.Y + (area.H - h) / 2, w, h);

    /// <summary>Окно вне рабочей области: вернуть в область.</summary>
    public static PxRect EnsureVisible(PxRect r, PxRect area)
    {
        if (!r.Intersects(area)) r = Center(area, Math.Min(r.W, area.W), Math.Min(r.H, area.H));
        return Clamp(r, area);
    }

    /// <summary>
    /// 23.2: смена размера на удалённой стороне. Позиция сохраняется; край,
    /// который был внутри рабочей области, остаётся внутри неё. Размер не
    /// больше рабочей области.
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
    /// 23.2.2 полный конвейер: fit-scale → outer-размер → центрирование по
    /// владельцу или каскад (32 device px, ≤ 8 шагов, тихий clamp).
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
            // каскад: шаг вправо-вниз от центра
            for (int i = 0; i < MaxCascade && occupied.Any(p => Math.Abs(p.X - outer.X) < 8 && Math.Abs(p.Y - outer.Y) < 8); i++)
            {
                var shifted = Clamp(outer with { X = outer.X + CascadeStep, Y = outer.Y + CascadeStep }, area);
                if (shifted == outer) break; // упёрлись в край рабочей области — тихий clamp
                outer = shifted;
            }
        }
        return new NormalPlacement(outer, cw, ch, scale < 1.0 ? (double)cw / remoteW : 1.0);
    }

    /// <summary>
    /// 23.2.4: popup в РЕМОУТ-координатах parent с масштабом parent.
    /// Больше рабочей области — одно уменьшающее отображение (никакого
    /// клиппинга); потом clamp к рабочей области. Возвращает
    /// outer-прямоугольник и фактический scale.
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
