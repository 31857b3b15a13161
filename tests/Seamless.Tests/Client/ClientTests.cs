/*
 * Tests the client's non-WPF pieces against the temporary per-user folder and loopback port name
 * that PerUserFolder sets before any test runs. The placement self-test writes its own log, which
 * is checked for its final verdict. The settings test saves a file, overrides parts of it through
 * SEAMLESS_* variables, and then confirms the file is unchanged once the variables are cleared.
 * Further tests cover the client log's level filter, local file grants for files and folders, and
 * the COM service's replies gathered from its send callback.
 */
using System.Text.Json;
using Seamless.Client;
using Seamless.Core;

namespace Seamless.Tests.Client;

/// The client's jobs that run without WPF: the placement self-test, settings, log, local file grants, COM ports.
public class ClientTests
{
    [Fact]
    public void The_placement_self_test_passes()
    {
        // Each run gets a fresh folder, so placement.log holds only this run's lines; the last
        // line must be the overall verdict.
        var dir = Directory.CreateTempSubdirectory("seamless-placement-").FullName;

        Assert.Equal(0, SelfTestPlacement.Run(dir));
        Assert.Equal("PLACEMENT ALL PASS", File.ReadAllLines(Path.Combine(dir, "placement.log"))[^1]);
    }

    [Fact]
    public void Settings_are_saved_and_loaded_back_under_the_seamless_variables()
    {
        // XDG_DATA_HOME points at the temporary folder set by PerUserFolder's module initializer,
        // so the settings file never touches the real profile.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, ClientConfig.FilePath);
        new ClientConfig { Server = "https://srv:7443", Username = "ana", Password = "s", Thumbprint = "AB", LogRetentionDays = 30,
            Fullscreen = "always", Scale = "125%", ShowMetrics = true, WebOrigins = ["https://web"] }.Save();
        Assert.Contains("\"logRetentionDays\": 30", File.ReadAllText(ClientConfig.FilePath));

        Environment.SetEnvironmentVariable("SEAMLESS_FULLSCREEN", "never");
        Environment.SetEnvironmentVariable("SEAMLESS_SCALE", "200%");
        ClientConfig.Load().Save();   // as the callers save when SEAMLESS_SERVER is unset: the file keeps its own values
        Environment.SetEnvironmentVariable("SEAMLESS_SERVER", "https://other:8443");
        Environment.SetEnvironmentVariable("SEAMLESS_USER", "bot");
        try
        {
            var cfg = ClientConfig.Load();
            // The variable names a different server from the file's, so the stored password and
            // thumbprint are not used and come back empty, while the user name comes from
            // SEAMLESS_USER.
            Assert.Equal(("https://other:8443", "bot", "", ""), (cfg.Server, cfg.Username, cfg.Password, cfg.Thumbprint));
            Assert.Equal(("always", "125%", true, 30), (cfg.Fullscreen, cfg.Scale, cfg.ShowMetrics, cfg.LogRetentionDays));

            Environment.SetEnvironmentVariable("SEAMLESS_SERVER", "https://SRV:7443/");
            cfg = ClientConfig.Load();
            Assert.Equal(("bot", "s", "AB"), (cfg.Username, cfg.Password, cfg.Thumbprint));
            Assert.True(ClientEnvironment.ManagesConnection && cfg.HasCredentials);
        }
        finally
        {
            // Clearing these variables keeps the SEAMLESS_* overrides from leaking into other
            // tests in the same process.
            foreach (var name in new[] { "SEAMLESS_FULLSCREEN", "SEAMLESS_SCALE", "SEAMLESS_SERVER", "SEAMLESS_USER" })
                Environment.SetEnvironmentVariable(name, null);
        }
        // After the overrides are gone, the file still holds the first save, so loading under the
        // variables never wrote them back.
        var saved = ClientConfig.Load();
        Assert.Equal(("https://srv:7443", "ana", "always"), (saved.Server, saved.Username, saved.Fullscreen));
        Assert.Equal(["https://web"], saved.WebOrigins!);

        // An unreadable file gives defaults instead of an exception: 14 days of log retention,
        // "auto" fullscreen and no credentials.
        File.WriteAllText(ClientConfig.FilePath, "{ not json");
        Assert.Equal((14, "auto", false), (ClientConfig.Load().LogRetentionDays, ClientConfig.Load().Fullscreen, ClientConfig.Load().HasCredentials));
    }

