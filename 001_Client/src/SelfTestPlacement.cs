/*
 * Simulates window placement offline on six fixed monitors and six window sizes, calling
 * WindowPlacement and checking geometric properties of each result. For every screen it tests
 * cascaded and owner-centred placement, recovery with EnsureVisible, popup placement, fullscreen
 * decisions and layout, and AfterRemoteResize; a final block cascades twelve windows on the first
 * screen. All assertions go through Check, which updates the static counters _checks and _failures
 * and writes FAIL lines to an in-memory log. Run resets those counters first, writes the log to
 * placement.log in outDir, and returns 0 when no check failed and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Seamless.Client;

/// <summary>
/// Simulacao offline do posicionamento de janelas. Valida, para monitores
/// fixos, a posicao/tamanho que cada janela teria.
/// </summary>
public static class SelfTestPlacement
{
    /// <summary>
    /// Static counters shared by Run and Check; Run resets them, so each call reports only its own
    /// checks.
    /// </summary>
    private static int _checks, _failures;

    public static int Run(string outDir)
    {
        // CreateDirectory does nothing if the folder already exists, so repeated runs reuse it.
        Directory.CreateDirectory(outDir);
        // The whole log builds up in memory and is written to disk once, at the end of Run.
        var log = new StringWriter(CultureInfo.InvariantCulture);
        // Without this reset, a second Run in the same process would add to the previous totals
        // and could report old failures.
        _checks = _failures = 0;

        // Monitores simulados (area de trabalho como o Windows devolve).
        var screens = new[]
        {
            new Screen("1920x1080@100%", new PxRect(0, 0, 1920, 1040), 1.0),
            new Screen("1920x1080@125%", new PxRect(0, 0, 1920, 1030), 1.25),
            new Screen("1920x1080@150%", new PxRect(0, 0, 1920, 1020), 1.50),
            new Screen("1366x768@100%", new PxRect(0, 0, 1366, 728), 1.0),
            new Screen("monitor2 (a direita)@100%", new PxRect(1920, 0, 1280, 984), 1.0),
            new Screen("monitor3 (a esquerda, acima)@125%", new PxRect(-1536, -300, 1536, 1000), 1.25),
        };
        (string Name, int W, int H)[] sizes =
        {
            ("login 1920x1040", 1920, 1040),
            ("main 1920x1017", 1920, 1017),
            ("form 800x600", 800, 600),
            ("modal 484x408", 484, 408),
            ("maior que a tela 3000x2000", 3000, 2000),
            ("minima 170x120", 170, 120),
        };

        foreach (var scr in screens)
        {
            // Frame insets grow with DPI: at 1.25, 8 becomes 10 and 39 becomes 49 (from 48.75); at
            // 1.5, 39 * 1.5 = 58.5 rounds to even and gives 58.
            var f = FrameFor(scr.Dpi);
            log.WriteLine($"== {scr.Name}: area {scr.Area}, moldura {f}");

            // --- posicionamento normal em cascata, sem dono ---
            var placed = new List<PxRect>();
            // Every size goes into the same placed list, so each window is positioned knowing the
            // ones before it, as in a cascade.
            foreach (var (Name, W, H) in sizes)
            {
                var p = WindowPlacement.PlaceNormal(scr.Area, f, W, H, null, placed);
                var what = scr.Name + " / " + Name + " sem dono";
                Check(Inside(p.Outer, scr.Area), what + ": dentro da area", log, p.Outer.ToString());
                Check(p.Outer.W == p.ClientW + f.Horizontal
                      && p.Outer.H == p.ClientH + f.Vertical,
                    what + ": externo = cliente + moldura", log, p.ToString());
                // Scale must equal 1 exactly when the client plus the frame fits. Example:
                // 1920x1040 on the 100% screen needs 1920 + 16 = 1936 px of width, more than 1920,
                // so it must be reduced.
                Check(p.Scale <= 1.0 && (p.Scale == 1.0) == (W + f.Horizontal <= scr.Area.W && H + f.Vertical <= scr.Area.H),
                    what + ": reduz somente se nao couber", log, $"scale {p.Scale:0.###}");

                // Mantem a razao (tolerancia de arredondamento por borda).
                Check(Math.Abs(p.ClientW / (double)p.ClientH - W / (double)H) < 0.02 + (double)W / H * 0.02,
                    what + ": mantem a razao", log, $"{p.ClientW}x{p.ClientH}");

                // Only the first window, placed with an empty list, must be centred; later ones
                // are offset by the cascade. The centres use integer halves, so ±1 px is accepted.
                if (placed.Count == 0)
                {
                    Check(Math.Abs((p.Outer.X + p.Outer.W / 2) - (scr.Area.X + scr.Area.W / 2)) <= 1
                          && Math.Abs((p.Outer.Y + p.Outer.H / 2) - (scr.Area.Y + scr.Area.H / 2)) <= 1,
                        what + ": centralizada", log, $"desvio {Math.Abs(p.Outer.X + p.Outer.W / 2 - (scr.Area.X + scr.Area.W / 2))},{Math.Abs(p.Outer.Y + p.Outer.H / 2 - (scr.Area.Y + scr.Area.H / 2))}");
                }

                log.WriteLine($"   {what}: {p.Outer} cliente {p.ClientW}x{p.ClientH} escala {p.Scale:0.###}");
                // Added only after the checks, so the centring test above sees an empty list for
                // the first window.
                placed.Add(p.Outer);

                // --- modal sobre o dono: centralizada no dono, dentro ---
                var owner = WindowPlacement.PlaceNormal(scr.Area, f, 1920, 1017, null, Array.Empty<PxRect>()).Outer;
                // The owner is the outer rectangle of a 1920x1017 main window placed alone; the
                // dialog is placed against it with no other windows.
                var dialog = WindowPlacement.PlaceNormal(scr.Area, f, W, H, owner, Array.Empty<PxRect>());
                var what2 = scr.Name + " / " + Name + " modal";
                Check(Inside(dialog.Outer, scr.Area), what2 + ": dentro da area", log, dialog.Outer.ToString());
                // Centring on the owner is checked only when the dialog fits inside the owner and
                // the centred rect lies in the area; otherwise the placement may be clamped, so no
                // position is expected.
                if (dialog.Outer.W <= owner.W && dialog.Outer.H <= owner.H
                    && Inside(Center(owner, dialog.Outer.W, dialog.Outer.H), scr.Area))
                {
                    Check(Math.Abs(dialog.Outer.X - Center(owner, dialog.Outer.W, dialog.Outer.H).X) <= 1
                          && Math.Abs(dialog.Outer.Y - Center(owner, dialog.Outer.W, dialog.Outer.H).Y) <= 1,
                        what2 + ": centralizada no dono", log, dialog.Outer.ToString());
                }
            }

            // --- dono parcialmente fora da tela: modal cai inteiro na area ---
            var partialOwner = new PxRect(scr.Area.Right - 300, scr.Area.Bottom - 200, 900, 700);
            // This owner overlaps the area by only 300x200 and extends 600 px to the right and 500
            // px below it.
            var d2 = WindowPlacement.PlaceNormal(scr.Area, f, 484, 408, partialOwner, Array.Empty<PxRect>());
            Check(Inside(d2.Outer, scr.Area), scr.Name + ": modal sobre dono parcialmente fora fica dentro", log, d2.Outer.ToString());

            // --- dono fora da tela: centraliza na area de trabalho ---
            var farOwner = new PxRect(scr.Area.Right + 5000, scr.Area.Y, 800, 600);
            // This owner begins 5000 px to the right of the area, with no overlap at all; the
            // dialog is expected at the horizontal centre of the area.
            var d3 = WindowPlacement.PlaceNormal(scr.Area, f, 484, 408, farOwner, Array.Empty<PxRect>());
            Check(Inside(d3.Outer, scr.Area)
                  && Math.Abs(d3.Outer.X + d3.Outer.W / 2 - (scr.Area.X + scr.Area.W / 2)) <= 1,
                scr.Name + ": dono fora da tela -> centro da area", log, d3.Outer.ToString());

            // --- EnsureVisible: nunca sai da area; traz de volta o que sumiu ---
            PxRect[] samples =
            {
                new PxRect(scr.Area.Right - 100, scr.Area.Y - 20, 800, 600), // semi fora no topo
                new PxRect(scr.Area.X - 700, scr.Area.Bottom - 50, 800, 600), // quase toda fora na baixo-esq
                new PxRect(scr.Area.X + 100000, scr.Area.Y + 100000, 800, 600), // muito longe
                new PxRect(scr.Area.X - 3000, scr.Area.Y - 3000, 5000, 5000), // maior que a area
            };
            foreach (var bad in samples)
            {
                var fixedPos = WindowPlacement.EnsureVisible(bad, scr.Area);
                Check(Inside(fixedPos, scr.Area),
                    $"{scr.Name}: EnsureVisible({bad}) dentro", log, fixedPos.ToString());
                // Of the samples, only the far-away one misses the area; the 5000x5000 one covers
                // it, so it only has to end up inside.
                if (!bad.Intersects(scr.Area))
                {
                    Check(Math.Abs((fixedPos.X + fixedPos.W / 2) - (scr.Area.X + scr.Area.W / 2)) <= 1,
                        scr.Name + ": 100% fora -> reabre no centro", log, fixedPos.ToString());
                }
            }

            // --- menu/popup ---
            var normal = WindowPlacement.PlaceNormal(scr.Area, f, 1920, 1040, null, Array.Empty<PxRect>());
            // For 1920x1040 plus frame this is below 1 on every simulated screen, because the
            // outer width always exceeds the area width.
            double sc = normal.Scale; // escala efetiva da janela
            // The client origin is the outer corner moved by the left and top frame insets; popup
            // anchors are measured from it.
            int clientOrigin = normal.Outer.X + f.Left, clientOriginY = normal.Outer.Y + f.Top;
            // menu com ancora/tamanho na escala original
            var popup = WindowPlacement.PlacePopup(scr.Area, clientOrigin, clientOriginY, sc,
                100, 30, 220, 300);
            // The menu anchor of 100 is in unscaled units, so its expected X is the client origin
            // plus 100 * sc, rounded, with ±1 px allowed.
            Check(Inside(popup.Area, scr.Area)
                  && Math.Abs(popup.Area.X - (clientOrigin + (int)Math.Round(100 * sc))) <= 1,
                scr.Name + ": menu relativo ao pai escalado", log, popup.Area.ToString());

            // popup enorme que estoura: empurrado para dentro;
            var huge = WindowPlacement.PlacePopup(scr.Area, clientOrigin, clientOriginY, sc,
                1800, 1000, 400, 400);
            Check(Inside(huge.Area, scr.Area), scr.Name + ": popup que estouraria a tela e empurrado para dentro", log, huge.Area.ToString());

            // pai ja fora da tela: popup volta para dentro
            var farParent = WindowPlacement.PlacePopup(scr.Area, scr.Area.Right + 4000, scr.Area.Bottom + 4000,
                1.0, 10, 10, 300, 200);
            // Here the parent origin is 4000 px past the right and bottom edges, at scale 1.
            Check(Inside(farParent.Area, scr.Area), scr.Name + ": popup com pai fora da tela vem para dentro", log, farParent.Area.ToString());

            // popup maior que a area inteira: reduzido mantendo a razao
            var tooBig = WindowPlacement.PlacePopup(scr.Area, 0, 0, 1.0, 0, 0,
                scr.Area.W * 2, scr.Area.H * 2);
            // The request is 2W x 2H, the same ratio as the area, so the reduced rect's W/H must
            // match the area's ratio within 0.02; the (1.0 / 1.0) factor changes nothing.
            Check(Inside(tooBig.Area, scr.Area) && tooBig.Scale < 1.0
                  && Math.Abs(tooBig.Area.W / (double)tooBig.Area.H - (1.0 / 1.0) * scr.Area.W / (double)scr.Area.H) < 0.02,
                scr.Name + ": popup gigante e reduzido mantendo a razao", log, tooBig.Area.ToString());

            // --- tela cheia ---
            Check(WindowPlacement.WantsFullscreen("auto", scr.Area, scr.Area.W, scr.Area.H, false),
                scr.Name + ": auto - janela do tamanho da area abre cheia", log, "");
            // A null mode is passed here; the expectation is that 1920x1040 opens fullscreen
            // exactly when both sides reach FullscreenRatio times the area's sides.
            Check(WindowPlacement.WantsFullscreen(null, scr.Area, 1920, 1040, false)
                  == (1920 >= scr.Area.W * WindowPlacement.FullscreenRatio && 1040 >= scr.Area.H * WindowPlacement.FullscreenRatio),
                scr.Name + ": auto - 1920x1040 segue a regra de 90%", log, "");
            Check(!WindowPlacement.WantsFullscreen("auto", scr.Area, 800, 600, false),
                scr.Name + ": auto - formulario 800x600 nao abre cheio", log, "");
            Check(!WindowPlacement.WantsFullscreen("never", scr.Area, scr.Area.W, scr.Area.H, false),
                scr.Name + ": never - nunca", log, "");
            // Under "always" the decision still depends on size and owner: a 3/4-area window
            // without an owner is expected fullscreen, while a 484x408 modal with an owner is not.
            Check(WindowPlacement.WantsFullscreen("always", scr.Area, scr.Area.W * 3 / 4, scr.Area.H * 3 / 4, false)
                  && !WindowPlacement.WantsFullscreen("always", scr.Area, 484, 408, true),
                scr.Name + ": always - sem dono sim, modal pequeno nao", log, "");
            Check(!WindowPlacement.WantsFullscreen("always", scr.Area, 512, 533, false),
                scr.Name + ": always - formulario pequeno sem dono (MAX Key) abre no tamanho original", log, "");
            // A window the size of the area is expected fullscreen under "always" even when it has
            // an owner.
            Check(WindowPlacement.WantsFullscreen("always", scr.Area, scr.Area.W, scr.Area.H, true),
                scr.Name + ": always - janela grande com dono tambem", log, "");

            // tela cheia: cliente igual a area -> 1:1, no canto.
            int cw = scr.Area.W, ch = scr.Area.H;
            {
                var fr = FrameFor(scr.Dpi);
                // ch is changed by the difference between the bottom and top insets: on the 100%
                // screen, 1040 - 39 + 8 = 1009.
                ch = ch - fr.Top + fr.Bottom;
                // exato: janela do tamanho da area de tela cheia
                // 0,0: cliente = area -> 1:1, ocupa a area inteira
                var exact = WindowPlacement.FullscreenLayout(cw, ch, cw, ch);
                // With the content equal to the target size, the layout must be 1:1 at the origin.
                Check(exact.Scale == 1.0 && exact.Area == new PxRect(0, 0, cw, ch),
                    scr.Name + ": tela cheia com tamanhos iguais e 1:1", log, exact.ToString());
                // janela maior (1920x1200): reduz mantendo a razao
                var big = WindowPlacement.FullscreenLayout(cw, ch, 1920, 1200);
                // 1920x1200 must fit in the cw x ch target with its centre within 1 px of the
                // target's centre.
                Check(big.Scale <= 1.0 && Inside(big.Area, new PxRect(0, 0, cw, ch))
                      && Math.Abs(big.Area.X + big.Area.W / 2 - cw / 2) <= 1
                      && Math.Abs(big.Area.Y + big.Area.H / 2 - ch / 2) <= 1,
                    scr.Name + ": tela cheia reduz e centraliza", log, big.ToString());
                // janela menor (800x600): NAO amplia, fica 1:1 no centro
                var small = WindowPlacement.FullscreenLayout(cw, ch, 800, 600);
                // Smaller content is never enlarged: 800 wide on a 1920 target must sit at X =
                // (1920 - 800) / 2 = 560.
                Check(small.Scale == 1.0 && small.Area.W == 800
                      && Math.Abs(small.Area.X - (cw - 800) / 2) <= 1,
                    scr.Name + ": tela cheia nao amplia janela pequena (centraliza 1:1)", log, small.ToString());
            }

            // crescimento remoto: posicao do usuario fica, mas nao estoura a tela
            var usual = WindowPlacement.PlaceNormal(scr.Area, f, 800, 600, null, Array.Empty<PxRect>()).Outer;
            // Starts 900 px from the right edge and 700 px from the bottom, with the outer size an
            // 800x600 window would get.
            var pos = new PxRect(scr.Area.Right - 900, scr.Area.Bottom - 700, usual.W, usual.H);
            // Growing to 1500x1100 from this position would cross the area's edges, so the result
            // must be moved or clipped back inside.
            var grown = WindowPlacement.AfterRemoteResize(pos, new PxRect(pos.X, pos.Y, 1500, 1100), scr.Area);
            Check(Inside(grown, scr.Area), scr.Name + ": crescimento remoto fica dentro da area", log, grown.ToString());
            // crescimento pequeno: se ainda couber, a posicao fica
            var mild = WindowPlacement.AfterRemoteResize(pos,
                new PxRect(pos.X, pos.Y, pos.W + 10, pos.H + 10), scr.Area);
            // && binds tighter than ||, so the check passes when the position is unchanged, or
            // when the grown rect would not fit anyway; in that case no position is required.
            Check(mild.X == pos.X && mild.Y == pos.Y || !Inside(new PxRect(pos.X, pos.Y, pos.W + 10, pos.H + 10), scr.Area),
                scr.Name + ": crescimento que cabe nao move a janela", log, mild.ToString());
            // posicao do usuario (cabe mas fica deslocada) e preservada
            var free = new PxRect(scr.Area.Right - 200, scr.Area.Y + 50, 600, 500);
            // free starts 200 px from the right edge and is 600 wide; after growing by 20 px each
            // way, the returned X and Y must still equal the original ones.
            var kept = WindowPlacement.AfterRemoteResize(free, new PxRect(free.X, free.Y, 620, 520), scr.Area);
            Check(kept.X == free.X && kept.Y == free.Y,
                scr.Name + ": posicao escolhida pelo usuario respeitada", log, kept.ToString());
        }

        // cascata: desloca e reenquadra quando estoura.
        {
            var scr = screens[0];
            var f = FrameFor(scr.Dpi);
            var placed = new List<PxRect>();
            // Twelve 800x600 windows on the 100% screen, each placed against all the earlier ones.
            for (int i = 0; i < 12; i++)
            {
                var p = WindowPlacement.PlaceNormal(scr.Area, f, 800, 600, null, placed);
                Check(Inside(p.Outer, scr.Area), $"cascata #{i} dentro da area", log, p.Outer.ToString());
                // Only windows #1 to #7 must differ from all earlier rects; from #8 on, the
                // cascade may wrap back and repeat a position.
                if (i > 0 && i < 8)
                {
                    Check(placed.All(o => o != p.Outer), $"cascata #{i} nao cobre exatamente outra", log, p.Outer.ToString());
                }
                placed.Add(p.Outer);
            }
            // Written after the cascade block, so the totals cover every check from both the
            // per-screen loop and the cascade.
            log.WriteLine($"{_checks} verificacoes, {_failures} falhas");
            log.WriteLine(_failures == 0 ? "PLACEMENT ALL PASS" : "PLACEMENT FAILED");
        }

        // Overwrites any placement.log left in outDir by an earlier run.
        File.WriteAllText(Path.Combine(outDir, "placement.log"), log.ToString());
        return _failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Base insets of 8 and 39 px times the DPI factor, rounded with Math.Round, so midpoints go to
    /// the even integer.
    /// </summary>
    private static FrameInsets FrameFor(double dpi) => new(
        (int)Math.Round(8 * dpi), (int)Math.Round(39 * dpi),
        (int)Math.Round(8 * dpi), (int)Math.Round(8 * dpi));

    /// <summary>
    /// Uses WindowPlacement.Center itself, so the expected centre in the checks comes from the same
    /// code that places the windows.
    /// </summary>
    private static PxRect Center(PxRect around, int w, int h)
        => WindowPlacement.Center(around, w, h);

    /// <summary>
    /// Edges may touch the area's edges; a rect with zero or negative width or height always fails.
    /// </summary>
    private static bool Inside(PxRect r, PxRect area)
        => r.X >= area.X && r.Y >= area.Y && r.Right <= area.Right
           && r.Bottom <= area.Bottom && r.W > 0 && r.H > 0;

    /// <summary>
    /// Only failures are logged, with the check's description and a detail string; passing checks
    /// only increase the count.
    /// </summary>
    private static void Check(bool ok, string what, StringWriter log, string detail)
    {
        _checks++;
        if (!ok)
        {
            _failures++;
            log.WriteLine($"FAIL {what} ({detail})");
        }
    }

    /// <summary>
    /// Area is the simulated work area in pixels, which may have negative origins for a monitor on
    /// the left or above; Dpi is the scale factor, 1.0 meaning 100%.
    /// </summary>
    private sealed record Screen(string Name, PxRect Area, double Dpi);
}
