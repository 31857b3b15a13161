using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Seamless.Core;

/// <summary>
/// Atualização do cliente distribuída pelo próprio servidor: /api/client/update responde a versão e o
/// SHA-256 do setup; o cliente baixa de /api/client/setup.
/// </summary>
public sealed record ClientUpdateDto(string Version, string Sha256, string Build = null);

public static partial class ClientUpdate
{
    public const string InfoPath = "/api/client/update";
    public const string SetupPath = "/api/client/setup";

    /// <summary>
    /// Two to four numeric parts, e.g. "SeamlessClient-Setup-1.4.2.exe" gives 1.4.2.
    /// </summary>
    [GeneratedRegex(@"^SeamlessClient-Setup-(\d+(?:\.\d+){1,3})\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex SetupRx();

    public static Version VersionOfSetup(string fileName)
    {
        var m = SetupRx().Match(fileName);
        return m.Success && Version.TryParse(m.Groups[1].Value, out var v) ? v : null;
    }

    /// <summary>Se <paramref name="offered"/> (versão do setup oferecido) é mais nova que a instalada.</summary>
    public static bool IsNewer(string offered, string current)
        => IsNewer(offered, null, current);

    /// <summary>
    /// Se <paramref name="offered"/> é mais nova que a instalada. Com a mesma versão X.Y.Z, o
    /// identificador da compilação informado pelo servidor desempata contra o que o cliente compilou.
    /// </summary>
    public static bool IsNewer(string offered, string offeredBuild, string current)
    {
        // Text after '+' or a space is cut off before parsing; unparsable versions never offer an
        // update.
        if (!Version.TryParse(offered, out var o)
            || !Version.TryParse(current.Split('+', ' ')[0], out var c)) return false;
        // System.Version treats 1.4 as older than 1.4.0, since a missing part counts as -1.
        if (o != c) return o > c;
        var cb = BuildOf(current);
        // Any differing valid build wins, not only a later one; with no local build there is no
        // tie-break.
        return cb is not null && IsBuild(offeredBuild) && offeredBuild != cb;
    }

    /// <summary>
    /// Identificador da compilação, depois de " build " ou de "+b" na versão (AAAAMMDD.NNNN). Nulo
    /// quando a versão não o traz.
    /// </summary>
    public static string BuildOf(string version)
    {
        var i = version.IndexOf(" build ", StringComparison.Ordinal);
        // 7 is the length of " build "; " build " is checked before "+b".
        var b = i >= 0 ? version[(i + 7)..] : (i = version.IndexOf("+b", StringComparison.Ordinal)) >= 0 ? version[(i + 2)..] : null;
        return IsBuild(b) ? b : null;
    }

    private static bool IsBuild(string b)
        => b is { Length: 13 } && b[8] == '.' && b.Remove(8, 1).All(char.IsAsciiDigit);
}
