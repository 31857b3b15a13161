/*
 * Checks pure rule helpers with fixed inputs. These cover app permissions and their resolved
 * summary with warnings, server address join and split, same-origin and device-token route checks,
 * token format, version-then-build update comparison, certificate pin matching, and several small
 * lookups. None of these tests needs a server or any files.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Seamless.Core;

namespace Seamless.Tests.Core;

/// C7–C12: permissions, server address, web access, client update, certificate pinning and the small rules.
public class RulesTests
{
    /// <summary>
    /// Three apps, with "old" disabled, so Resolve can be shown to exclude and warn about it.
    /// </summary>
    static readonly AppDef[] Catalog = [new("calc", "Calculadora", @"C:\calc.exe"), new("erp", "ERP", @"C:\erp.exe"), new("old", "Antigo", @"C:\old.exe", Enabled: false)];

    [Fact]
    public void A_user_runs_what_his_list_or_his_group_grants()
    {
        // The group lists the name "ERP", and this grants the app whose id is "erp".
        var group = new GroupDto("caixa", "", ["ERP"]);

        Assert.True(Permissions.MayRun("erp", false, true, [], group));
        Assert.False(Permissions.MayRun("calc", false, true, ["calc"], group));   // the group governs
        Assert.True(Permissions.MayRun("calc", false, false, ["*"], null));
        Assert.False(Permissions.MayRun("calc", false, true, ["*"], null));       // missing group: none
        Assert.True(Permissions.MayRun("any", true, false, [], null));
    }

    [Fact]
    public void Resolve_says_what_a_user_gets_and_warns_about_what_does_not_hold()
    {
        // The user's own list is filtered against the catalog: "gone" is not in it and "old" is
        // disabled, so only "calc" remains and each gap gets its own warning.
        var own = Permissions.Resolve(false, false, false, ["calc", "gone", "old"], null, null, Catalog);
        Assert.Equal("own", own.AppsFrom);
        Assert.Equal(["calc"], own.Apps);
        Assert.Equal(
        [
            "Conta bloqueada: o usuário não consegue entrar.",
            "Liberados, mas não publicados mais: gone.",
            "Liberados, mas desativados na lista de aplicativos: old.",
        ], own.Warnings);

        // A group name with no matching group yields no apps, plus warnings about both the missing
        // group and the empty result.
        var lostGroup = Permissions.Resolve(false, true, true, [], "caixa", null, Catalog);
        Assert.Empty(lostGroup.Apps);
        Assert.Contains("O grupo “caixa” não existe mais: nada é herdado dele.", lostGroup.Warnings);
        Assert.Contains("Nenhum aplicativo liberado: o usuário entra e não vê nada para abrir.", lostGroup.Warnings);

        // The administrator gets every enabled catalog app, "calc" and "erp" but not "old",
        // whatever the own list says.
        var admin = Permissions.Resolve(true, true, false, ["calc"], null, null, Catalog);
        Assert.Equal(["calc", "erp"], admin.Apps);
        Assert.Equal("todos (administrador)", admin.DescribeAppsFrom(null));
        Assert.Contains("Administrador: vê todos os aplicativos; a seleção do usuário não restringe.", admin.Warnings);
    }

    [Fact]
    public void A_server_address_is_joined_from_host_and_port_and_split_back()
    {
        Assert.Equal("https://srv.local:8443", ServerAddress.Join("  srv.local ", "8443", out var problem));
        Assert.Equal("", problem);
        // A scheme and port typed into the host are replaced by the given port, here 9999 becoming
        // 7443.
        Assert.Equal("https://10.0.0.5:7443", ServerAddress.Join("https://10.0.0.5:9999", "7443", out _));
        Assert.Equal(("srv.local", "8443"), ServerAddress.Split("https://srv.local:8443"));
        // An unparsable address splits into an empty host and port 7443.
        Assert.Equal(("", "7443"), ServerAddress.Split("not an address"));

        foreach (var (host, port) in new[] { ("srv local", "7443"), ("srv/path", "7443"), ("user@srv", "7443"), ("http://srv", "7443"), ("", "7443") })
        {
            Assert.Null(ServerAddress.Join(host, port, out problem));
            Assert.StartsWith("Endereço inválido", problem);
        }
        // Ports must be numeric and between 1 and 65535; 0, 65536, blank, "80a" and "-1" are all
        // refused.
        foreach (var port in new[] { "0", "65536", "", "80a", "-1" })
        {
            Assert.Null(ServerAddress.Join("srv", port, out problem));
            Assert.StartsWith("Porta inválida", problem);
        }
    }

    [Fact]
    public void Web_access_needs_the_same_origin_and_a_device_token_opens_three_routes_only()
    {
        // The host is compared without regard to case, while scheme and port must match exactly;
        // an origin with a path, or no origin at all, is refused.
        Assert.True(WebAccess.IsSameOrigin("https://srv:7443", "https", "SRV:7443"));
        Assert.False(WebAccess.IsSameOrigin("https://srv:7444", "https", "srv:7443"));
        Assert.False(WebAccess.IsSameOrigin("http://srv:7443", "https", "srv:7443"));
        Assert.False(WebAccess.IsSameOrigin("https://srv:7443/page", "https", "srv:7443"));
        Assert.False(WebAccess.IsSameOrigin(null, "https", "srv"));

        // Methods match regardless of case ("put"), and only these three method-and-route pairs
        // are open to a device token.
        Assert.True(WebAccess.DeviceTokenAllows("GET", "/api/files/read"));
        Assert.True(WebAccess.DeviceTokenAllows("put", "/api/files/stage"));
        Assert.True(WebAccess.DeviceTokenAllows("GET", "/api/web/device"));
        Assert.False(WebAccess.DeviceTokenAllows("PUT", "/api/files/read"));
        Assert.False(WebAccess.DeviceTokenAllows("GET", "/api/apps"));

        // New tokens carry the "sld_" prefix and differ on every call. A trailing "!" or a short
        // string fails the format check, and the stored hash is 64 characters.
        var token = WebAccess.NewToken(WebAccess.DeviceTokenPrefix);
        Assert.StartsWith("sld_", token);
        Assert.True(WebAccess.IsWellFormed(token));
        Assert.NotEqual(token, WebAccess.NewToken(WebAccess.DeviceTokenPrefix));
        Assert.False(WebAccess.IsWellFormed(token + "!"));
        Assert.False(WebAccess.IsWellFormed("short"));
        Assert.Equal(64, WebAccess.HashToken(token).Length);
    }

    [Fact]
    public void An_offered_client_is_newer_by_version_then_by_build()
    {
        // The version decides first: a higher offered version wins even against an installed build
        // tag.
        Assert.True(ClientUpdate.IsNewer("1.2.4", "1.2.3"));
        Assert.False(ClientUpdate.IsNewer("1.2.3", "1.2.4+b20260101.0001"));
        // With equal versions, the build is compared, and it can be read from "+b…" or " build …"
        // in the installed string.
        Assert.True(ClientUpdate.IsNewer("1.2.3", "20260102.0001", "1.2.3+b20260101.0001"));
        Assert.True(ClientUpdate.IsNewer("1.2.3", "20260102.0001", "1.2.3 build 20260101.0001"));
        Assert.False(ClientUpdate.IsNewer("1.2.3", "20260101.0001", "1.2.3+b20260101.0001"));
        // If either build is missing or unparsable, or the version is invalid, the offer is not
        // newer.
        Assert.False(ClientUpdate.IsNewer("1.2.3", "20260102.0001", "1.2.3"));       // no build to compare with
        Assert.False(ClientUpdate.IsNewer("1.2.3", "garbage", "1.2.3+b20260101.0001"));
        Assert.False(ClientUpdate.IsNewer("x", "1.2.3"));

        Assert.Equal("20260101.0001", ClientUpdate.BuildOf("1.2.3+b20260101.0001"));
        // BuildOf returns a build only when digits follow "+b".
        Assert.Null(ClientUpdate.BuildOf("1.2.3+babc"));
        // Only names of the form SeamlessClient-Setup-<version>.exe yield a version.
        Assert.Equal(new Version(2, 0, 1), ClientUpdate.VersionOfSetup("SeamlessClient-Setup-2.0.1.exe"));
        Assert.Null(ClientUpdate.VersionOfSetup("Other-Setup-2.0.1.exe"));
    }

    [Fact]
    public void A_pinned_certificate_matches_its_sha256_however_it_is_written()
    {
        using var key = RSA.Create(2048);
        // A throwaway self-signed certificate valid for one day gives a real DER body to hash.
        using var cert = new CertificateRequest("CN=seamless", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        var hash = Convert.ToHexString(SHA256.HashData(cert.RawData));

        Assert.Equal(hash, CertificatePinning.HashOf(cert));
        // A lower-case, colon-separated pin with surrounding spaces still matches, and actual
        // reports the canonical upper-case hex.
        var spaced = string.Join(':', hash.ToLowerInvariant().Chunk(2).Select(c => new string(c)));
        Assert.True(CertificatePinning.Matches(cert, " " + spaced + " ", out var actual));
        Assert.Equal(hash, actual);
        // Changing only the last hex digit breaks the match, and an empty pin never matches.
        Assert.False(CertificatePinning.Matches(cert, hash[..^1] + (hash[^1] == '0' ? '1' : '0'), out _));
        Assert.False(CertificatePinning.Matches(cert, "", out _));
    }

    [Fact]
    public async Task The_small_rules_hold()
    {
        // Features are comma-separated names, trimmed and compared regardless of case, but only
        // whole names match, so "zstd-files" does not count as zstd.
        Assert.True(ClientFeatures.Has("resume, ZSTD ,batch", ClientFeatures.Zstd));
        Assert.False(ClientFeatures.Has("zstd-files", ClientFeatures.Zstd));
        Assert.False(ClientFeatures.Has(null, ClientFeatures.Zstd));

        Assert.True(NativeHostOps.IsKnown("hello") && NativeHostOps.IsKnown("status") && NativeHostOps.IsKnown("message"));
        Assert.False(NativeHostOps.IsKnown("launch"));
        // COM and printer-properties messages are handled by the native host, while mouse input is
        // not.
        Assert.True(NativeHostOps.Handled(new ComOpen(1, "COM3")));
        Assert.True(NativeHostOps.Handled(new PrinterPropertiesRequest(1, 0, "p", [])));
        Assert.False(NativeHostOps.Handled(new MouseInput(1, "move", "l", 0, 0, 0)));

        // A non-blank mode wins; a blank one falls back to the default, and with neither given the
        // result is Logical.
        Assert.Equal(RunAsModes.Agent, RunAsModes.Effective("agent", RunAsModes.Isolated));
        Assert.Equal(RunAsModes.Isolated, RunAsModes.Effective(" ", RunAsModes.Isolated));
        Assert.Equal(RunAsModes.Logical, RunAsModes.Effective(null, null));

        var seen = new TaskCompletionSource<Exception>();
        // The handler receives the inner IOException rather than the AggregateException. If the
        // completed task's handler also ran, the second SetResult would throw.
        Task.FromException(new AggregateException(new IOException("x"))).Forget(e => seen.SetResult(e));
        Task.CompletedTask.Forget(e => seen.SetResult(e));
        // The 5-second limit makes a handler that never runs fail the test instead of hanging it.
        Assert.IsType<IOException>(await seen.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