    [Fact]
    public void A_client_log_line_lands_in_the_day_file()
    {
        // Starting at Warning drops the Info line; raising the level to Debug afterwards lets the
        // Debug line through, and Flush writes it before the file is read.
        ClientLog.Init("Warning", 14);
        ClientLog.Info("Test", "below the level");
        ClientLog.SetLevel("Debug");
        ClientLog.Debug("Test", "uma linha");
        ClientLog.Flush();

        // The day file is named by the local date, for example client-20250301.log.
        var text = File.ReadAllText(Path.Combine(ClientLog.Directory, $"client-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("DBG [Test] uma linha", text);
        Assert.DoesNotContain("below the level", text);
    }

    [Fact]
    public void Only_a_granted_file_or_a_file_under_a_granted_folder_may_be_written()
    {
        var dir = Directory.CreateTempSubdirectory("seamless-grants-").FullName;
        var file = Path.Combine(dir, "nota.txt");
        var folder = Path.Combine(dir, "pasta");

        Assert.False(LocalFileGrants.IsGranted(file));
        LocalFileGrants.Grant(file);
        LocalFileGrants.GrantFolder(folder);

        Assert.True(LocalFileGrants.IsGranted(file));
        // A ".part" companion of a granted file counts as granted too.
        Assert.True(LocalFileGrants.IsGranted(file + ".part"));
        Assert.True(LocalFileGrants.IsGranted(Path.Combine(folder, "sub", "relatorio.pdf")));
        Assert.False(LocalFileGrants.IsGranted(Path.Combine(folder, "setup.exe")));
        Assert.False(LocalFileGrants.IsGranted(Path.Combine(dir, "outro.txt")));
        // A sibling folder whose name only starts with the granted folder's path must not match,
        // so the prefix check respects the directory separator.
        Assert.False(LocalFileGrants.IsGranted(folder + "-irma" + Path.DirectorySeparatorChar + "x.txt"));
        // The grant is stored in local-files.json next to the settings file; doubled backslashes
        // are undone because JSON escapes them on Windows paths.
        Assert.Contains(file, File.ReadAllText(Path.Combine(Path.GetDirectoryName(ClientConfig.FilePath)!, "local-files.json")).Replace("\\\\", "\\"));
    }

    [Fact]
    public void The_loopback_port_writes_back_and_a_name_that_is_no_serial_port_is_refused()
    {
        var sent = new List<Message>();
        // Every message the service sends is collected; the lock keeps the list consistent if the
        // callback runs on another thread.
        using var com = new ComService(m => { lock (sent) sent.Add(m); return Task.CompletedTask; });

        // The loopback name comes from SEAMLESS_COM_LOOPBACK, and bytes written to it are sent
        // back as ComData.
        Assert.True(com.Handle(new ComOpen(1, PerUserFolder.Loopback)));
        Assert.True(com.Handle(new ComWrite(1, [0x41, 0x0D])));
        // A pipe path is not accepted as a port, but Handle still reports the message as consumed
        // and answers with a failed ComOpenResult.
        Assert.True(com.Handle(new ComOpen(2, @"\\.\PIPE\x")));
        Assert.Equal(1, com.OpenPorts);
        Assert.True(com.Handle(new ComClose(1)));
        Assert.True(com.Handle(new ComWrite(1, [0x42])));   // closed: consumed, nothing sent
        Assert.False(com.Handle(new TextInput("x")));

        // There are three sends: the open result for port 1, the echoed data, and the refusal for
        // port 2. Closing and writing to a closed port send nothing, and TextInput is not a COM
        // message, so Handle returns false.
        Assert.Equal(3, sent.Count);
        Assert.Equal(new ComOpenResult(1, true, null!, 16 | 32), sent[0]);
        Assert.Equal([0x41, 0x0D], Assert.IsType<ComData>(sent[1]).Data);
        Assert.Equal(new ComOpenResult(2, false, "Porta inválida"), sent[2]);
        Assert.Equal(0, com.OpenPorts);
    }
}
