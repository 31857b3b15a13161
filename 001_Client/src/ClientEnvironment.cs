using System.Globalization;

namespace Seamless.Client;

/// <summary>
/// The SEAMLESS_* environment variables. A connection given here (SEAMLESS_SERVER, with SEAMLESS_USER,
/// SEAMLESS_PASSWORD and SEAMLESS_THUMBPRINT) is the one used, and then nothing is saved: the
/// self-tests and managed deployments start this way.
/// </summary>
public static class ClientEnvironment
{
    static string? Get(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

    /// <summary>Minimum level of the client's log (a LogSeverity name).</summary>
    public static string? LogLevel => Get("SEAMLESS_LOG_LEVEL");

    public static string? Server => Get("SEAMLESS_SERVER");
    public static string? Username => Get("SEAMLESS_USER");
    public static string? Password => Get("SEAMLESS_PASSWORD");
    public static string? Thumbprint => Get("SEAMLESS_THUMBPRINT");

    /// <summary>The connection comes from the variables: it is not saved.</summary>
    public static bool ManagesConnection => Server is not null;

    /// <summary>"auto", "always" or "never".</summary>
    public static string? Fullscreen => Get("SEAMLESS_FULLSCREEN");

    /// <summary>The zoom of the pictures ("125%" or "1.25"); unset is automatic.</summary>
    public static string? Scale => Get("SEAMLESS_SCALE");

    /// <summary>Seconds after which the automatic reconnection gives up; null keeps trying.</summary>
    public static TimeSpan? ReconnectGiveUp =>
        int.TryParse(Get("SEAMLESS_RECONNECT_GIVEUP"), NumberStyles.None, CultureInfo.InvariantCulture, out var s) && s > 0
            ? TimeSpan.FromSeconds(s)
            : null;

    /// <summary>The port name that ComService opens as a loopback port (it writes back what it is given).</summary>
    public static string? ComLoopback => Get("SEAMLESS_COM_LOOPBACK");
}
