/*
 * Checks case-insensitively whether a name is COM1 through COM999.
 */
using System.Text.RegularExpressions;

namespace Seamless.Client;

public static class ComPorts
{
    /// <summary>
    /// COM0, COM01 and a trailing newline all fail the match.
    /// </summary>
    public static bool IsSerialPortName(string name) =>
        Regex.IsMatch(name, @"\ACOM[1-9][0-9]{0,2}\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
