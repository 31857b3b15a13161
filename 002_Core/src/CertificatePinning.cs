using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Seamless.Core;

/// <summary>
/// Pinagem de certificado pelo SHA-256 do certificado publicado em /health (DER inteiro, hex maiúsculo
/// sem separadores).
/// </summary>
public static class CertificatePinning
{
    /// <summary>
    /// Hashes the whole DER certificate, not only the public key, so renewing with the same key
    /// changes the pin.
    /// </summary>
    public static string HashOf(X509Certificate cert)
        => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>
    /// Null becomes empty; "ab:cd ef" becomes "ABCDEF".
    /// </summary>
    public static string Normalize(string thumbprint)
        => (thumbprint ?? "").Replace(":", "").Replace(" ", "").Trim().ToUpperInvariant();

    public static bool Matches(X509Certificate cert, string expected, out string actual)
    {
        // A null certificate gives an empty hash, which never matches, even an empty expected
        // value.
        actual = cert is null ? "" : HashOf(cert);
        return actual.Length > 0
            && actual.Equals(Normalize(expected), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Conecta a <paramref name="server"/> e devolve o SHA-256 e o assunto do certificado apresentado — a
    /// prévia que o administrador confere em implantação interativa.
    /// </summary>
    public static async System.Threading.Tasks.Task<(string Hash, string Subject)> ProbeAsync(string server)
    {
        string hash = "", subject = "";
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,   // o certificado colhido é o do próprio servidor, sem acompanhar redirecionamento
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
            {
                // Captured before the chain verdict, so a rejected certificate still yields its
                // hash.
                if (cert is not null) { hash = HashOf(cert); subject = cert.Subject; }
                return errors == SslPolicyErrors.None;   // a prévia só colhe; a conexão não segue com um certificado que a cadeia não confirma
            },
        };
        using var http = new HttpClient(handler) { BaseAddress = new Uri(server), Timeout = TimeSpan.FromSeconds(8) };
        // A rejected certificate surfaces as HttpRequestException, ignored once a hash was
        // captured.
        try
        {
            using var response = await http.GetAsync(new Uri("/health", UriKind.Relative)).ConfigureAwait(false);
        }
        catch (HttpRequestException) when (hash.Length > 0) { }
        if (hash.Length == 0) throw new InvalidOperationException("O servidor não apresentou certificado.");
        return (hash, subject);
    }
}
