using System.Globalization;

namespace Seamless.Core;

/// <summary>
/// Converts between the stored server address (an https URI carrying host
/// and port) and the wizard's separate Host / Port fields.
/// </summary>
public static class ServerAddress
{
    public const int DefaultPort = 7443;

    /// <summary>
    /// Builds the wizard's Host / Port pair from a stored server address.
    /// An unparseable address yields (empty host, default port) rather than a
    /// failed load — the operator still gets a populated, editable form.
    /// </summary>
    public static (string Host, string Port) Split(string server)
    {
        if (!Uri.TryCreate(server, UriKind.Absolute, out Uri? parsed) || parsed.Host.Length <= 0)
        {
            return ("", DefaultPort.ToString(CultureInfo.InvariantCulture));
        }
        return (parsed.Host, parsed.Port.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Builds the stored server address from the wizard's raw Host / Port text.
    /// The host is TRIMMED and VALIDATED before use: the stored address is a
    /// URI, so a pasted host with a space becomes %20 and the client then asks
    /// a server whose certificate has no such name.
    ///
    /// The port must be a number from 1 to 65535; anything else, blank
    /// included, is reported as a problem.
    ///
    /// The builder adds https and the port — a pasted scheme or port collapses
    /// to the bare origin. Returns null (with problem set) when the host does
    /// not form a clean origin or the port is invalid.
    /// </summary>
    public static string? Join(string host, string port, out string problem)
    {
        host = host.Trim();     // stray spaces from paste/typing never reach the cert CN
        problem = "";
        string probe = host.Contains("://", StringComparison.Ordinal) ? host : "https://" + host;
        if (!Uri.TryCreate(probe, UriKind.Absolute, out Uri? parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps ||
            parsed.Host.Length == 0 ||
            parsed.AbsolutePath != "/" ||
            parsed.Query.Length > 0 ||
            parsed.UserInfo.Length > 0)
        {
            problem = "Endereço inválido: informe só o IP ou o nome do servidor (ex.: 192.168.0.10).";
            return null;
        }
        // NumberStyles.None rejects signs, inner spaces and separators, so "+80" and "7,443" fail.
        // Surrounding blanks are already trimmed off.
        if (!int.TryParse(port.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int parsedPort) ||
            parsedPort is < 1 or > 65535)
        {
            problem = "Porta inválida: informe um número de 1 a 65535 (padrão " + DefaultPort + ").";
            return null;
        }
        var builder = new UriBuilder(Uri.UriSchemeHttps, parsed.Host, parsedPort);
        return builder.Uri.GetLeftPart(UriPartial.Authority);
    }
}
