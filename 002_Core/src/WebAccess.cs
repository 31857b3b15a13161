using System.Security.Cryptography;
using System.Text;

namespace Seamless.Core;

/// <summary>
/// Constants and checks for browser access to this agent.
/// </summary>
public static class WebAccess
{
    public const string CookieName = "seamless_web";

    /// <summary>Prefix that marks a device token.</summary>
    public const string DeviceTokenPrefix = "sld_";

    public const string ApiPath = "/api/web";

    public const int LocalAgentPort = 47443;

    public const string ProtocolScheme = "seamless";

    /// <summary>
    /// A browser origin is same-origin only if it matches scheme, host AND port.
    /// Host alone would accept the same host on another port or scheme.
    /// </summary>
    public static bool IsSameOrigin(string? origin, string scheme, string host)
    {
        if (string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(host))
        {
            return false;
        }
        if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? o) ||
            o.AbsolutePath is not ("/" or ""))
        {
            return false;
        }
        if (!Uri.TryCreate(scheme + "://" + host, UriKind.Absolute, out Uri? d))
        {
            return false;
        }
        return o.Scheme.Equals(d.Scheme, StringComparison.OrdinalIgnoreCase)
            && o.Host.Equals(d.Host, StringComparison.OrdinalIgnoreCase)
            && o.Port == d.Port;
    }

    /// <summary>
    /// A device token authorises exactly three routes: reading files, staging
    /// files, and identifying the device. Everything else needs a full login.
    /// </summary>
    public static bool DeviceTokenAllows(string method, string path)
    {
        // Method and path both match case-insensitively but exactly. A trailing slash or any other
        // suffix on the path falls through to false.
        if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
            path.Equals("/api/files/read", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (method.Equals("PUT", StringComparison.OrdinalIgnoreCase) &&
            path.Equals("/api/files/stage", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
               path.Equals("/api/web/device", StringComparison.OrdinalIgnoreCase);
    }

    public static string NewToken(string prefix = "")
    {
        byte[] bytes = RandomNumberGenerator.GetBytes(32);
        // Gives base64url without padding. 32 bytes make 43 characters, so with the "sld_" prefix
        // the token is 47 long, inside IsWellFormed's 40–64 range.
        return prefix + Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string HashToken(string token)
    {
        // Gives 64 uppercase hex characters. Stored hashes compare equal only if they were
        // produced the same way.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }

    public static bool IsWellFormed(string? token)
    {
        // The length bounds and character set cover NewToken output with or without the device
        // prefix. Null fails the check.
        return token is { Length: >= 40 and <= 64 } &&
               token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }
}

public sealed record WebLoginRequest(string Username, string Password);

/// <summary>What a workbook learns when it asks for this device's configuration.</summary>
public sealed record WebConfigDto(
    bool Enabled,
    string? Version = null,
    string? Thumbprint = null,
    bool? SerialPorts = null,
    // ── White-label identity of the deployment ──
    string? Server = null,
    int? DesktopPort = null,
    string? BrandName = null,
    string? BrandTagline = null,
    string? BrandColor = null,
    string? Logo = null,
    string? Build = null);

/// <summary>A device token together with its expiry.</summary>
public sealed record DeviceTokenDto(string Token, DateTime ExpiresUtc);

public sealed record DeviceWhoAmI(string Username, DateTime ExpiresUtc);

/// <summary>A request relayed by the native-messaging host.</summary>
public sealed record NativeHostRequest(
    int Id,
    string Op,
    string? Origin = null,
    string? Server = null,
    string? Token = null,
    System.Text.Json.JsonElement? Message = null);
