/*
 * Answers the server's printing requests on this PC and replays its jobs here, keeping two shared
 * caches in step. Settings the user picks in the print or properties dialog pass through Remember
 * into s_chosen, and BaseDevMode, ResolveDevMode and MergeOnto lay each job's DEVMODE over them.
 * Caps answers sit in s_caps, served by QueryCapsCached and refreshed on a background task. A
 * background thread started with the class clears both caches when the per-user printer
 * preferences in the registry change. Jobs go through PrintJob or PrintRaw, which take a named
 * mutex per printer before PrintJobCore plays the metafile or PrintRawCore streams the bytes to
 * the spooler.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Seamless.Core;
namespace Seamless.Client;
/// Local printing for the server: shows the print dialog and the printer properties on
/// this PC, reports its printers and their capabilities, and replays every job on this
/// PC's printer with the settings the user chose for it.
///
/// Everything goes through the winspool printer driver and GDI: the job arrives as an
/// enhanced metafile (or as raw printer data) and is played record by record on a printer
/// device context built from the user's own driver settings.
public static class PrintService
{
    /// Testing mode: set this to write the replayed EMF here instead of sending it to the printer.
    public static string? OutputOverride { get; set; }

    /// <summary>
    /// Print dialog flag bits. Only the bits in FlagMask go back to the server in the dialog
    /// result, so the returned flags report selection, page numbers, collate, print to file and
    /// current page, and never input-only bits such as PD_RETURNDEFAULT.
    /// </summary>
    private const uint PD_SELECTION = 0x00000001;
    private const uint PD_PAGENUMS = 0x00000002;
    private const uint PD_COLLATE = 0x00000010;
    private const uint PD_PRINTTOFILE = 0x00000020;
    private const uint PD_RETURNDC = 0x00000100;
    private const uint PD_RETURNDEFAULT = 0x00000400;
    private const uint PD_CURRENTPAGE = 0x00400000;
    private const uint FlagMask = PD_SELECTION | PD_PAGENUMS | PD_COLLATE | PD_PRINTTOFILE
        | PD_CURRENTPAGE;
    /// <summary>
    /// Indexes for GetDeviceCaps. The dpi pair turns pixels into physical length, HORZRES/VERTRES
    /// give the printable area in pixels, and the PHYSICAL values give the whole sheet and the
    /// unprintable left and top margins, all in device pixels.
    /// </summary>
    private const int LOGPIXELSX = 88;
    private const int LOGPIXELSY = 90;
    private const int HORZRES = 8;
    private const int VERTRES = 10;
    private const int PHYSICALWIDTH = 110;
    private const int PHYSICALHEIGHT = 111;
    private const int PHYSICALOFFSETX = 112;
    private const int PHYSICALOFFSETY = 113;
    /// <summary>
    /// EMF record types checked during replay. Comments carry the page-end and geometry markers,
    /// and the end-of-file record is never played, because the page logic decides when pages close.
    /// </summary>
    private const int EMR_GDICOMMENT = 70;
    private const int EMR_EOF = 14;
    /// The print dialog flags the server application may ask for here.
    private const uint ExFlags = 0x00FC04BF;
    /// <summary>
    /// Mode bits and return value for DocumentPropertiesW: IN_BUFFER merges a given DEVMODE,
    /// IN_PROMPT shows the driver's dialog, OUT_BUFFER writes the result, and IDOK means the call
    /// succeeded or the user pressed OK.
    /// </summary>
    private const int DM_IN_BUFFER = 8;
    private const int DM_IN_PROMPT = 4;
    private const int DM_OUT_BUFFER = 2;
    private const int IDOK = 1;
    /// EMR_GDICOMMENT: how each application marks, in its own metafile, where one page ends.
    private static readonly byte[] PageEndMarker = "SPPENDPG"u8.ToArray();
    /// EMR_GDICOMMENT: the page settings the application changed in the middle of a job.
    private static readonly byte[] PageGeometryMarker = "SPPGEOM1"u8.ToArray();
    /// GDI record types that draw; a page is opened before the first of these.
    private static readonly HashSet<int> DrawingRecords = new()
    {
        2,   // EMR_POLYBEZIER
        3,   // EMR_POLYGON
        4,   // EMR_POLYLINE
        5,   // EMR_POLYBEZIERTO
        6,   // EMR_POLYLINETO
        7,   // EMR_POLYPOLYLINE
        8,   // EMR_POLYPOLYGON
        15,  // EMR_SETPIXELV
        41,  // EMR_ANGLEARC
        42,  // EMR_ELLIPSE
        43,  // EMR_RECTANGLE
        44,  // EMR_ROUNDRECT
        45,  // EMR_ARC
        46,  // EMR_CHORD
        47,  // EMR_PIE
        53,  // EMR_EXTFLOODFILL
        54,  // EMR_LINETO
        55,  // EMR_ARCTO
        56,  // EMR_POLYDRAW
        62,  // EMR_FILLPATH
        63,  // EMR_STROKEANDFILLPATH
        64,  // EMR_STROKEPATH
        71,  // EMR_FILLRGN
        72,  // EMR_FRAMERGN
        73,  // EMR_INVERTRGN
        74,  // EMR_PAINTRGN
        76,  // EMR_BITBLT
        77,  // EMR_STRETCHBLT
        78,  // EMR_MASKBLT
        79,  // EMR_PLGBLT
        80,  // EMR_SETDIBITSTODEVICE
        81,  // EMR_STRETCHDIBITS
        83,  // EMR_EXTTEXTOUTA
        84,  // EMR_EXTTEXTOUTW
        85,  // EMR_POLYBEZIER16
        86,  // EMR_POLYGON16
        87,  // EMR_POLYLINE16
        88,  // EMR_POLYBEZIERTO16
        89,  // EMR_POLYLINETO16
        90,  // EMR_POLYPOLYLINE16
        91,  // EMR_POLYPOLYGON16
        92,  // EMR_POLYDRAW16
        96,  // EMR_POLYTEXTOUTA
        97,  // EMR_POLYTEXTOUTW
        108, // EMR_SMALLTEXTOUT
        114, // EMR_ALPHABLEND
        116, // EMR_TRANSPARENTBLT
        118, // EMR_GRADIENTFILL
    };

    /// One copy of the driver's settings per printer, remembered from the last the user
    /// chose in the properties dialog of this machine. They are the base for every job on
    /// this machine: the job's DEVMODE only carries the settings the application changed.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> s_chosen
        = new(StringComparer.OrdinalIgnoreCase);
    /// Printer caps are kept per printer and refreshed in the background when an answer
    /// finds them older than a few seconds, so an answer never waits for the spooler.
    private static readonly
        System.Collections.Concurrent.ConcurrentDictionary<string,
            (long At, int[] Caps, Seamless.Core.PrinterCapsResult Result)> s_caps
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Printers whose background caps refresh is in flight. TryAdd on this set lets only one
    /// refresh run per printer at a time, and the task removes its entry when it ends, whether it
    /// succeeded or not. The byte value is never read.
    /// </summary>
    private static readonly
        System.Collections.Concurrent.ConcurrentDictionary<string, byte> s_capsRefreshing
        = new(StringComparer.OrdinalIgnoreCase);
    /// The spooler sends no change notification when its printer preferences change: this
    /// thread waits on HKCU\Printers and drops the remembered settings and caps when they do.
    private static readonly Thread? s_preferencesWatcher = StartPreferencesWatcher();

    /// <summary>
    /// With async true the call returns at once and the event is signalled on the next change under
    /// the key. Each registration fires once, so the watcher loop registers again after every wait.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("advapi32.dll")]
    private static extern int RegNotifyChangeKeyValue(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle key, bool subtree,
        uint filter, Microsoft.Win32.SafeHandles.SafeWaitHandle evt, bool @async);
    /// <summary>
    /// Called twice per list cap: with a null output buffer it returns the number of entries, then
    /// with a buffer it fills them. The DEVMODE pointer makes the answers follow the given
    /// settings.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern int DeviceCapabilitiesW(string device, string? port, ushort capability, IntPtr output, IntPtr devmode);
    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    private static extern int PrintDlgExW(ref PRINTDLGEX pd);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinterW(IntPtr hPrinter, int level, ref DOC_INFO_1 di);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr buf, int cb, out int written);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool AbortPrinter(IntPtr hPrinter);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDCW(string driver, string device, string? output, IntPtr devmode);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocW(IntPtr hdc, ref DOCINFO di);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateICW(string driver, string device, string? output, IntPtr devmode);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ResetDCW(IntPtr hdc, IntPtr devmode);
    [DllImport("gdi32.dll")]
    private static extern int EndDoc(IntPtr hdc);
    [DllImport("gdi32.dll")]
    private static extern int AbortDoc(IntPtr hdc);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StartPage(IntPtr hdc);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndPage(IntPtr hdc);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int index);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetEnhMetaFileW(string path);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteEnhMetaFile(IntPtr hemf);
    /// <summary>
    /// Calls the callback once per record in file order. The rectangle is where the metafile's
    /// frame is mapped on the device, and a callback that returns 0 stops the enumeration early.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool EnumEnhMetaFile(IntPtr hdc, IntPtr hemf, EnhMetaFileProc proc, IntPtr data, ref RECT rect);
    [DllImport("gdi32.dll")]
    private static extern bool PlayEnhMetaFileRecord(IntPtr hdc, IntPtr handleTable, IntPtr @record, uint handles);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr h);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr h);
    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(IntPtr h);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr h);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern bool GetDefaultPrinterW([Out] char[] buffer, ref int size);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv")]
    private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool PrinterProperties(IntPtr hwnd, IntPtr hPrinter);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern int DocumentPropertiesW(IntPtr hwnd, IntPtr hPrinter, string device, IntPtr devModeOut, IntPtr devModeIn, int mode);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetPrinterW(IntPtr printer, int level, IntPtr info, int command);

    /// <summary>
    /// Starts the thread that watches HKCU\Printers. It is a background thread, so it never keeps
    /// the process alive, and it is started once, by the static initializer of
    /// s_preferencesWatcher.
    /// </summary>
    private static Thread? StartPreferencesWatcher()
    {
        var t = new Thread(() =>
        {
            const uint NOTIFY_NAME_ATTRIBUTES_CHANGED = 0x00000004;
            try
            {
                // CreateSubKey opens the key or creates it when it is missing, so the watcher can
                // be registered even for a user who has never set printer preferences.
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Printers");
                using var evt = new AutoResetEvent(false);
                while (true)
                {
                    // A non-zero status ends the thread without a log line. From then on, changes
                    // made in Windows no longer clear the caches.
                    if (RegNotifyChangeKeyValue(key.Handle, subtree: true,
                        NOTIFY_NAME_ATTRIBUTES_CHANGED, evt.SafeWaitHandle, async: true) != 0)
                        return;
                    evt.WaitOne();
                    // When nothing is cached there is nothing to drop. Skipping the clear also
                    // keeps the log free of a line for each unrelated change.
                    if (s_chosen.IsEmpty && s_caps.IsEmpty) continue;
                    // Both caches go. The remembered settings would hide the new preferences in
                    // BaseDevMode, and the cached caps answers were computed from the old
                    // settings.
                    s_chosen.Clear();
                    s_caps.Clear();
                    ClientLog.Info("Print", "Printing preferences changed in Windows: " +
                        "the settings chosen in this run were dropped, the new preferences apply");
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example one from opening the key, stops the watching.
                // Printing keeps working with whatever is cached.
                ClientLog.Warn("Print", "Printing preferences are not watched", ex);
            }
        })
        { IsBackground = true, Name = "Printing preferences" };
        t.Start();
        return t;
    }
    /// Keeps a copy of the driver's settings for the printer they were chosen for, and
    /// forgets its cached caps.
    private static void Remember(string printer, byte[]? devmode)
    {
        // Reading the field makes the runtime run the static initializers first. The preferences
        // watcher is then running before any settings are remembered, so it can clear them later.
        _ = s_preferencesWatcher;
        // A DEVMODE is stored only if it is long enough to hold the public fields through
        // dmCollate (offset 100, two bytes) and names a device. Either way the printer's caps
        // entry is dropped, so the next caps query reflects the new choice.
        if (!string.IsNullOrEmpty(printer)
            && devmode is { Length: >= 102 }
            && DeviceNameOf(devmode).Length > 0)
            s_chosen[printer] = devmode;
        s_caps.TryRemove(printer, out _);
    }

    /// The printer's own settings: those chosen in this run, or else the driver's defaults.
    private static byte[]? BaseDevMode(string printer)
        => s_chosen.TryGetValue(printer, out var own) ? (byte[])own.Clone() : GetDefaultDevMode(printer);
    /// <summary>
    /// Reads dmDeviceName, the first 64 bytes (32 UTF-16 characters) of the DEVMODE, and cuts it at
    /// the first NUL. A name that fills all 32 characters has no NUL and is returned whole.
    /// </summary>
    private static string DeviceNameOf(byte[] devmode)
    {
        var nul = System.Text.Encoding.Unicode.GetString(
            devmode, 0, Math.Min(64, devmode.Length)).IndexOf('\0');
        return nul < 0
            ? System.Text.Encoding.Unicode.GetString(devmode, 0, Math.Min(64, devmode.Length))
            : System.Text.Encoding.Unicode.GetString(devmode, 0, Math.Min(64, devmode.Length)).Substring(0, nul);
    }
    /// The job's DeviceName belongs to this printer, loosely: the spooler stores the name
    /// possibly truncated to 31 characters.
    private static bool BelongsTo(byte[] devmode, string printer)
    {
        // Example: a job naming the 31-character head of a 40-character printer name belongs to
        // it, because the name is a prefix and at least 31 long. A job naming 'Laser' does not
        // belong to printer 'Laser 2': the short name is a prefix, but not the whole name.
        var name = DeviceNameOf(devmode);
        return name.Length > 0
            && printer.StartsWith(name, StringComparison.OrdinalIgnoreCase)
            && (name.Length == printer.Length || name.Length >= 31);
    }
    /// <summary>
    /// Copies bytes into a new movable, zero-filled global block and returns the handle, not the
    /// pointer, because the print dialog takes its DEVMODE as an HGLOBAL. The caller owns the block
    /// and frees it with GlobalFree.
    /// </summary>
    private static IntPtr ToGlobal(byte[] data)
    {
        var h = GlobalAlloc(0x0002 | 0x0040, (nuint)data.Length); // GMEM_MOVEABLE|GMEM_ZEROINIT
        var p = GlobalLock(h);
        Marshal.Copy(data, 0, p, data.Length);
        GlobalUnlock(h);
        return h;
    }
    /// <summary>
    /// Copies a global block into a managed array. A zero handle gives null, and the length comes
    /// from GlobalSize, the size of the block itself.
    /// </summary>
    private static byte[]? FromGlobal(IntPtr g)
    {
        if (g == IntPtr.Zero) return null;
        var size = (int)GlobalSize(g);
        var p = GlobalLock(g);
        try { var d = new byte[size]; Marshal.Copy(p, d, 0, size); return d; }
        finally { GlobalUnlock(g); }
    }

    /// <summary>
    /// Reads the printer name from a DEVNAMES block. A zero handle gives an empty name, which
    /// Remember then refuses to store.
    /// </summary>
    private static string DeviceNameFrom(IntPtr hDevNames)
    {
        if (hDevNames == IntPtr.Zero) return "";
        var p = GlobalLock(hDevNames);
        try
        {
            // DEVNAMES: wDriverOffset, wDeviceOffset (UTF-16 character offsets), ...
            var dev = Marshal.ReadInt16(p, 2);
            // The offset counts UTF-16 characters from the start of the block, hence the doubling
            // to bytes: an offset of 20 points 40 bytes in.
            return Marshal.PtrToStringUni(p + dev * 2) ?? "";
        }
        finally { GlobalUnlock(hDevNames); }
    }

    /// <summary>
    /// Shows the system print dialog for a request from the server and returns what the user chose.
    /// The request's flags are reduced to those this PC honours, and the starting settings are
    /// built from the job's DEVMODE and this printer's own. The chosen settings are remembered for
    /// the printer the user picked before the dialog's global blocks are freed.
    /// </summary>
    public static PrintDialogResult ShowDialog(PrintDialogRequest req, IntPtr owner)
    {
        // Only bits inside ExFlags reach the dialog; everything else is dropped.
        var flags = (uint)(req.Flags & (int)ExFlags);
        // The log line appears only for dropped bits other than PD_RETURNDC and 0x200, so a
        // request carrying just those two is reduced silently.
        if ((req.Flags & ~(int)ExFlags & ~(int)PD_RETURNDC & ~0x200) != 0)
            ClientLog.Info("Print", $"Print dialog flags 0x{req.Flags:X} reduced to 0x{flags:X} " +
                "(hooks, templates and the setup mode of the server application do not apply here)");
        // Room for a single page range, two 32-bit page numbers. One 64-bit write zeroes both, so
        // an unanswered range reads as 0 to 0.
        var rangesPtr = Marshal.AllocHGlobal(sizeof(int) * 2);
        Marshal.WriteInt64(rangesPtr, 0L);
        // devmodePtr holds the global block given to the dialog. It is cleared once the dialog's
        // handles are freed, so the finally block frees it only on paths that return earlier.
        var devmodePtr = IntPtr.Zero;
        try
        {
            // Unless the application asks for the default printer, the dialog opens with the
            // job's settings laid over this printer's own when they come from another driver.
            if ((flags & PD_RETURNDEFAULT) == 0)
            {
                var asked = req.DevMode;
                // The job's settings are used only for a printer that exists here. Otherwise the
                // dialog opens with no DEVMODE and shows its own default choice.
                if (asked is { Length: > 0 }
                    && !string.IsNullOrEmpty(req.Printer) && LocalPrinterExists(req.Printer))
                {
                    byte[] dev;
                    // Settings from another driver keep only their public choices, laid over this
                    // printer's base. If no base can be read, MergeOnto gives null and the job's
                    // bytes are passed as they are.
                    if (!BelongsTo(asked, req.Printer))
                        dev = MergeOnto(BaseDevMode(req.Printer), asked) ?? asked;
                    else
                        dev = asked;
                    devmodePtr = ToGlobal(dev);
                }
            }
            // nMaxPageRanges 1 matches the single range allocated above. Page limits are kept in
            // order: MinPage 0 and MaxPage 0 give the dialog 1 to 1, and a MaxPage below MinPage
            // is raised to it. nStartPage 0xFFFFFFFF is START_PAGE_GENERAL, which opens the
            // General page.
            var pd = new PRINTDLGEX
            {
                lStructSize = (uint)Marshal.SizeOf<PRINTDLGEX>(),
                hwndOwner = owner,
                hDevMode = devmodePtr,
                Flags = flags,
                nPageRanges = 0,
                nMaxPageRanges = 1,
                lpPageRanges = rangesPtr,
                nMinPage = (uint)Math.Max(1, req.MinPage),
                nMaxPage = (uint)Math.Max(Math.Max(1, req.MinPage), req.MaxPage),
                nCopies = (uint)Math.Max(1, req.Copies),
                nStartPage = 0xFFFFFFFF
            };
            // A non-zero HRESULT means the dialog itself failed. It is logged and then answered
            // like a cancel.
            var hr = PrintDlgExW(ref pd);
            if (hr != 0)
                ClientLog.Warn("Print", $"The print dialog could not be shown (PrintDlgEx 0x{hr:X8}, owner 0x{owner.ToInt64():X})");
            // A cancelled or failed dialog answers with outcome 0, flags 0, one copy, no page
            // numbers, pages 1 to 1, an empty printer name and no settings.
            if (hr != 0 || pd.dwResultAction == 0) // PD_RESULT_CANCEL
                return new PrintDialogResult(req.ReqId, 0, 0, 1, false, 1, 1, "", null);

            // The chosen settings and printer are read before the dialog's handles are freed. The
            // dialog may return handles other than the one passed in, so it is pd's handles that
            // get freed.
            var devmode = FromGlobal(pd.hDevMode);
            var printer = DeviceNameFrom(pd.hDevNames);
            Remember(printer, devmode);
            // Page numbers are reported only when the user picked a range and the dialog returned
            // one; otherwise from and to stay 1.
            var pageNums = (pd.Flags & PD_PAGENUMS) != 0 && pd.nPageRanges != 0;
            var from = pageNums ? Marshal.ReadInt32(rangesPtr, 0) : 1;
            var to = pageNums ? Marshal.ReadInt32(rangesPtr, sizeof(int)) : 1;
            // dwResultAction 2 (Apply) is passed on as outcome 2; any other result that is not a
            // cancel counts as Print, outcome 1.
            var outcome = pd.dwResultAction == 2 ? 2 : 1; // PD_RESULT_APPLY : PD_RESULT_PRINT
            if (pd.hDevMode != IntPtr.Zero) GlobalFree(pd.hDevMode);
            if (pd.hDevNames != IntPtr.Zero) GlobalFree(pd.hDevNames);
            // Both blocks were freed above. Clearing the pointer stops the finally block from
            // freeing the same block a second time.
            devmodePtr = IntPtr.Zero;
            // Only the flags in FlagMask go back to the server, and the DEVMODE bytes returned are
            // the same array just remembered for the printer.
            return new PrintDialogResult(req.ReqId, outcome, (int)pd.Flags & (int)FlagMask,
                (int)pd.nCopies, pageNums, from, to, printer, devmode);
        }
        finally
        {
            Marshal.FreeHGlobal(rangesPtr);
            if (devmodePtr != IntPtr.Zero) GlobalFree(devmodePtr);
        }
    }

    /// Self-test: what the user's answer would be, chosen by Windows: the printer's default
    /// settings and one copy.
    public static PrintDialogResult AutoAnswer(PrintDialogRequest req, string printerName)
        => new(req.ReqId, 1, 0, 1, false, 1, 1, printerName,
            GetDefaultDevMode(printerName));

    /// The user's printers with their driver and port names, and the default printer.
    public static PrinterListResult ListPrinters(int reqId)
    {
        // Three parallel lists in which entry i of each describes the same queue. A driver or port
        // that cannot be read still adds an empty string, which keeps the indexes aligned.
        var names = new List<string>();
        var drivers = new List<string>();
        var ports = new List<string>();
        var listed = false;
        // Every printer that queues jobs: local printers and the user's network printers.
        try
        {
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues(
                new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            foreach (var q in queues)
            {
                using var queue = q;   // each queue holds a native printer handle
                names.Add(q.Name);
                string driver = "", port = "";
                try
                {
                    driver = q.QueueDriver?.Name ?? "";
                    port = q.QueuePort?.Name ?? "";
                }
                catch (Exception ex)
                {
                    ClientLog.Warn("Print", "Could not read the driver/port of '" + q.Name + "'", ex);
                }
                drivers.Add(driver);
                ports.Add(port);
            }
            // listed marks that enumeration finished. Only then is the default printer checked
            // against the list.
            listed = true;
        }
        catch (Exception ex)
        {
            // No print spooler at all: the default printer may still be read below.
            ClientLog.Warn("Print", "Could not list the print queues", ex);
        }
        string? defName = null;
        var buf = new char[260];
        var size = buf.Length;
        // The size passed in and returned counts characters, including the terminating NUL, hence
        // size - 1. With a 260-character buffer, a longer name makes the call fail and no default
        // is read.
        if (GetDefaultPrinterW(buf, ref size))
            defName = new string(buf, 0, Math.Max(0, size - 1));
        // A default that is not among the listed queues is dropped, and the first listed printer
        // takes its place; with an empty list the default is null. When listing failed, the
        // Windows default is passed on unchecked.
        if (listed && defName is not null && !names.Contains(defName, StringComparer.OrdinalIgnoreCase))
            defName = null;
        return new PrinterListResult(reqId, names.ToArray(), defName ?? names.FirstOrDefault(),
            drivers.ToArray(), ports.ToArray(), null);
    }

    /// The settings a job of this printer is drawn with: the job's own when they belong to
    /// this printer, otherwise the job's choices laid over this printer's own settings.
    private static byte[]? ResolveDevMode(string printer, byte[]? devmode)
    {
        // Three cases. No usable job DEVMODE (null or shorter than 102 bytes) gives the base
        // settings. One naming this printer is used as it is. One naming another device is merged
        // onto the base, falling back to the job's own bytes when there is no base.
        if (devmode is not { Length: >= 102 }) return BaseDevMode(printer);
        if (BelongsTo(devmode, printer)) return devmode;
        return MergeOnto(BaseDevMode(printer), devmode) ?? devmode;
    }
    /// The job's settings laid over <paramref name="target"/>'s: what the job's application
    /// says goes with the job, everything else stays the user's own.
    private static byte[]? MergeOnto(byte[]? target, byte[]? fields)
    {
        // A target too short to hold the public fields is returned unchanged, possibly null. A
        // missing, short or identical fields DEVMODE gives a plain copy of the target.
        if (target is not { Length: >= 102 }) return target;
        var m = (byte[])target.Clone();
        if (fields is not { Length: >= 102 } || fields == target) return m;
        // dmFields of the job tells which of its values the application set, and only the flagged
        // ones are copied.
        var flags = BitConverter.ToUInt32(fields, 72); // dmFields
        // Each entry is a dmFields bit, its byte offset in DEVMODEW and its width. The device
        // name, the private driver data and every field not listed stay the target's, so the
        // result still belongs to the target printer's driver.
        var mergeable = new[]
        {
            (Flag: 0x1u, Off: 76, Len: 2),   // DM_ORIENTATION
            (0x2u, 78, 2),                   // DM_PAPERSIZE
            (0x4u, 80, 2),                   // DM_PAPERLENGTH
            (0x8u, 82, 2),                   // DM_PAPERWIDTH
            (0x10u, 84, 2),                  // DM_SCALE
            (0x100u, 86, 2),                 // DM_COPIES
            (0x200u, 88, 2),                 // DM_DEFAULTSOURCE
            (0x400u, 90, 2),                 // DM_PRINTQUALITY
            (0x800u, 92, 2),                 // DM_COLOR
            (0x1000u, 94, 2),                // DM_DUPLEX
            (0x2000u, 96, 2),                // DM_YRESOLUTION
            (0x4000u, 98, 2),                // DM_TTOPTION
            (0x8000u, 100, 2),               // DM_COLLATE
            (0x2000000u, 196, 4),            // DM_ICMMETHOD
            (0x4000000u, 200, 4),            // DM_ICMINTENT
        };
        // The result's dmFields starts from the target's own bits and gains the bit of each field
        // copied.
        uint chosen = BitConverter.ToUInt32(m, 72);
        // dmSize of both, the public part without the driver's extra bytes. A field is copied only
        // if it lies inside both public parts and both arrays; the ICM fields ending at byte 204,
        // for example, are skipped when either dmSize is smaller.
        int dst = BitConverter.ToUInt16(m, 68), src = BitConverter.ToUInt16(fields, 68); // dmSize
        foreach (var (flag, off, len) in mergeable)
        {
            if ((flags & flag) == 0 || off + len > Math.Min(dst, src)
                || off + len > Math.Min(m.Length, fields.Length)) continue;
            // Example: a job with dmFields 0x101 copies orientation (bytes 76-77) and copies
            // (bytes 86-87), and leaves paper, tray and the rest as the user chose them.
            Array.Copy(fields, off, m, off, len);
            chosen |= flag;
        }
        BitConverter.GetBytes(chosen).CopyTo(m, 72);
        return m;
    }
    /// The page of a printer for an orientation and paper: physical size and unprintable
    /// margins, in 1/100 mm.
    public static int[]? QueryPaper(string printer, int orientation, int paperSize)
    {
        // Converts device pixels to hundredths of a millimetre: 5100 pixels at 600 dpi is 8.5
        // inches, and 5100 * 2540 / 600 = 21590.
        static int Hundredths(int px, int dpi) => (int)Math.Round(px * 2540.0 / dpi);
        // A minimal job DEVMODE, 220 bytes with dmSize 220 and no device name, carrying only the
        // orientation and paper asked for; a value of 0 or less leaves that field unset. Because
        // it names no device, ResolveDevMode lays it over the printer's base settings.
        var dm = new byte[220];
        uint chosen = 0;
        if (orientation > 0) { chosen |= 0x1u; BitConverter.GetBytes((short)orientation).CopyTo(dm, 76); }
        if (paperSize > 0) { chosen |= 0x2u; BitConverter.GetBytes((short)paperSize).CopyTo(dm, 78); }
        BitConverter.GetBytes(chosen).CopyTo(dm, 72);
        BitConverter.GetBytes((ushort)220).CopyTo(dm, 68);
        var devmode = ResolveDevMode(printer, dm);
        if (devmode is null) return null;
        var handle = Marshal.AllocHGlobal(devmode.Length);
        try
        {
            Marshal.Copy(devmode, 0, handle, devmode.Length);
            // An information context is enough for GetDeviceCaps and starts no print job. A
            // context that cannot be opened, missing settings or a bad dpi all give null.
            var dc = CreateICW("WINSPOOL", printer, null, handle);
            if (dc == IntPtr.Zero) return null;
            try
            {
                var dpiX = GetDeviceCaps(dc, LOGPIXELSX);
                var dpiY = GetDeviceCaps(dc, LOGPIXELSY);
                if (dpiX <= 0 || dpiY <= 0) return null;
                var pw = GetDeviceCaps(dc, PHYSICALWIDTH);
                var ph = GetDeviceCaps(dc, PHYSICALHEIGHT);
                var hres = GetDeviceCaps(dc, HORZRES);
                var vres = GetDeviceCaps(dc, VERTRES);
                var ox = GetDeviceCaps(dc, PHYSICALOFFSETX);
                var oy = GetDeviceCaps(dc, PHYSICALOFFSETY);
                // Six values: physical width and height, left and top margins, then right and
                // bottom margins. The right and bottom margins are what remains of the sheet after
                // the printable size and the left or top offset, floored at 0.
                return new[]
                {
                    Hundredths(pw, dpiX), Hundredths(ph, dpiY),       // physical page, 1/100 mm
                    Hundredths(ox, dpiX), Hundredths(oy, dpiY),       // unprintable margins
                    Hundredths(Math.Max(0, pw - hres - ox), dpiX),
                    Hundredths(Math.Max(0, ph - vres - oy), dpiY),
                };
            }
            finally { DeleteDC(dc); }
        }
        finally { Marshal.FreeHGlobal(handle); }
    }

    /// <summary>
    /// Bytes per entry that DeviceCapabilitiesW writes for caps that return a list. A 0 marks caps
    /// that answer only a number, whose data then stays empty. DC_PAPERNAMES entries, for example,
    /// are 64 UTF-16 characters, 128 bytes.
    /// </summary>
    private static int CapElementSize(int cap) => cap switch
    {
        2 or 6 => 2,            // DC_PAPERS, DC_BINS
        3 or 13 => 8,           // DC_PAPERSIZE, DC_ENUMRESOLUTIONS
        12 => 48,               // DC_BINNAMES
        16 or 29 or 34 => 128,  // DC_PAPERNAMES, DC_MEDIAREADY, DC_MEDIATYPENAMES
        25 => 64,               // DC_PERSONALITY
        33 or 35 => 4,          // DC_NUP, DC_MEDIATYPES
        _ => 0,
    };

    /// DeviceCapabilitiesW per requested cap, in the order requested: counts[i] and data[i]
    /// answer caps[i]. Caps that list data come as count x element size; the others answer
    /// with their count only.
    public static PrinterCapsResult QueryCaps(PrinterCapsRequest req)
    {
        // counts and data are parallel to req.Caps. Every count starts at -1 and every data entry
        // empty, which is what the server receives for a printer this PC does not have.
        var counts = new int[req.Caps.Length];
        // Looks up a cap's count by its number for the log line; caps that were not requested show
        // -1.
        int CountOf(int cap) { var i = Array.IndexOf(req.Caps, cap); return i < 0 ? -1 : counts[i]; }
        var data = new byte[req.Caps.Length][];
        Array.Fill(counts, -1);
        for (int i = 0; i < data.Length; i++) data[i] = Array.Empty<byte>();
        if (!LocalPrinterExists(req.Printer))
            return new PrinterCapsResult(req.ReqId, null, counts, data);
        // The caps are asked under the settings the next job would start from, and those same
        // settings are returned to the server.
        var devmode = BaseDevMode(req.Printer);
        string? port = null;
        // The port name is read from the queue. For a queue the print system cannot open, the
        // driver is asked with a null port.
        try
        {
            using var server = new LocalPrintServer();
            using var q = server.GetPrintQueue(req.Printer);
            port = q.QueuePort?.Name;
        }
        catch (Exception ex) when (ex is PrintQueueException or InvalidOperationException)
        {
            // The driver is asked without a port.
        }
        var devmodePtr = devmode is null ? IntPtr.Zero : Marshal.AllocHGlobal(devmode.Length);
        try
        {
            if (devmode is not null) Marshal.Copy(devmode, 0, devmodePtr, devmode.Length);
            for (int i = 0; i < req.Caps.Length; i++)
            {
                var cap = req.Caps[i];
                var elementSize = CapElementSize(cap);
                // First call, with no output buffer: the number of entries, or a single value for
                // caps such as DC_DUPLEX.
                var n = DeviceCapabilitiesW(req.Printer, port, (ushort)cap, IntPtr.Zero, devmodePtr);
                counts[i] = n;
                // No list is read for caps that return only a value, for answers of 0 or less (the
                // cap is unsupported or failed), or for counts above 4096. The last limit keeps
                // the buffer at most 4096 times 128 bytes.
                if (elementSize == 0 || n <= 0 || n > 4096) continue; // flags, or unanswered
                var list = Marshal.AllocHGlobal(n * elementSize);
                try
                {
                    // The second call may answer differently from the first. A failure replaces
                    // the count, and a larger answer is cut to n so the copy never reads past the
                    // buffer.
                    var r = DeviceCapabilitiesW(req.Printer, port, (ushort)cap, list, devmodePtr);
                    if (r <= 0) { counts[i] = r; continue; }
                    r = Math.Min(r, n);
                    // The count is the number of rows copied.
                    counts[i] = r;
                    data[i] = new byte[r * elementSize];
                    Marshal.Copy(list, data[i], 0, data[i].Length);
                }
                finally { Marshal.FreeHGlobal(list); }
            }
        }
        finally
        {
            if (devmodePtr != IntPtr.Zero) Marshal.FreeHGlobal(devmodePtr);
        }
        // Caps 2, 6, 7 and 32 in the log are the paper, bin, duplex and color-device caps; -1
        // means the server did not ask for that one.
        ClientLog.Info("Print", $"Settings and capabilities of '{req.Printer}' sent to the server: " +
            $"{(devmode is null ? "no settings" : Describe(devmode))}, " +
            $"{CountOf(2)} paper(s), {CountOf(6)} tray(s), " +
            $"duplex {CountOf(7)}, color {CountOf(32)}");
        return new PrinterCapsResult(req.ReqId, devmode, counts, data);
    }
    /// The same answer for a repeated caps query, refreshed in the background once it is
    /// more than 15 seconds old.
    public static PrinterCapsResult QueryCapsCached(PrinterCapsRequest req)
    {
        // A cached answer is reused only when the same caps are asked in the same order, since
        // counts and data are positional.
        if (s_caps.TryGetValue(req.Printer, out var c)
            && c.Caps.SequenceEqual(req.Caps))
        {
            // Stale answers are still returned at once. At most one refresh per printer runs in
            // the background, and its result replaces the cache for the next query. Errors in the
            // refresh are logged and never reach the caller.
            if (Environment.TickCount64 - c.At > 15_000
                && s_capsRefreshing.TryAdd(req.Printer, 0))
                _ = Task.Run(() => { try { QueryCapsAndRemember(req); }
                    catch (Exception ex) { ClientLog.Warn("Print",
                        $"Could not refresh the settings of '{req.Printer}'", ex); }
                    finally { s_capsRefreshing.TryRemove(req.Printer, out _); } });
            // The with expression copies the cached record so that the old answer carries this
            // request's id.
            return c.Result with { ReqId = req.ReqId };
        }
        // A miss, or a different caps list, queries the driver synchronously and caches the result
        // with its time.
        return QueryCapsAndRemember(req);
    }

    internal static PrinterCapsResult QueryCapsAndRemember(PrinterCapsRequest req)
    {
        var result = QueryCaps(req);
        // The stored entry keeps this request's caps array for the SequenceEqual check above. The
        // time is TickCount64, milliseconds since the system started.
        s_caps[req.Printer] = (Environment.TickCount64, req.Caps, result);
        return result;
    }

    /// Whether the printer exists in the local print system.
    public static bool LocalPrinterExists(string name)
    {
        // A printer exists when OpenPrinterW succeeds on its name. An empty name is refused
        // without asking the spooler.
        if (string.IsNullOrEmpty(name)) return false;
        var opened = OpenPrinterW(name, out var h, IntPtr.Zero);
        if (opened) ClosePrinter(h);
        return opened;
    }

    /// The driver's default DEVMODE for a printer (null if unavailable).
    public static byte[]? GetDefaultDevMode(string printerName)
    {
        // Two calls to DocumentPropertiesW. Mode 0 returns the full size, private driver part
        // included; then DM_OUT_BUFFER fills a buffer of that size with the driver's current
        // default settings. Any failure gives null.
        if (!OpenPrinterW(printerName, out var hPrinter, IntPtr.Zero)) return null;
        try
        {
            var size = DocumentPropertiesW(IntPtr.Zero, hPrinter, printerName, IntPtr.Zero, IntPtr.Zero, 0);
            if (size <= 0) return null;
            var p = Marshal.AllocHGlobal(size);
            try
            {
                if (DocumentPropertiesW(IntPtr.Zero, hPrinter, printerName, p, IntPtr.Zero, DM_OUT_BUFFER) != IDOK)
                    return null;
                var data = new byte[size];
                Marshal.Copy(p, data, 0, size);
                return data;
            }
            finally { Marshal.FreeHGlobal(p); }
        }
        finally { ClosePrinter(hPrinter); }
    }

    /// Replays the job's EMF spool file on the LOCAL printer. Only one process plays on a
    /// printer at a time, machine wide.
    public static void PrintJob(PrintJobReady job, string emfPath)
    {
        // The turn is a named mutex per printer. Upper-casing makes names that differ only in case
        // share a turn. The SHA-256 of the name, cut to 16 hex digits, gives a fixed-length name
        // without the backslashes of network printer names.
        var key = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.Unicode.GetBytes(job.Printer.ToUpperInvariant()))).Substring(0, 16);
        using var turn = new System.Threading.Mutex(false, @"Local\Seamless.Print." + key);
        var ours = false;
        // Waits up to two minutes for another player on this printer. An abandoned mutex, left by
        // a process that ended while holding it, is owned by this thread all the same, so the job
        // goes on.
        try { ours = turn.WaitOne(TimeSpan.FromMinutes(2)); }
        catch (System.Threading.AbandonedMutexException) { ours = true; }
        if (!ours)
            throw new TimeoutException("A impressora '" + job.Printer + "' continuou ocupada por outro trabalho.");
        // The mutex is released even when the replay throws, so one failed job does not block the
        // next ones on this printer.
        try { PrintJobCore(job, emfPath); }
        finally { turn.ReleaseMutex(); }
    }

    /// Testing mode: raw jobs are copied to this file instead of being sent to the printer.
    public static string? RawOutputOverride { get; set; }
    /// <summary>
    /// Sends a job in the printer's own language to the spooler without GDI. In testing mode the
    /// file is copied to RawOutputOverride and no turn is taken.
    /// </summary>
    public static void PrintRaw(RawPrintJobReady job, string rawPath)
    {
        if (RawOutputOverride is { } forced)
        {
            // Copy, not move: the client removes its own file.
            File.Copy(rawPath, forced, overwrite: true);
            return;
        }
        // The same machine-wide turn as the EMF path.
        var key = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.Unicode.GetBytes(job.Printer.ToUpperInvariant()))).Substring(0, 16);
        using var turn = new System.Threading.Mutex(false, @"Local\Seamless.Print." + key);
        var ours = false;
        try { ours = turn.WaitOne(TimeSpan.FromMinutes(2)); }
        catch (System.Threading.AbandonedMutexException) { ours = true; }
        if (!ours)
            throw new TimeoutException("A impressora '" + job.Printer + "' continuou ocupada por outro trabalho.");
        try
        {
            PrintRawCore(job, rawPath);
        }
        finally { turn.ReleaseMutex(); }
    }
    private static void PrintRawCore(RawPrintJobReady job, string rawPath)
    {
        // RAW is the printer's own language: the bytes go to the spooler unchanged.
        var data = File.ReadAllBytes(rawPath);
        // If the printer cannot be opened, the exception carries the Win32 error of OpenPrinterW.
        var opened = OpenPrinterW(job.Printer, out var hPrinter, IntPtr.Zero);
        if (!opened) throw new Win32Exception(Marshal.GetLastWin32Error(), "Nao foi possivel abrir a impressora '" + job.Printer + "'");
        // started is true from a successful StartDocPrinter until EndPagePrinter succeeds. A
        // failure aborts the spooled document only within that window.
        bool started = false;
        try
        {
            // Datatype RAW tells the spooler to pass the bytes to the port unchanged. The title
            // falls back to a fixed one when the job has none.
            var di = new DOC_INFO_1 { pDocName = string.IsNullOrEmpty(job.Title) ? "Seamless RAW" : job.Title,
                pOutputFile = null, pDatatype = "RAW" };
            if (StartDocPrinterW(hPrinter, 1, ref di) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "A impressora recusou o documento RAW (StartDocPrinter)");
            started = true;
            if (!StartPagePrinter(hPrinter)) throw new Win32Exception(Marshal.GetLastWin32Error(), "StartPagePrinter falhou");
            // One buffer of at most 64 KiB is reused for every chunk. Math.Max keeps the
            // allocation at 1 byte for an empty file, which then writes nothing but still opens
            // and closes a page.
            var buf = Marshal.AllocHGlobal(Math.Max(1, Math.Min(data.Length, 64 * 1024)));
            try
            {
                int pos = 0;
                while (pos < data.Length)
                {
                    var chunk = Math.Min(data.Length - pos, 64 * 1024);
                    Marshal.Copy(data, pos, buf, chunk);
                    // A short write also counts as a failure, because each chunk must be written
                    // whole. A 150000-byte file, for example, goes as 65536, 65536 and 18928
                    // bytes.
                    if (!WritePrinter(hPrinter, buf, chunk, out var written) || written != chunk)
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"WritePrinter falhou ({written}/{chunk} bytes)");
                    pos += chunk;
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            if (!EndPagePrinter(hPrinter)) throw new Win32Exception(Marshal.GetLastWin32Error(), "EndPagePrinter falhou");
            // started is cleared before EndDocPrinter, so a failure there is thrown without
            // aborting the document.
            started = false;
            if (!EndDocPrinter(hPrinter)) throw new Win32Exception(Marshal.GetLastWin32Error(), "EndDocPrinter falhou");
        }
        catch (Exception)
        {
            // AbortPrinter drops a half-spooled document, and the exception is then rethrown with
            // its stack intact.
            if (started) AbortPrinter(hPrinter);
            throw;
        }
        finally { ClosePrinter(hPrinter); }
    }

    /// How long the last replayed job took to draw and to close.
    public static string? LastTiming { get; private set; }

    /// <summary>
    /// Replays one EMF job. It resolves the settings, applies the copies rule and opens a printer
    /// DC with those settings. It then enumerates the metafile record by record, so pages are
    /// opened lazily, ended at page-end markers, and the DC is reset when a geometry comment
    /// changes the page settings in the middle of the job.
    /// </summary>
    private static void PrintJobCore(PrintJobReady job, string emfPath)
    {
        IntPtr devmodePtr = IntPtr.Zero;
        byte[]? resolved = ResolveDevMode(job.Printer, job.DevMode);
        // A driver that keeps fewer copies than asked: the client plays the job once per copy.
        int copies = CopiesToPlay(job.Printer, ref resolved);
        // The settings are copied to unmanaged memory once, for CreateDC and for resetting the DC
        // at the start of each further copy. With no settings, the DC opens with the driver's
        // defaults.
        if (resolved is not null && resolved.Length > 0)
        {
            devmodePtr = Marshal.AllocHGlobal(resolved.Length);
            Marshal.Copy(resolved, 0, devmodePtr, resolved.Length);
        }
        var hdc = IntPtr.Zero;
        var hemf = IntPtr.Zero;
        try
        {
            // WINSPOOL with the printer name opens a DC on the local spooler for that printer.
            hdc = CreateDCW("WINSPOOL", job.Printer, null, devmodePtr);
            if (hdc == IntPtr.Zero)
                throw new InvalidOperationException(
                    $"Cannot open printer '{job.Printer}' (error {Marshal.GetLastWin32Error()})");
            // The metafile handle stays open until the finally block deletes it.
            hemf = GetEnhMetaFileW(emfPath);
            if (hemf == IntPtr.Zero)
                throw new InvalidDataException("Invalid print data");

            // The job carries the geometry of the server's reference page, and the device page
            // comes from this DC. ComputeDestRect maps one onto the other, giving the rectangle
            // the whole metafile is stretched into.
            var dpiX = GetDeviceCaps(hdc, LOGPIXELSX);
            var dpiY = GetDeviceCaps(hdc, LOGPIXELSY);
            var offX = GetDeviceCaps(hdc, PHYSICALOFFSETX);
            var offY = GetDeviceCaps(hdc, PHYSICALOFFSETY);
            var geo = new RefPage(job.RefWidth, job.RefHeight,
                job.RefDpiX, job.RefDpiY, job.RefOffsetX, job.RefOffsetY, job.RefPhysW, job.RefPhysH);
            var device = new DevicePage(
                GetDeviceCaps(hdc, HORZRES), GetDeviceCaps(hdc, VERTRES),
                dpiX, dpiY, offX, offY, GetDeviceCaps(hdc, PHYSICALWIDTH), GetDeviceCaps(hdc, PHYSICALHEIGHT));
            var dest = ComputeDestRect(geo, device);
            ClientLog.Info("Print", $"Dest rect {dest.Left},{dest.Top},{dest.Right},{dest.Bottom} " +
                $"(ref {job.RefWidth}x{job.RefHeight}@{job.RefDpiX} phys {job.RefPhysW}x{job.RefPhysH}; " +
                $"device {GetDeviceCaps(hdc, HORZRES)}x{GetDeviceCaps(hdc, VERTRES)}@{dpiX} off {offX},{offY})");

            // drawRect is passed by reference to EnumEnhMetaFile and changes after a geometry
            // change; firstRect keeps the starting one so that every copy begins with it.
            var drawRect = new RECT { Left = dest.Left, Top = dest.Top, Right = dest.Right, Bottom = dest.Bottom };
            // lpszOutput is null in normal use. When OutputOverride is set, the spooled output is
            // written to that file instead of reaching the printer.
            var di = new DOCINFO
            {
                cbSize = Marshal.SizeOf<DOCINFO>(),
                lpszDocName = string.IsNullOrEmpty(job.Title) ? "Seamless" : job.Title,
                lpszOutput = OutputOverride
            };
            // t0 is taken before StartDoc and t1 before EndDoc, so the logged drawing time covers
            // the start of the document and all pages.
            var t0 = Stopwatch.GetTimestamp();
            if (StartDocW(hdc, ref di) <= 0)
                throw new InvalidOperationException("The printer refused the document (StartDoc)");

            // pageOpen and failure are shared with the record callback and outlive each
            // enumeration pass. A page left open by one pass is continued or closed by the next,
            // and the first failure stops all copies.
            bool pageOpen = false;
            string? failure = null;
            var firstRect = drawRect;
            // Copies are played one after another inside the same document, so copies made by the
            // client come out collated.
            for (int copy = 0; copy < copies && failure == null; copy++)
            {
                // resumeAt is the index of the record after the last geometry comment reached in
                // this copy. Each new pass replays from the start and skips drawing up to that
                // index.
                int resumeAt = 0;
                // current is the DEVMODE that geometry changes are merged into. For each copy it
                // restarts from the job's settings, or from the driver defaults.
                byte[]? current = resolved ?? GetDefaultDevMode(job.Printer);
                // From the second copy on, the DC returns to the job's settings, because the
                // previous copy may have left it with settings from a geometry comment.
                if (copy > 0)
                {
                    // Every copy starts again with the job's own settings.
                    if (devmodePtr != IntPtr.Zero && ResetDCW(hdc, devmodePtr) == IntPtr.Zero)
                    {
                        failure = "ResetDC";
                        break;
                    }
                    drawRect = firstRect;
                }
                while (true)
                {
                    // index counts the records of this pass. skipUntil is fixed for the pass,
                    // while the callback may move resumeAt.
                    int index = 0;
                    int[]? change = null;
                    int skipUntil = resumeAt;
                    // Returning 1 goes on to the next record; returning 0 stops the enumeration,
                    // either at a geometry change or after a failure.
                    EnhMetaFileProc proc = (dc, table, record, handles, data) =>
                    {
                        var type = Marshal.ReadInt32(record, 0);
                        var position = index++;
                        // Records before resumeAt were drawn in an earlier pass. Replaying the
                        // state records (objects, modes, transforms, clipping) rebuilds the DC
                        // state that later records expect. Drawing records, comments and the
                        // end-of-file record are skipped, so nothing is drawn twice.
                        if (position < skipUntil)
                        {
                            // Already drawn before the page settings changed: only the
                            // state records are played again.
                            if (type != EMR_EOF && type != EMR_GDICOMMENT && !DrawingRecords.Contains(type))
                                PlayEnhMetaFileRecord(dc, table, record, (uint)handles);
                            return 1;
                        }
                        // A geometry comment ends the current page and stops the pass. The loop
                        // below then resets the DC and starts a new pass that resumes after this
                        // record.
                        if (type == EMR_GDICOMMENT)
                        {
                            var geometry = ParseGeometry(record);
                            if (geometry != null)
                            {
                                // A page still open is ended first, because ResetDC cannot change
                                // the settings between StartPage and EndPage. An EndPage failure
                                // stops the pass.
                                if (pageOpen)
                                {
                                    if (EndPage(dc) <= 0)
                                    {
                                        failure ??= "EndPage";
                                        return 0;
                                    }
                                    pageOpen = false;
                                }
                                change = geometry;
                                resumeAt = position + 1;
                                return 0;
                            }
                        }
                        // A page-end marker always yields a page, even one with no drawing: a
                        // blank page is started when none is open, then ended.
                        if (type == EMR_GDICOMMENT && IsPageEnd(record))
                        {
                            if (!pageOpen && StartPage(dc) <= 0)
                            {
                                failure ??= "StartPage";
                                return 0;
                            }
                            if (EndPage(dc) <= 0)
                            {
                                failure ??= "EndPage";
                                return 0;
                            }
                            pageOpen = false;
                            return 1;
                        }
                        // The end-of-file record is not played; pages are closed by the code after
                        // the enumeration.
                        if (type == EMR_EOF) return 1;
                        // Pages open only before a drawing record, so state records after the last
                        // page end do not produce an empty trailing page.
                        if (!pageOpen && DrawingRecords.Contains(type))
                        {
                            if (StartPage(dc) <= 0)
                            {
                                failure ??= "StartPage";
                                return 0;
                            }
                            pageOpen = true;
                        }
                        PlayEnhMetaFileRecord(dc, table, record, (uint)handles);
                        return 1;
                    };
                    // The return value is not checked. A stop by the callback is told apart
                    // through change or failure.
                    EnumEnhMetaFile(hdc, hemf, proc, IntPtr.Zero, ref drawRect);
                    // Keeps the delegate alive until the native enumeration has returned, so the
                    // garbage collector cannot free it while GDI still calls it.
                    GC.KeepAlive(proc);
                    // The pass loop ends when the metafile ran to its end or something failed; a
                    // geometry change goes on below.
                    if (change == null || failure != null) break;

                    // The application changed the page settings: the device context follows.
                    var merged = current == null ? null : MergePageSettings(current, change);
                    if (merged != null)
                    {
                        var mergedPtr = Marshal.AllocHGlobal(merged.Length);
                        try
                        {
                            Marshal.Copy(merged, 0, mergedPtr, merged.Length);
                            if (ResetDCW(hdc, mergedPtr) == IntPtr.Zero)
                            {
                                failure = "ResetDC";
                                break;
                            }
                        }
                        finally { Marshal.FreeHGlobal(mergedPtr); }
                        // current becomes the merged settings, so a later geometry comment in the
                        // same copy is laid over this one.
                        current = merged;
                    }
                    // The device page is read again after the reset, since orientation or paper
                    // may have changed its size and margins.
                    var page = new DevicePage(GetDeviceCaps(hdc, HORZRES), GetDeviceCaps(hdc, VERTRES),
                        GetDeviceCaps(hdc, LOGPIXELSX), GetDeviceCaps(hdc, LOGPIXELSY),
                        GetDeviceCaps(hdc, PHYSICALOFFSETX), GetDeviceCaps(hdc, PHYSICALOFFSETY),
                        GetDeviceCaps(hdc, PHYSICALWIDTH), GetDeviceCaps(hdc, PHYSICALHEIGHT));
                    // Geometry values 7 to 14 are the reference page after the change: width,
                    // height, dpi x and y, offset x and y, physical width and height.
                    drawRect = SegmentRect(job, new RefPage(change[7], change[8], change[9], change[10],
                        change[11], change[12], change[13], change[14]), page);
                    ClientLog.Info("Print", $"Page settings changed by the app (orientation {change[1]}, paper {change[2]}): " +
                        $"ref {change[7]}x{change[8]}, device {page.Horz}x{page.Vert}; " +
                        $"dest rect {drawRect.Left},{drawRect.Top},{drawRect.Right},{drawRect.Bottom}");
                }
                // Each copy ends with its last page closed, so the next copy starts on a new
                // sheet.
                if (failure == null && pageOpen)
                {
                    if (EndPage(hdc) <= 0) failure = "EndPage";
                    else pageOpen = false;
                }
            }
            if (failure == null && pageOpen && EndPage(hdc) <= 0)
                failure = "EndPage";
            // On any failure the whole document is aborted. The message names the call that failed
            // and gives the last Win32 error.
            if (failure != null)
            {
                AbortDoc(hdc);
                throw new InvalidOperationException(
                    $"A impressora recusou o documento ({failure} falhou, erro {Marshal.GetLastWin32Error()}).");
            }
            var t1 = Stopwatch.GetTimestamp();
            // EndDoc is timed apart from the drawing, and both times go into LastTiming.
            if (EndDoc(hdc) <= 0)
                throw new InvalidOperationException(
                    $"A impressora recusou o documento (EndDoc falhou, erro {Marshal.GetLastWin32Error()}).");
            LastTiming = $"pages drawn in {Stopwatch.GetElapsedTime(t0, t1).TotalMilliseconds:F0} ms, " +
                $"EndDoc {Stopwatch.GetElapsedTime(t1).TotalMilliseconds:F0} ms";
            ClientLog.Info("Print", "Job '" + job.Title + "' replayed: " + LastTiming);
        }
        finally
        {
            // Handles are released in reverse order of use, each only if it was obtained, so a
            // failure at any step frees what exists.
            if (hemf != IntPtr.Zero) DeleteEnhMetaFile(hemf);
            if (hdc != IntPtr.Zero) DeleteDC(hdc);
            if (devmodePtr != IntPtr.Zero) Marshal.FreeHGlobal(devmodePtr);
        }
    }

    /// How many times the job is played: once, unless the driver drops the copies asked,
    /// in which case the client plays them itself with one copy each.
    private static int CopiesToPlay(string printer, ref byte[]? devmode)
    {
        // The DM_COPIES bit 0x100 must be set in dmFields, and the DEVMODE must be long enough to
        // hold dmCopies at bytes 86-87; otherwise the job is played once.
        var dm = devmode;
        if (dm == null || dm.Length <= 88 || (BitConverter.ToUInt32(dm, 72) & 0x100u) == 0) // DM_COPIES
            return 1;
        int asked = BitConverter.ToInt16(dm, 86);
        if (asked <= 1) return 1;
        // The driver normalises the settings, and a lower dmCopies in its answer means it keeps
        // fewer copies than asked. If validation fails, the driver is trusted to make them all.
        var validated = Validate(printer, dm);
        int kept = validated != null && validated.Length > 88 ? BitConverter.ToInt16(validated, 86) : asked;
        // Example: 3 copies asked and 1 kept replaces the job's DEVMODE with one whose dmCopies is
        // 1, and the job is played 3 times. More than 999 copies asked are played 999 times.
        if (kept >= asked) return 1;
        ClientLog.Info("Print", $"The driver of '{printer}' keeps {kept} of the {asked} copies asked: the client prints them itself (collated)");
        // The caller's array is cloned, not changed, and the ref parameter is pointed at the
        // clone.
        devmode = (byte[])dm.Clone();
        BitConverter.GetBytes((short)1).CopyTo(devmode, 86);
        return Math.Min(asked, 999);
    }

    /// The page settings in a geometry comment: fields, orientation, paper, length, width,
    /// color, duplex, then the reference page (width, height, dpi x/y, offset x/y, physical w/h).
    private static int[]? ParseGeometry(IntPtr record)
    {
        // An EMR_GDICOMMENT record holds the type and size, then cbData at byte 8 and the data
        // from byte 12. The geometry comment carries an 8-byte marker and 15 32-bit values, so
        // cbData must be 8 + 15 * 4 = 68, and the values start at byte 20.
        if (Marshal.ReadInt32(record, 8) != 68) return null;
        for (int i = 0; i < 8; i++)
            if (Marshal.ReadByte(record, 12 + i) != PageGeometryMarker[i]) return null;
        var values = new int[15];
        for (int i = 0; i < 15; i++)
            values[i] = Marshal.ReadInt32(record, 20 + 4 * i);
        return values;
    }

    /// <summary>
    /// Lays a geometry comment's page settings over the DEVMODE in use. g[0] holds the dmFields
    /// bits the application set, and only orientation, paper size, length, width, color and duplex
    /// are taken, each written as a 16-bit value. A DEVMODE too short to hold them gives null, and
    /// the DC is then not reset.
    /// </summary>
    private static byte[]? MergePageSettings(byte[] current, int[] g)
    {
        if (current.Length < 102) return null;
        var m = (byte[])current.Clone();
        var flags = (uint)g[0];
        uint chosen = BitConverter.ToUInt32(m, 72);
        foreach (var (flag, off, value) in new[]
        {
            (0x1u, 76, g[1]),    // DM_ORIENTATION
            (0x2u, 78, g[2]),    // DM_PAPERSIZE
            (0x4u, 80, g[3]),    // DM_PAPERLENGTH
            (0x8u, 82, g[4]),    // DM_PAPERWIDTH
            (0x800u, 92, g[5]),  // DM_COLOR
            (0x1000u, 94, g[6]), // DM_DUPLEX
        })
        {
            if ((flags & flag) == 0) continue;
            BitConverter.GetBytes((short)value).CopyTo(m, off);
            chosen |= flag;
        }
        BitConverter.GetBytes(chosen).CopyTo(m, 72);
        return m;
    }

    /// Where a part of the job drawn after a page settings change goes: the new page's
    /// placement, at the scale of the job's own reference page.
    private static RECT SegmentRect(PrintJobReady job, RefPage geo, DevicePage device)
    {
        // The new page's placement comes from ComputeDestRect. scale is how much that placement
        // shrank the segment's reference width, and it is 1 when the papers match.
        var dest = ComputeDestRect(geo, device);
        double full = (double)geo.Width * device.DpiX / Math.Max(1, geo.DpiX);
        double scale = full > 0 ? dest.Width / full : 1;
        // The rectangle is sized from the job's first reference page at that scale, since the
        // whole metafile is still mapped onto it. Without shrinking, for example, a 5100 x 6600
        // reference at 600 dpi on a 300 dpi device gives a 2550 x 3300 rectangle at the new page's
        // left and top.
        double sx = (double)device.DpiX / Math.Max(1, job.RefDpiX);
        double sy = (double)device.DpiY / Math.Max(1, job.RefDpiY);
        return new RECT
        {
            Left = dest.Left,
            Top = dest.Top,
            Right = dest.Left + (int)Math.Round(job.RefWidth * sx * scale),
            Bottom = dest.Top + (int)Math.Round(job.RefHeight * sy * scale)
        };
    }

    /// The device rectangle the reference page is drawn into: placed physically when both
    /// papers are the same size (within 1.5 %), otherwise shrunk to fit and centred in the
    /// printable area.
    public static DestRect ComputeDestRect(RefPage r, DevicePage d)
    {
        // Scale factors from the reference dpi to the device dpi. A zero reference dpi is taken as
        // 1, which avoids a division by zero.
        double sx = (double)d.DpiX / Math.Max(1, r.DpiX);
        double sy = (double)d.DpiY / Math.Max(1, r.DpiY);
        double w = r.Width * sx;
        double h = r.Height * sy;
        // Physical placement takes the reference page's offset from the sheet edge in device
        // pixels, minus the device's own unprintable margin, since device coordinates start at the
        // printable corner. The result can be negative.
        double x = r.OffsetX * sx - d.OffsetX;
        double y = r.OffsetY * sy - d.OffsetY;
        // Without a physical size in the reference page, the sheet is taken as the printable size
        // plus the offset on both sides.
        double physW = (r.PhysW > 0 ? r.PhysW : r.Width + 2 * r.OffsetX) * sx;
        double physH = (r.PhysH > 0 ? r.PhysH : r.Height + 2 * r.OffsetY) * sy;
        // Same paper means both physical sizes are within 1.5 % of the device's. Example: Letter,
        // 5100 px wide, against A4, 4961 px, differs by 139, which is over 0.015 * 4961 ≈ 74, so
        // it is not the same paper.
        bool samePaper = d.PhysW > 0 && d.PhysH > 0
            && Math.Abs(physW - d.PhysW) <= 0.015 * d.PhysW
            && Math.Abs(physH - d.PhysH) <= 0.015 * d.PhysH;
        // Different paper is shrunk, never enlarged, by the smaller of the two ratios and centred
        // in the printable area. Letter 5100 x 6600 on a 4753 x 6811 printable A4 gives fit 4753 /
        // 5100 ≈ 0.932, so a 4753 x 6151 rectangle at top 330.
        if (!samePaper && d.Horz > 0 && d.Vert > 0 && w > 0 && h > 0)
        {
            double fit = Math.Min(1, Math.Min(d.Horz / w, d.Vert / h));
            w *= fit;
            h *= fit;
            x = (d.Horz - w) / 2;
            y = (d.Vert - h) / 2;
        }
        // Position and size are rounded separately, so width and height stay as computed. The
        // same-paper Letter case with a 102-pixel device margin gives -102, -102, 4998, 6498.
        int left = (int)Math.Round(x);
        int top = (int)Math.Round(y);
        return new DestRect(left, top, left + (int)Math.Round(w), top + (int)Math.Round(h));
    }

    /// <summary>
    /// Checks ComputeDestRect against fixed page pairs and logs one OK or FAIL line for each, then
    /// a summary. It returns the number of failures, 0 when all pass, and needs no printer.
    /// </summary>
    public static int SelfTestMath(Action<string> log)
    {
        static bool Inside(DestRect rect, DevicePage page)
            => rect.Left >= 0 && rect.Top >= 0 && rect.Right <= page.Horz && rect.Bottom <= page.Vert;
        int fails = 0;
        void Check(string name, DestRect got, bool ok)
        {
            log($"{(ok ? "OK  " : "FAIL")} {name}: {got.Left},{got.Top},{got.Right},{got.Bottom} ({got.Width}x{got.Height})");
            if (!ok) fails++;
        }
        // The reference pages are Letter at 600 dpi, 5100 x 6600 pixels, in portrait and
        // landscape.
        var letter = new RefPage(5100, 6600, 600, 600, 0, 0, 5100, 6600);
        var letterLandscape = new RefPage(6600, 5100, 600, 600, 0, 0, 6600, 5100);
        var pdfLetter = new DevicePage(5100, 6600, 600, 600, 0, 0, 5100, 6600);
        var d = ComputeDestRect(letter, pdfLetter);
        Check("PDF Letter -> PDF Letter (unchanged)", d, d == new DestRect(0, 0, 5100, 6600));
        var laserLetter = new DevicePage(4896, 6396, 600, 600, 102, 102, 5100, 6600);
        d = ComputeDestRect(letter, laserLetter);
        Check("Letter -> Samsung Letter (physical placement)", d, d == new DestRect(-102, -102, 4998, 6498));
        var laserA4 = new DevicePage(4753, 6811, 600, 600, 105, 102, 4961, 7016);
        d = ComputeDestRect(letter, laserA4);
        // The centre 2376.5 is half the 4753-pixel printable width, and the height must keep
        // Letter's 6600 : 5100 aspect within 2 pixels.
        Check("Letter -> Samsung A4 (shrunk and centred, inside printable)", d,
            Inside(d, laserA4) && Math.Abs((d.Left + d.Right) / 2.0 - 2376.5) <= 1
            && Math.Abs(d.Width * 6600.0 / 5100.0 - d.Height) <= 2);
        d = ComputeDestRect(letterLandscape, new DevicePage(6811, 4753, 600, 600, 103, 105, 7016, 4961));
        Check("Letter landscape -> Samsung A4 landscape", d,
            Inside(d, new DevicePage(6811, 4753, 600, 600, 103, 105, 7016, 4961)));
        d = ComputeDestRect(letterLandscape, laserA4);
        Check("Letter landscape -> Samsung A4 portrait (fits)", d, Inside(d, laserA4));
        var letter300 = new DevicePage(2550, 3300, 300, 300, 0, 0, 2550, 3300);
        d = ComputeDestRect(letter, letter300);
        // Only the dpi differs, so the 600 dpi page halves to 2550 x 3300 and is placed at the
        // origin.
        Check("Letter 600 dpi -> 300 dpi device", d, d == new DestRect(0, 0, 2550, 3300));
        var smaller = new DevicePage(2100, 2970, 600, 600, 0, 0, 2100, 2970);
        d = ComputeDestRect(letter, smaller);
        Check("Letter -> smaller paper shrinks", d, Inside(d, smaller));
        log(fails == 0 ? "PRINT MATH OK" : $"PRINT MATH FAILED ({fails})");
        return fails;
    }

    /// <summary>
    /// A page-end comment holds exactly the 8 bytes of the marker and nothing more; any other size,
    /// or one byte that differs, is not a page end.
    /// </summary>
    private static bool IsPageEnd(IntPtr record)
    {
        var size = Marshal.ReadInt32(record, 8);
        if (size != PageEndMarker.Length) return false;
        for (int i = 0; i < size; i++)
            if (Marshal.ReadByte(record, 12 + i) != PageEndMarker[i]) return false;
        return true;
    }

    /// The printer's properties dialog on this PC: the printer itself, or the document
    /// settings, which are then remembered for this printer's next jobs.
    public static PrinterPropertiesResult ShowProperties(PrinterPropertiesRequest req, IntPtr owner)
    {
        // A printer that is not on this PC gets a negative answer without any dialog being opened.
        if (!LocalPrinterExists(req.Printer))
        {
            ClientLog.Warn("Print", "Properties asked for '" + req.Printer + "', which is not a printer of this PC");
            return new PrinterPropertiesResult(req.ReqId, false, null);
        }
        if (!OpenPrinterW(req.Printer, out var hPrinter, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Nao foi possivel abrir a impressora '" + req.Printer + "'");
        try
        {
            // PrinterLevel shows the printer's own properties sheet; nothing is returned or
            // remembered from it.
            if (req.PrinterLevel)
            {
                var shown = PrinterProperties(owner, hPrinter);
                ClientLog.Info("Print", $"Printer properties of '{req.Printer}' shown (result {shown})");
                return new PrinterPropertiesResult(req.ReqId, shown, null);
            }
            var asked = req.DevMode;
            // The dialog opens with the job's settings only when they belong to this printer;
            // otherwise it opens with this printer's base settings.
            var start = asked is { Length: >= 102 } && BelongsTo(asked, req.Printer) ? asked : BaseDevMode(req.Printer);
            var size = DocumentPropertiesW(owner, hPrinter, req.Printer, IntPtr.Zero, IntPtr.Zero, 0);
            if (size <= 0)
                throw new InvalidOperationException("O driver de '" + req.Printer + "' não informou o tamanho das configurações.");
            var outPtr = Marshal.AllocHGlobal(size);
            // The input buffer is at least the size the driver reports, so a shorter starting
            // DEVMODE still leaves room for what the driver reads, and a longer one still fits.
            var inPtr = Marshal.AllocHGlobal(Math.Max(size, start != null ? start.Length : 0));
            try
            {
                // IN_PROMPT shows the document settings dialog and OUT_BUFFER returns the result.
                // IN_BUFFER is added only when there are settings to start from.
                int mode = DM_IN_PROMPT | DM_OUT_BUFFER;
                if (start != null && start.Length > 0)
                {
                    Marshal.Copy(start, 0, inPtr, start.Length);
                    mode |= DM_IN_BUFFER;
                }
                // Any answer but IDOK, the user's cancel included, counts as not chosen, and
                // nothing is remembered.
                if (DocumentPropertiesW(owner, hPrinter, req.Printer, outPtr,
                    (mode & DM_IN_BUFFER) != 0 ? inPtr : IntPtr.Zero, mode) != IDOK)
                {
                    ClientLog.Info("Print", "Properties of '" + req.Printer + "' cancelled");
                    return new PrinterPropertiesResult(req.ReqId, false, null);
                }
                // The full driver buffer, private part included, is kept and remembered as this
                // printer's base for the next jobs and dialogs.
                var chosen = new byte[size];
                Marshal.Copy(outPtr, chosen, 0, size);
                Remember(req.Printer, chosen);
                ClientLog.Info("Print", $"Properties of '{req.Printer}' chosen: {Describe(chosen)} ({size} bytes, driver part kept for printing)");
                return new PrinterPropertiesResult(req.ReqId, true, chosen);
            }
            finally
            {
                Marshal.FreeHGlobal(outPtr);
                Marshal.FreeHGlobal(inPtr);
            }
        }
        finally { ClosePrinter(hPrinter); }
    }

    /// Self-test: the properties dialog answered without a user, choosing landscape.
    public static PrinterPropertiesResult AutoProperties(PrinterPropertiesRequest req, string printerName)
    {
        // In the test answer given without a user, the printer-level sheet simply counts as shown.
        if (req.PrinterLevel)
            return new PrinterPropertiesResult(req.ReqId, true, null);
        // Starts from what the real dialog would show and sets orientation 2 with its dmFields
        // bit. The driver then normalises it before it is remembered like a real choice.
        var dm = MergeOnto(BaseDevMode(printerName), req.DevMode);
        if (dm == null)
            return new PrinterPropertiesResult(req.ReqId, false, null);
        ClientLog.Info("Print", $"Properties of '{printerName}' would open with: {Describe(dm)} (self-test answers landscape)");
        BitConverter.GetBytes((short)2).CopyTo(dm, 76);
        BitConverter.GetBytes(BitConverter.ToUInt32(dm, 72) | 0x1u).CopyTo(dm, 72);
        dm = Validate(printerName, dm) ?? dm;
        Remember(printerName, dm);
        return new PrinterPropertiesResult(req.ReqId, true, dm);
    }

    /// The settings as the driver normalises them (null if it refuses them).
    private static byte[]? Validate(string printer, byte[] devmode)
    {
        // The driver gets the settings with IN_BUFFER and OUT_BUFFER but no prompt, so it merges
        // them into a full DEVMODE of its own size without showing anything.
        if (!OpenPrinterW(printer, out var hPrinter, IntPtr.Zero)) return null;
        try
        {
            var size = DocumentPropertiesW(IntPtr.Zero, hPrinter, printer, IntPtr.Zero, IntPtr.Zero, 0);
            if (size <= 0) return null;
            var outPtr = Marshal.AllocHGlobal(size);
            // The input buffer is large enough for both the given settings and the size the driver
            // expects to read.
            var inPtr = Marshal.AllocHGlobal(Math.Max(size, devmode.Length));
            try
            {
                Marshal.Copy(devmode, 0, inPtr, devmode.Length);
                if (DocumentPropertiesW(IntPtr.Zero, hPrinter, printer, outPtr, inPtr, DM_IN_BUFFER | DM_OUT_BUFFER) != IDOK)
                    return null;
                var result = new byte[size];
                Marshal.Copy(outPtr, result, 0, size);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(outPtr);
                Marshal.FreeHGlobal(inPtr);
            }
        }
        finally { ClosePrinter(hPrinter); }
    }

    /// <summary>
    /// Runs the settings path against each printer installed here: merging, validation, copies,
    /// device names, landscape layout, the remembered choice, trays and caps. On the system PDF
    /// printer, when one is found, it also checks that a change of the Windows preferences clears
    /// what this run remembered. It returns the number of failed checks.
    /// </summary>
    public static int SelfTestProperties(Action<string> log)
    {
        int fails = 0;
        void Check(string printer, string what, bool ok)
        {
            log($"{(ok ? "OK  " : "FAIL")} [{printer}] {what}");
            if (!ok) fails++;
        }
        int tested = 0;
        string[] printers;
        try
        {
            using var server = new LocalPrintServer();
            printers = server.GetPrintQueues(
                new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.Name).ToArray();
        }
        catch (Exception ex)
        {
            log("FAIL no print spooler: " + ex.Message);
            return 1;
        }
        foreach (var printer in printers)
        {
            var own = GetDefaultDevMode(printer);
            // A printer whose driver gives no settings, or settings that are too short, is skipped
            // and not counted as tested.
            if (own == null || own.Length < 102)
            {
                log("SKIP [" + printer + "] the driver gives no settings (offline/network printer?)");
                continue;
            }
            tested++;
            int privateBytes = BitConverter.ToUInt16(own, 70); // dmDriverExtra
            log($"     [{printer}] driver settings {own.Length} bytes ({privateBytes} private), {Describe(own)}");
            // The application's choices: landscape, 2 copies.
            var app = new byte[220];
            // A bare application DEVMODE: dmSize 220, dmFields 0x101 (orientation and copies),
            // orientation 2, copies 2, and no device name.
            BitConverter.GetBytes((ushort)220).CopyTo(app, 68);
            BitConverter.GetBytes(0x101u).CopyTo(app, 72);
            BitConverter.GetBytes((short)2).CopyTo(app, 76);
            BitConverter.GetBytes((short)2).CopyTo(app, 86);
            var merged = MergeOnto(own, app);
            var validated = Validate(printer, merged!);
            Check(printer, "the driver accepts its settings with the application's choices on top", validated != null);
            if (validated == null) continue;
            // Merging and validation must keep the driver's private part: the same dmDriverExtra
            // and the same total length as the driver's own settings.
            Check(printer, "the driver's private part is kept",
                BitConverter.ToUInt16(validated, 70) == privateBytes && validated.Length == own.Length);
            // DC_ORIENTATION returns 0 when the driver has no landscape, so only a positive answer
            // makes landscape expected.
            bool landscape = DeviceCapabilitiesW(printer, null, 17, IntPtr.Zero, IntPtr.Zero) > 0; // DC_ORIENTATION
            if (landscape)
                Check(printer, "landscape is in the result", BitConverter.ToInt16(validated, 76) == 2);
            else
                log("     [" + printer + "] the driver offers no landscape: that choice is not expected back");
            byte[]? played = merged;
            int times = CopiesToPlay(printer, ref played);
            bool driverCopies = BitConverter.ToInt16(validated, 86) == 2;
            // Either the driver keeps both copies and the job plays once, or CopiesToPlay must
            // play it twice with dmCopies set to 1.
            Check(printer, driverCopies ? "2 copies are made by the driver"
                    : $"the driver drops the copies: the client plays the job {times} times with 1 copy each",
                driverCopies ? times == 1 : times == 2 && played != null && BitConverter.ToInt16(played, 86) == 1);
            Check(printer, "the settings belong to this printer's driver", BelongsTo(validated, printer));
            var validatedPtr = Marshal.AllocHGlobal(validated.Length);
            try
            {
                Marshal.Copy(validated, 0, validatedPtr, validated.Length);
                // When no information context opens with the validated settings, the driver's own
                // settings are tried. If those fail too, the printer is skipped for this check;
                // otherwise the check fails.
                var ic = CreateICW("WINSPOOL", printer, null, validatedPtr);
                if (ic == IntPtr.Zero)
                {
                    var ownPtr = Marshal.AllocHGlobal(own.Length);
                    Marshal.Copy(own, 0, ownPtr, own.Length);
                    var ownIc = CreateICW("WINSPOOL", printer, null, ownPtr);
                    Marshal.FreeHGlobal(ownPtr);
                    if (ownIc != IntPtr.Zero) DeleteDC(ownIc);
                    if (ownIc == IntPtr.Zero)
                        log("SKIP [" + printer + "] the driver opens no information context on this PC even with its own settings");
                    else
                        Check(printer, "an information context opens with them", false);
                }
                else
                {
                    var width = GetDeviceCaps(ic, HORZRES);
                    var height = GetDeviceCaps(ic, VERTRES);
                    var portrait = (byte[])validated.Clone();
                    BitConverter.GetBytes((short)1).CopyTo(portrait, 76);
                    var portraitPtr = Marshal.AllocHGlobal(portrait.Length);
                    Marshal.Copy(portrait, 0, portraitPtr, portrait.Length);
                    var portraitIc = CreateICW("WINSPOOL", printer, null, portraitPtr);
                    Marshal.FreeHGlobal(portraitPtr);
                    var portraitW = portraitIc == IntPtr.Zero ? 0 : GetDeviceCaps(portraitIc, HORZRES);
                    var portraitH = portraitIc == IntPtr.Zero ? 0 : GetDeviceCaps(portraitIc, VERTRES);
                    if (portraitIc != IntPtr.Zero) DeleteDC(portraitIc);
                    // Landscape is confirmed when the landscape printable area is the portrait one
                    // turned, with width and height swapped and not square. If no portrait context
                    // opens, the width must exceed the height.
                    if (landscape)
                        Check(printer, $"the page is laid out in landscape ({width}x{height}, portrait {portraitW}x{portraitH})",
                            portraitIc == IntPtr.Zero ? width > height
                                : width == portraitH && height == portraitW && width != height);
                    DeleteDC(ic);
                }
            }
            finally { Marshal.FreeHGlobal(validatedPtr); }

            // A DEVMODE naming another printer, with the same application choices, must resolve to
            // this printer's name and private part, and keep landscape when the driver offers it.
            // The check is skipped for the printer that is named.
            var foreign = (byte[])app.Clone();
            System.Text.Encoding.Unicode.GetBytes("Microsoft Print To PDF").CopyTo(foreign, 0);
            if (!printer.StartsWith("Microsoft Print To PDF", StringComparison.OrdinalIgnoreCase))
            {
                var resolvedForeign = ResolveDevMode(printer, foreign);
                Check(printer, "a job DEVMODE of the server's reference printer becomes this printer's settings (its name and private part)",
                    resolvedForeign != null && BelongsTo(resolvedForeign, printer)
                    && BitConverter.ToUInt16(resolvedForeign, 70) == privateBytes
                    && (!landscape || BitConverter.ToInt16(resolvedForeign, 76) == 2));
            }
            // Once a choice is remembered, the next job must start from exactly that choice with
            // the application's values on top.
            Remember(printer, validated);
            var next = ResolveDevMode(printer, app);
            Check(printer, "the next job starts from the settings chosen in the properties dialog",
                next != null && next.AsSpan().SequenceEqual(MergeOnto(validated, app)));
            // A tray chosen by the application, code 261 with the DM_DEFAULTSOURCE bit, must
            // survive the merge onto the driver's settings.
            var trayJob = (byte[])app.Clone();
            BitConverter.GetBytes(0x200u).CopyTo(trayJob, 72); // DM_DEFAULTSOURCE
            BitConverter.GetBytes((short)261).CopyTo(trayJob, 88);
            var withTray = MergeOnto(own, trayJob)!;
            Check(printer, "a tray chosen by the application is kept",
                BitConverter.ToInt16(withTray, 88) == 261 && (BitConverter.ToUInt32(withTray, 72) & 0x200u) != 0);
            // The remembered choice is dropped so the caps query below reads the driver's own
            // settings.
            s_chosen.TryRemove(printer, out _);
            // DC_PAPERS, DC_PAPERSIZE, DC_BINS, DC_DUPLEX, DC_BINNAMES, DC_ENUMRESOLUTIONS, DC_PAPERNAMES, DC_COLORDEVICE
            var caps = new[] { 2, 3, 6, 7, 12, 13, 16, 32 };
            var watch = Stopwatch.StartNew();
            // Indexes into the answer follow the caps array: 0 papers, 1 paper sizes, 2 bins, 3
            // duplex, 4 bin names, 5 resolutions, 6 paper names, 7 color.
            var answer = QueryCaps(new PrinterCapsRequest(0, printer, caps));
            log($"     [{printer}] settings and capabilities read in {watch.ElapsedMilliseconds} ms");
            Check(printer, "the settings it prints with are its driver's (the user's preferences)",
                answer.DevMode != null && answer.DevMode.AsSpan().SequenceEqual(own));
            var papers = answer.Counts[0];
            // Each paper needs a 2-byte code, an 8-byte size and a 128-byte name, and the three
            // counts must agree.
            Check(printer, $"its papers are listed ({papers}), with sizes and names for each",
                papers > 0 && answer.Data[0].Length == papers * 2 && answer.Counts[1] == papers
                && answer.Data[1].Length == papers * 8 && answer.Counts[6] == papers
                && answer.Data[6].Length == papers * 128);
            // Bins pass when not answered (a count below 0), or when there are 2 bytes per bin and
            // as many names as bins.
            Check(printer, $"its trays are listed with their names ({answer.Counts[2]})",
                answer.Counts[2] < 0 || answer.Data[2].Length == answer.Counts[2] * 2 && answer.Counts[4] == answer.Counts[2]);
            var firstPaper = papers > 0
                ? System.Text.Encoding.Unicode.GetString(answer.Data[6], 0, 128).Split('\0')[0] : "";
            var firstTray = answer.Counts[4] > 0
                ? System.Text.Encoding.Unicode.GetString(answer.Data[4], 0, 48).Split('\0')[0] : "";
            log($"     [{printer}] {papers} paper(s) (first '{firstPaper}'), {answer.Counts[2]} tray(s) (first '{firstTray}'), " +
                $"duplex {answer.Counts[3]}, color {answer.Counts[7]}, {answer.Counts[5]} resolution(s)");
        }
        // The preferences check needs the PDF printer; without one it is not run.
        var pdf = printers.FirstOrDefault(n => n.StartsWith("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
        if (pdf != null)
        {
            var pdfOwn = GetDefaultDevMode(pdf);
            if (pdfOwn != null && pdfOwn.Length >= 102)
            {
                var pdfValidated = Validate(pdf, pdfOwn);
                if (pdfValidated != null)
                {
                    // A choice is remembered first, then the Windows preferences are switched to
                    // the other of two paper codes, and the watcher thread is expected to drop the
                    // remembered choice.
                    var chosen = (byte[])pdfValidated.Clone();
                    BitConverter.GetBytes((short)2).CopyTo(chosen, 76);
                    Remember(pdf, chosen);
                    short paper = BitConverter.ToInt16(pdfValidated, 78) == 7 ? (short)9 : (short)7;
                    var preferences = (byte[])pdfValidated.Clone();
                    BitConverter.GetBytes(paper).CopyTo(preferences, 78);
                    BitConverter.GetBytes(BitConverter.ToUInt32(preferences, 72) | 0x2u).CopyTo(preferences, 72);
                    bool applied = SetPreferences(pdf, Validate(pdf, preferences) ?? preferences);
                    // Waits up to 3 seconds, 30 steps of 100 ms, for the watcher to clear the
                    // remembered choice.
                    for (int i = 0; i < 30 && s_chosen.ContainsKey(pdf); i++)
                        Thread.Sleep(100);
                    Check(pdf, "printing preferences changed in Windows were applied", applied);
                    Check(pdf, "they drop the settings chosen in this run's properties dialog", !s_chosen.ContainsKey(pdf));
                    var after = BaseDevMode(pdf);
                    Check(pdf, $"the next job starts from the new preferences (paper {paper})",
                        after != null && BitConverter.ToInt16(after, 78) == paper);
                    // The printer's previous preferences are written back whatever the checks
                    // found.
                    SetPreferences(pdf, pdfValidated);
                }
            }
        }
        log(fails == 0 ? $"PRINTER PROPERTIES OK ({tested} printer(s))" : $"PRINTER PROPERTIES FAILED ({fails})");
        return fails;
    }

    /// Writes the user's printing preferences for a printer (PRINTER_INFO_9).
    private static bool SetPreferences(string printer, byte[] devmode)
    {
        if (!OpenPrinterW(printer, out var hPrinter, IntPtr.Zero)) return false;
        var dmPtr = Marshal.AllocHGlobal(devmode.Length);
        // PRINTER_INFO_9 holds a single pointer to the DEVMODE, so the info block is one pointer,
        // written with the address of the copied settings. Level 9 sets the per-user settings.
        var info = Marshal.AllocHGlobal(IntPtr.Size);
        try
        {
            Marshal.Copy(devmode, 0, dmPtr, devmode.Length);
            Marshal.WriteIntPtr(info, dmPtr);
            return SetPrinterW(hPrinter, 9, info, 0);
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(dmPtr);
            ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// A one-line summary of the public DEVMODE fields for the log, read at their fixed offsets;
    /// the DEVMODE must be at least 96 bytes long.
    /// </summary>
    private static string Describe(byte[] dm)
        => $"orientation {BitConverter.ToInt16(dm, 76)}, paper {BitConverter.ToInt16(dm, 78)}, " +
           $"copies {BitConverter.ToInt16(dm, 86)}, quality {BitConverter.ToInt16(dm, 90)}, " +
           $"color {BitConverter.ToInt16(dm, 92)}, duplex {BitConverter.ToInt16(dm, 94)}, " +
           $"driver extra {BitConverter.ToUInt16(dm, 70)} bytes";

    /// <summary>
    /// Reference page of the job, in the server's device pixels: printable size, dpi, offset of the
    /// printable area and physical sheet size. A PhysW or PhysH of 0 makes ComputeDestRect derive
    /// the sheet from the size and offsets.
    /// </summary>
    public readonly record struct RefPage(int Width, int Height, int DpiX, int DpiY,
        int OffsetX, int OffsetY, int PhysW, int PhysH);

    /// <summary>
    /// This printer's page as GetDeviceCaps reports it: printable size, dpi, offsets and physical
    /// sheet, in that order.
    /// </summary>
    public readonly record struct DevicePage(int Horz, int Vert, int DpiX, int DpiY,
        int OffsetX, int OffsetY, int PhysW, int PhysH);

    /// <summary>
    /// A device rectangle in printer pixels, relative to the corner of the printable area. With
    /// physical placement, Left and Top may be negative.
    /// </summary>
    public readonly record struct DestRect(int Left, int Top, int Right, int Bottom)
    {
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    /// <summary>
    /// GDI's DOCINFOW for StartDoc; lpszDatatype stays null, fwType stays 0, and cbSize is set to
    /// the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO
    {
        public int cbSize;
        public string lpszDocName;
        public string? lpszOutput;
        public string? lpszDatatype;
        public uint fwType;
    }

    /// <summary>
    /// DOC_INFO_1 for StartDocPrinter at level 1 on the RAW path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        public string pDocName;
        public string? pOutputFile;
        public string pDatatype;
    }

    /// <summary>
    /// Callback for EnumEnhMetaFile. record points to the current record, whose first 32 bits are
    /// its type, and a return of 0 stops the enumeration.
    /// </summary>
    private delegate int EnhMetaFileProc(IntPtr hdc, IntPtr handleTable, IntPtr @record, int handles, IntPtr data);

    /// <summary>
    /// Mirrors PRINTDLGEX field by field with the default sequential layout. lStructSize is set
    /// from its marshalled size, so the field order and types must not change.
    /// </summary>
    private struct PRINTDLGEX
    {
        public uint lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hDevMode;
        public IntPtr hDevNames;
        public IntPtr hDC;
        public uint Flags;
        public uint Flags2;
        public uint ExclusionFlags;
        public uint nPageRanges;
        public uint nMaxPageRanges;
        public IntPtr lpPageRanges;
        public uint nMinPage;
        public uint nMaxPage;
        public uint nCopies;
        public IntPtr hInstance;
        public IntPtr lpPrintTemplateName;
        public IntPtr lpCallback;
        public uint nPropertyPages;
        public IntPtr lphPropertyPages;
        public uint nStartPage;
        public uint dwResultAction;
    }

    /// <summary>
    /// Win32 RECT with four 32-bit edges, passed by reference to EnumEnhMetaFile.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
