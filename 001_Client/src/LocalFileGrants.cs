/*
 * Keeps a registry of authorized local paths, each mapped to the UTC time it was last granted or
 * renewed, stored as JSON next to the client config file. The registry loads lazily on first use
 * and is only touched while holding Gate. Grant adds or renews an entry, prunes old ones and
 * rewrites the file. Refresh renews the entry that covers a path at most once a day. IsGranted
 * checks an exact match first, then a base name for temporary downloads, then any ancestor folder
 * grant. A missing or unreadable file gives an empty registry, so nothing is granted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Seamless.Core;
namespace Seamless.Client;
/// <summary>
/// Arquivos e pastas locais autorizados, com validade móvel, guardados ao lado da configuração
/// do usuário. Nenhum registro ⇒ fail fechado.
/// </summary>
internal static class LocalFileGrants {
    /// <summary>
    /// Entries older than this are ignored by IsGranted and removed on the next Grant, so a grant
    /// lasts only while it keeps being renewed.
    /// </summary>
    static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);
    const int MaxEntries = 2000; // cap do registro.
    static readonly string FilePath = Path.Combine(Path.GetDirectoryName(ClientConfig.FilePath)!, "local-files.json");
    static readonly Lock Gate = new();
    static Dictionary<string, DateTime>? _grants; // caminho normalizado ⇒ último uso/renovação (pasta com barra final).

    /// <summary>
    /// Returns null for paths GetFullPath rejects, and every caller treats null as nothing to grant
    /// or not granted.
    /// </summary>
    static string? Normalize(string path) {
        try { return Path.GetFullPath(path); } catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }
    /// <summary>
    /// Must be called under Gate; once the field is set the file is never re-read, so a failed read
    /// leaves an empty registry for this process.
    /// </summary>
    static Dictionary<string, DateTime> Grants() {
        if (_grants is not null) return _grants;
        // Case-insensitive to match Windows paths, and loaded keys that differ only in case
        // collapse into one, with the last one winning.
        _grants = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        try {
            if (File.Exists(FilePath)) {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(FilePath));
                if (loaded is not null) foreach (var (path, seen) in loaded) _grants[path] = seen;
            }
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { ClientLog.Warn("Files", $"Could not read {FilePath}", e); }
        return _grants;
    }
    public static void Grant(string path) {
        var full = Normalize(path);
        if (full is null) return;
        lock (Gate) {
            var g = Grants();
            // The timestamp is set before pruning, so the new entry survives both cleanup passes.
            g[full] = DateTime.UtcNow;
            var cutoff = DateTime.UtcNow - Lifetime;
            // Keys are copied with ToList because the dictionary cannot be modified while it is
            // being enumerated.
            foreach (var expired in g.Where(e => e.Value < cutoff).Select(e => e.Key).ToList()) g.Remove(expired);
            // With 2003 entries, the 3 with the oldest timestamps are removed.
            if (g.Count > MaxEntries) foreach (var oldest in g.OrderBy(e => e.Value).Take(g.Count - MaxEntries).Select(e => e.Key).ToList()) g.Remove(oldest);
            // A write failure is only logged, and the in-memory grant still holds until the
            // process exits.
            try { AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(g)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ClientLog.Warn("Files", $"Could not write {FilePath}", e); }
        }
    }
    /// <summary>Autoriza uma pasta inteira (com barra final).</summary>
    public static void GrantFolder(string folder) {
        var full = Normalize(folder);
        // Both "C:\Docs" and "C:\Docs\" become "C:\Docs\", and that trailing separator is what
        // marks the key as a folder.
        if (full is not null) Grant(full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
    }
    public static void Refresh(string path) {
        var full = Normalize(path);
        if (full is null) return;
        string? owner;
        lock (Gate) {
            var g = Grants();
            // An exact key wins; otherwise the longest folder key that prefixes the path is the
            // nearest covering folder.
            owner = g.ContainsKey(full) ? full : g.Keys.Where(k => k.EndsWith(Path.DirectorySeparatorChar) && full.StartsWith(k, StringComparison.OrdinalIgnoreCase)).OrderByDescending(k => k.Length).FirstOrDefault();
            // Entries renewed less than a day ago are skipped, which limits rewrites of the file.
            if (owner is null || DateTime.UtcNow - g[owner] < TimeSpan.FromDays(1)) return;
        }
        // Grant takes Gate itself and re-stamps, prunes and saves the owner key.
        Grant(owner);
    }
    /// <summary>
    /// Files with these extensions never inherit a folder grant, only an exact one.
    /// </summary>
    static readonly HashSet<string> RunnableExtensions = new(StringComparer.OrdinalIgnoreCase) {
        ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh",
        ".hta", ".msi", ".msp", ".lnk", ".url", ".dll", ".cpl", ".reg", ".inf", ".jar", ".appref-ms", ".library-ms", ".settingcontent-ms",
    };
    /// <summary>Um arquivo que o Windows roda, ou que fica sob as pastas do perfil, de inicialização, do Windows ou de programas, não herda a permissão da pasta ⇒ fail fechado.</summary>
    static bool FolderMayHold(string full) {
        if (RunnableExtensions.Contains(Path.GetExtension(full))) return false;
        foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup, Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }) {
            var root = Environment.GetFolderPath(folder);
            // The separator is added so that "C:\Program Files\" does not match "C:\Program Files
            // (x86)\...". An empty root means the folder is unavailable on this system.
            if (root.Length > 0 && full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }
    public static bool IsGranted(string path) {
        var full = Normalize(path);
        if (full is null) return false;
        var now = DateTime.UtcNow;
        lock (Gate) {
            var g = Grants();
            // An exact grant is checked before FolderMayHold, so it also covers runnable or
            // protected files.
            if (g.TryGetValue(full, out var seen) && now - seen < Lifetime) return true;
            if (!FolderMayHold(full)) return false;
            // Download temporário (ex.: .part) vale se o nome final, sem a última extensão, estiver autorizado.
            var ext = Path.GetExtension(full);
            // For "C:\Dl\a.zip.part" the extension is ".part", so the lookup is for "C:\Dl\a.zip".
            if (ext.Length > 1 && g.TryGetValue(full[..^ext.Length], out var baseSeen) && now - baseSeen < Lifetime) return true;
            // Only unexpired keys ending in the separator count as folders.
            return g.Any(e => e.Key.EndsWith(Path.DirectorySeparatorChar) && now - e.Value < Lifetime && full.StartsWith(e.Key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
