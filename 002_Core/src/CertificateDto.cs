/*
 * Immutable records that carry a certificate's details, a PFX import given as base64 with its
 * password, and an export password.
 */
namespace Seamless.Core;

public sealed record CertificateDto(
    string Subject,
    string Thumbprint,
    DateTime NotBefore,
    DateTime NotAfter,
    bool SelfSigned,
    string RunningThumbprint);

public sealed record CertificateImport(string PfxBase64, string Password);

public sealed record CertificateExport(string Password);
