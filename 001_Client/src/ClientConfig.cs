using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seamless.Client;

/// <summary>
/// The user's settings: client.json in the per-user folder, with web naming. <see cref="Load"/> lays the
/// connection given by <see cref="ClientEnvironment"/> (SEAMLESS_SERVER and the rest) over what the file says;
/// the other SEAMLESS_* values take their precedence where they are used, so a saved config keeps its own.
/// </summary>
public sealed class ClientConfig
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seamless", "client.json");

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string Server { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>SHA-256 of the server's certificate the user trusted.</summary>
    public string Thumbprint { get; set; } = "";
    public string LogLevel { get; set; } = "Information";
    public int LogRetentionDays { get; set; } = 14;
    /// <summary>"auto", "always" or "never".</summary>
    public string Fullscreen { get; set; } = "auto";
    /// <summary>The zoom of the pictures ("125%" or "1.25"); empty is automatic.</summary>
    public string? Scale { get; set; }
    public bool ShowMetrics { get; set; }
    /// <summary>More https origins whose pages may use the local agent.</summary>
    public string[]? WebOrigins { get; set; }

    [JsonIgnore]
    public bool HasCredentials => Server.Length > 0 && Username.Length > 0 && Password.Length > 0;

    public static ClientConfig Load()
    {
        ClientConfig cfg;
        try
        {
            cfg = File.Exists(FilePath) ? JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(FilePath), Json) ?? new() : new();
        }
        catch (JsonException ex)
        {
            ClientLog.Warn("Config", $"Unreadable {FilePath}: starting from the defaults", ex);
            cfg = new();
        }
        if (ClientEnvironment.Server is { } server)
        {
            // The saved password and approved certificate belong to the saved server only.
            if (!server.TrimEnd('/').Equals(cfg.Server.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                (cfg.Password, cfg.Thumbprint) = ("", "");
            cfg.Server = server;
            cfg.Username = ClientEnvironment.Username ?? cfg.Username;
            cfg.Password = ClientEnvironment.Password ?? cfg.Password;
            cfg.Thumbprint = ClientEnvironment.Thumbprint ?? cfg.Thumbprint;
        }
        return cfg;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
