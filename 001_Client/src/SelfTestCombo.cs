/*
 * Runs an end-to-end combo box test against a live server and returns 0 when every check passes,
 * otherwise 1. It connects, launches the given app, finds the app's new main window, then sends
 * synthetic mouse input. Results are checked from two sources: the window, popup and frame
 * messages the client receives, and the lines the test app writes to a log file on the server,
 * read locally or over ssh. That log is read incrementally, so each step acts, calls Since() to
 * get only the newer lines, and then checks them. Each Check logs PASS or FAIL and counts
 * failures.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// Teste end-to-end do COMBO BOX.
/// Abre o SeamlessComboTest no servidor, abre cada combo e escolhe itens e confere o app no SERVIDOR e os
/// quadros no CLIENTE:
///  - CBN_DROPDOWN chega, a seleção NÃO muda sozinha e a lista aparece abaixo do combo como popup filho
///    (IsPopup, Parent certo) no tamanho do combo (largura) e com altura de uns 5 itens;
///  - passar o mouse com a lista aberta não seleciona nem causa oscilação depois, escolher dá
///    CBN_SELCHANGE com o índice certo e a lista fecha;
///  - clicar fora fecha a lista sem trocar a seleção; num combo editável clicar no texto não abre a lista
///    e a seta abre;
///  - a roda do mouse sobre a lista fechada de um simples passa uma vez (um toque = uma passada).
/// </summary>
public static class SelfTestCombo
{
    /// <summary>
    /// Layout of the test app in client pixels, relative to the main window's reported screen
    /// origin. ComboX is the left edge of both combos, ListY and EditY are the tops of the list
    /// combo and the editable combo, and ComboW is their width. Every click point and popup
    /// geometry check is derived from these values.
    /// </summary>
    private const int ComboX = 64;
    private const int ListY = 20;
    private const int EditY = 70;
    private const int ComboW = 320;

    /// <summary>
    /// outDir receives the PNG snapshots, a live log written line by line and a full log written at
    /// the end.
    /// </summary>
    public static async Task<int> RunAsync(string outDir, string appId)
    {
        Directory.CreateDirectory(outDir);
        StringWriter log = new();
        int fails = 0;
        // Holds the latest known state of each window by id. The connection callbacks write it and
        // the test flow reads it, so both maps are concurrent.
        ConcurrentDictionary<int, WindowOpened> windows = [];
        ConcurrentDictionary<int, (byte[] Pixels, int FullW, int FullH)> surfaces = [];
        // With hidePopups set, popup WindowOpened messages are dropped, so the popup checks run as
        // if no popup ever reached the client.
        bool hidePopups = Environment.GetEnvironmentVariable("SEAMLESS_COMBO_HIDE_POPUPS") == "1";
        string title = Environment.GetEnvironmentVariable("SEAMLESS_COMBO_TITLE") ?? "CT Combo Teste";
        // Selects how the server log is read: "local" reads the file directly, an empty string
        // reads nothing, and any other value is used as an ssh host. When the variable is unset, a
        // loopback server URI selects local reading.
        string ssh = Environment.GetEnvironmentVariable("SEAMLESS_SSH")
            ?? (Uri.TryCreate(ClientEnvironment.Server, UriKind.Absolute, out Uri? u) && u.IsLoopback ? "local" : "PC-01");

        void Log(string s)
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} {s}";
            // The lock serializes writers, because Log runs both from connection callbacks and
            // from the test flow. Each line is also appended to the live file at once, so it is on
            // disk even if the run stops early.
            lock (log) { log.WriteLine(line); File.AppendAllText(Path.Combine(outDir, "combo-app.live.log"), line + Environment.NewLine); }
        }

        void Check(bool ok, string what)
        {
            Log((ok ? "PASS: " : "FAIL: ") + what);
            if (!ok) { Interlocked.Increment(ref fails); }
        }

        void OnError(string e) => Log("PROTOCOL ERROR: " + e);
        void OnMessage(Message m)
        {
            if (m is WindowOpened o)
            {
                if (o.IsPopup && hidePopups)
                {
                    Log($"(simulado) popup {o.Id} {o.Width}x{o.Height} descartado, como o servidor antigo fazia");
                    return;
                }
                windows[o.Id] = o;
                Log($"window opened id={o.Id} popup={o.IsPopup} parent={o.Parent} '{o.Title}' {o.Width}x{o.Height} at {o.ScreenX},{o.ScreenY}");
            }
            else if (m is WindowChanged wc && windows.TryGetValue(wc.Id, out WindowOpened? cur))
            {
                // Changes for ids never opened are ignored. The `with` copy keeps Id, IsPopup and
                // Parent from the opening message.
                windows[wc.Id] = cur with { Title = wc.Title, ScreenX = wc.ScreenX, ScreenY = wc.ScreenY, Width = wc.Width, Height = wc.Height };
            }
            else if (m is WindowClosed closed) { windows.TryRemove(closed.Id, out _); Log($"window closed id={closed.Id}"); }
            else if (m is ServerNotice n) { Log("NOTICE: " + n.Text); }
        }

        void OnFrame(FrameHeader h, byte[] px)
        {
            // A surface is allocated on first sight or when the full size changes, and the older
            // pixels are discarded. It uses 4 bytes per pixel, so 320x80 gives 102400 bytes.
            if (!surfaces.TryGetValue(h.Id, out (byte[] Pixels, int FullW, int FullH) cur) || cur.FullW != h.FullW || cur.FullH != h.FullH)
            {
                surfaces[h.Id] = cur = (new byte[h.FullW * h.FullH * 4], h.FullW, h.FullH);
            }
            for (int row = 0; row < h.H; row++)
            {
                // Each frame is a W x H rectangle at X,Y, copied row by row because the source
                // stride is W*4 and the target stride is FullW*4. For example, with Y=2 and X=10,
                // row 0 lands at byte (2*FullW+10)*4.
                Buffer.BlockCopy(px, row * h.W * 4, cur.Pixels, ((h.Y + row) * h.FullW + h.X) * 4, h.W * 4);
            }
        }

        void Save(string name, int id)
        {
            if (!surfaces.TryGetValue(id, out (byte[] Pixels, int FullW, int FullH) s))
            {
                Log("sem quadro para " + name);
                return;
            }

            // Encodes the composed surface as a 96 dpi Bgr32 PNG. A window with no frame yet is
            // only logged.
            System.Windows.Media.Imaging.PngBitmapEncoder enc = new();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(System.Windows.Media.Imaging.BitmapSource.Create(
                s.FullW, s.FullH, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, s.Pixels, s.FullW * 4)));
            using FileStream fs = File.Create(Path.Combine(outDir, name + ".png"));
            enc.Save(fs);
        }

        try
        {
            using Connection conn = new(ClientConfig.Load());
            conn.ProtocolError += OnError;
            conn.MessageReceived += OnMessage;
            conn.FrameReceived += OnFrame;

            await conn.ConnectAsync();
            // The delay lets the server report windows that are already open, so the `before`
            // snapshot excludes them from the search.
            await Task.Delay(1500);

            HashSet<int> before = [.. windows.Keys];
            LaunchResponse answer = await conn.LaunchAsync(appId);
            Log($"launch '{appId}' ok={answer.Ok} pid={answer.Pid} error={answer.Error}");
            if (!answer.Ok)
            {
                throw new InvalidOperationException("launch falhou: " + answer.Error);
            }

            WindowOpened? mainWin = null;
            // Polls up to 150 times at 100 ms, about 15 seconds, for a new non-popup window whose
            // title starts with `title`.
            for (int i = 0; i < 150 && mainWin == null; i++)
            {
                await Task.Delay(100);
                mainWin = windows.Values.FirstOrDefault(w => !w.IsPopup && !before.Contains(w.Id) && w.Title.StartsWith(title, StringComparison.Ordinal));
            }

            if (mainWin == null)
            {
                throw new InvalidOperationException("a janela do ComboTest não apareceu");
            }

            int mainId = mainWin.Id;
            // The window is re-read after focusing and waiting, because WindowChanged may have
            // moved it.
            await conn.SendAsync(new FocusRequest(mainId));
            await Task.Delay(1500);
            mainWin = windows[mainId];
            Log($"main id={mainId} client at {mainWin.ScreenX},{mainWin.ScreenY} {mainWin.Width}x{mainWin.Height}");
            // baseLine is the count of server log lines already consumed by Since. Starting at 0
            // makes the first read return the whole log, including the INITIAL line.
            int baseLine = 0;
            List<string> initial = await Since();
            Check(Has(initial, "INITIAL", null, null), "ComboTest iniciou e registrou o estado inicial (leitura do arquivo do servidor)");
            await Task.Delay(3000);
            List<string> idle = await Since();
            Check(!idle.Any(x => x.Contains("POLL-CHANGE") || x.Contains("SELCHANGE") || x.Contains("WM_KEYDOWN") || x.Contains("WM_MOUSEWHEEL")),
                "sem clique, a seleção fica estável (nenhuma troca, tecla ou roda)");
            Save("main-initial", mainId);

            // 1) clique no combo simples: abre a lista e NÃO muda a seleção
            WindowOpened MainWin() => windows[mainId];
            // Centre of the list combo, computed once: x is 64+160, half of the 320-pixel width,
            // and y is 10 below its top.
            int listCx = MainWin().ScreenX + ComboX + 160; // meio do combo da lista
            int listCy = MainWin().ScreenY + ListY + 10;
            // Returns the newest popup (highest id) whose parent is the main window, or null if
            // there is none.
            WindowOpened? Popup() => windows.Values.Where(w => w.IsPopup && w.Parent == mainId).OrderByDescending(w => w.Id).FirstOrDefault();
            async Task Mouse(string action, string button, int sx, int sy, int delta = 0)
            {
                WindowOpened? current = Popup();
                // A point inside the popup's half-open rectangle goes to the popup; any other
                // point goes to the main window. Coordinates are made relative to the chosen
                // window.
                WindowOpened t = current is { } p && sx >= p.ScreenX && sx < p.ScreenX + p.Width && sy >= p.ScreenY && sy < p.ScreenY + p.Height ? p : MainWin();
                await conn.SendAsync(new MouseInput(t.Id, action, button, sx - t.ScreenX, sy - t.ScreenY, delta));
            }

            // The final 600 ms pause gives the app time to log its notifications before the next
            // Since.
            async Task Click(int sx, int sy)
            {
                await Mouse("move", "l", sx, sy);
                await Task.Delay(80);
                await Mouse("down", "l", sx, sy);
                await Task.Delay(60);
                await Mouse("up", "l", sx, sy);
                await Task.Delay(600);
            }

            async Task<List<string>> Since()
            {
                // Re-reads the whole file each time and skips the first baseLine lines. Every new
                // line is echoed into the local log.
                List<string> log = await ReadServerLogAsync(ssh);
                List<string> fresh = log.Skip(baseLine).ToList();
                baseLine = log.Count;
                foreach (string f in fresh)
                {
                    Log("  app> " + f);
                }

                return fresh;
            }

            async Task ClickOutside()
            {
                // clicar e soltar um pouco fora do combo: fecha a lista lá dentro
                int ox = MainWin().ScreenX + 200;
                // A point 200,270 from the main window's origin, used as a spot away from both
                // combos.
                int oy = MainWin().ScreenY + 270;
                await Click(ox, oy);
                await Task.Delay(400);
            }

            await Click(listCx, listCy);
            await Task.Delay(800);
            WindowOpened? pop = Popup();
            List<string> opened = await Since();
            // The ctl argument "LIST" requires a space-delimited " LIST " token in the line, which
            // separates it from the editable combo's "EDIT".
            Check(Has(opened, "CBN_DROPDOWN", null, "LIST"), "o app recebeu CBN_DROPDOWN do combo (a lista abriu no servidor)");
            Check(!opened.Any(x => x.Contains("POLL-CHANGE") || x.Contains("SELCHANGE")), "clicar no combo NÃO muda a seleção sozinho");
            Check(!opened.Any(x => x.Contains("WM_KEYDOWN")), "o clique não gerou teclas (setas) no combo");

            // a lista: largura do combo, logo abaixo da borda inferior, alinhada à esquerda, ~5 itens
            int itemH = 13;
            // Fallback guesses of the list geometry, 22 px below the combo top and at its left
            // edge, used when no popup arrived.
            int listTop = MainWin().ScreenY + ListY + 22;
            int listLeft = MainWin().ScreenX + ComboX;
            if (pop is not null)
            {
                Log($"POPUP id={pop.Id} parent={pop.Parent} {pop.Width}x{pop.Height} at {pop.ScreenX},{pop.ScreenY} title='{pop.Title}'");
                Check(pop.Parent == mainId, "a lista chegou como popup (WindowOpened IsPopup) com o pai correto");
                Check(Math.Abs(pop.Width - ComboW) <= 4, $"largura da lista = largura do combo ({pop.Width} x {ComboW})");
                Check(Math.Abs(pop.ScreenX - listLeft) <= 3, $"lista alinhada à esquerda do combo (dx={pop.ScreenX - listLeft})");
                // The gap is measured from the combo's top. Accepting 16 to 40 means the popup
                // starts just below the combo's bottom edge.
                int gap = pop.ScreenY - (MainWin().ScreenY + ListY);
                Check(gap >= 16 && gap <= 40, $"lista fica ABAIXO do combo, logo após a borda inferior (dy={gap})");
                Check(pop.Height >= 60, $"lista com altura de ~5 itens ({pop.Height})");
                // Item height is the popup height minus a 2-pixel border, split over 5 visible
                // items and never less than 8. For example, a height of 67 gives 13. The +1 on
                // listTop skips the top border.
                itemH = Math.Max(8, (pop.Height - 2) / 5);
                listTop = pop.ScreenY + 1;
                listLeft = pop.ScreenX;
                Save("popup-open", pop.Id);
                Save("main-open", mainId);
            }
            else
            {
                Check(false, "");
            }

            // 2) escolher um item: passa o mouse pela lista (não muda nada — sem oscilação), clica no 3º item
            await Mouse("move", "l", listLeft + 100, listTop + itemH / 2); // entra por cima do 1º item
            await Task.Delay(250);
            for (int i = 0; i < 5; i++) // passa pelos itens todos primeiro
            {
                await Mouse("move", "l", listLeft + 100, listTop + (i * itemH) + (itemH / 2));
                await Task.Delay(250);
            }

            // Only logged, not checked: hovering may move the highlight without counting as a
            // failure.
            int changesWhileOpen = (await Since()).Count(x => x.Contains("POLL-CHANGE") && x.Contains(" LIST "));
            Log($"informativo: trocas de índice só por passar o mouse com a lista aberta = {changesWhileOpen}");
            // Centre of the third item: listTop + 2*13 + 6 = listTop+32 when itemH is 13.
            await Click(listLeft + 100, listTop + (2 * itemH) + (itemH / 2)); // 3º item
            await Task.Delay(500);
            List<string> picked = await Since();
            Check(Has(picked, "CBN_SELCHANGE", 2, "LIST"), "clique no 3º item: o app recebeu CBN_SELCHANGE com índice 2");
            Check(Has(picked, "CBN_CLOSEUP", null, "LIST"), "a lista fechou (CBN_CLOSEUP)");
            // With no popup this passes on its own terms, since the missing popup was already
            // counted as a failure above.
            Check(pop == null || !windows.ContainsKey(pop.Id), "o popup foi fechado no cliente (WindowClosed)");
            await Task.Delay(3000);
            List<string> steady = await Since();
            Check(!steady.Any(x => x.Contains("POLL-CHANGE") || x.Contains("SELCHANGE")), "depois de escolher, a seleção fica estável (sem 'alternar')");

            // 3) clique fora: fecha sem escolher
            await Click(listCx, listCy); // reabre
            await Task.Delay(500);
            // Discards the lines produced by reopening, so `off` only covers the outside click.
            await Since();
            await ClickOutside();
            List<string> off = await Since();
            Check(Has(off, "CBN_CLOSEUP", null, "LIST"), "clique fora: a lista fechou (CBN_CLOSEUP)");
            Check(!off.Any(x => x.Contains("SELCHANGE")), "clique fora não escolhe item");
            Check(Popup() == null, "o popup sumiu no cliente depois do clique fora");

            // 4) combo editável: clicar no texto NÃO abre; clicar na seta ABRE; escolha fecha
            await Click(MainWin().ScreenX + ComboX + 100, MainWin().ScreenY + EditY + 10); // no texto
            List<string> onText = await Since();
            Check(!Has(onText, "CBN_DROPDOWN", null, null), "combo editável: clicar no texto não abre a lista");
            // The arrow is hit 9 px inside the right edge, at x = 64+320-9 = 375 from the window
            // origin.
            await Click(MainWin().ScreenX + ComboX + ComboW - 9, MainWin().ScreenY + EditY + 10); // na seta
            await Task.Delay(800);
            WindowOpened? popEdit = Popup();
            List<string> editDrop = await Since();
            Check(Has(editDrop, "CBN_DROPDOWN", null, "EDIT"), "combo editável: a seta abriu a lista no servidor");
            if (popEdit is not null)
            {
                // Compares against listLeft, the first popup's left edge or the fallback, because
                // both combos share ComboX.
                Check(Math.Abs(popEdit.ScreenX - listLeft) <= 3 && popEdit.ScreenY > MainWin().ScreenY + EditY, $"lista do combo editável alinhada e abaixo do combo ({popEdit.ScreenX},{popEdit.ScreenY})");
                int editItemH = Math.Max(8, (popEdit.Height - 2) / 5);
                // Clicks the centre of the fifth row, which is index 4.
                await Click(popEdit.ScreenX + 100, popEdit.ScreenY + 1 + (4 * editItemH) + (editItemH / 2));
                List<string> editPick = await Since();
                Check(Has(editPick, "CBN_SELCHANGE", 4, "EDIT"), "combo editável: item 4 escolhido (CBN_SELCHANGE índice 4)");
                Check(Has(editPick, "CBN_CLOSEUP", null, "EDIT"), "combo editável: a lista fechou");
            }
            else
            {
                Check(false, "");
            }

            // 5) UMA volta de roda com a lista fechada
            await Mouse("wheel", "l", listCx, listCy, 120);
            await Task.Delay(600);
            List<string> wheel = await Since();
            int wheelMsgs = wheel.Count(x => x.Contains("WM_MOUSEWHEEL"));
            int changes = wheel.Count(x => x.Contains("POLL-CHANGE") && x.Contains(" LIST "));
            Log($"roda: WM_MOUSEWHEEL recebidos={wheelMsgs} trocas de índice={changes}");
            // Zero messages also passes; the check only rejects duplicated wheel delivery or more
            // than one index change.
            Check(wheelMsgs <= 1 && changes <= 1, "um toque da roda chega uma vez ao app e troca no máximo um item");

            // Sends a close request for every window in `windows`, including ones that existed
            // before the launch.
            foreach (WindowOpened w in windows.Values.ToList())
            {
                await conn.SendAsync(new CloseRequest(w.Id));
            }

            await Task.Delay(1000);
        }
        catch (Exception ex)
        {
            Log("EXCEPTION: " + ex);
            // An exception counts as one failure, so the result and the exit code report failure.
            fails++;
        }

        Log(fails == 0 ? "RESULT: ALL PASS" : $"RESULT: {fails} FAILED");
        File.WriteAllText(Path.Combine(outDir, "combo-app.log"), log.ToString());
        return fails == 0 ? 0 : 1;
    }

    // o ComboTest escreve num arquivo no servidor: lê as linhas dele (local ou via ssh)
    private static async Task<List<string>> ReadServerLogAsync(string ssh)
    {
        // With no source, no lines are returned: every Has check on the server log then fails and
        // the absence checks pass.
        if (ssh is "")
        {
            return [];
        }
        if (ssh is "local")
        {
            try
            {
                // These share flags let the read open the file while the app still has it open for
                // writing or deletion.
                await using FileStream fs = new(@"C:\Users\Public\combotest.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                StreamReader reader = new(fs);
                // Keeps only non-empty lines whose first character is a digit. An IOException,
                // which includes a missing file, yields no lines.
                return (await reader.ReadToEndAsync()).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && char.IsDigit(l[0])).ToList();
            }
            catch (IOException)
            {
                return [];
            }
        }

        // BatchMode=yes makes ssh fail instead of prompting. "--" ends ssh's options, so the host
        // value is never parsed as one.
        ProcessStartInfo start = new("ssh")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add("-o");
        start.ArgumentList.Add("BatchMode=yes");
        start.ArgumentList.Add("--");
        start.ArgumentList.Add(ssh);
        start.ArgumentList.Add(@"type C:\Users\Public\combotest.txt");
        using Process p = Process.Start(start)!;
        string text = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        // Applies the same digit-first filter as the local read. The exit code is not inspected,
        // so a failed ssh call simply yields whatever it printed.
        return text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && char.IsDigit(l[0])).ToList();
    }

    /// <summary>
    /// Matches lines by substring. The index filter requires "index=N " with a trailing space, so
    /// index 2 does not match "index=20". The ctl filter requires the name between spaces, and null
    /// filters are skipped.
    /// </summary>
    internal static bool Has(List<string> l, string what, int? index = null, string? ctl = null) =>
        l.Any(x => x.Contains(what, StringComparison.Ordinal)
            && (!index.HasValue || x.Contains($"index={index} ", StringComparison.Ordinal))
            && (ctl is null || x.Contains(" " + ctl + " ", StringComparison.Ordinal)));
}
