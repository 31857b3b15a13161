namespace Seamless.Core;

/// <summary>Resumo de certificado para o envelope da tela.</summary>
public sealed record AcmeStatus(
    bool Ok,
    string Domain,
    string TxtName,
    string TxtValue,
    AcmeCheck[] Checks,
    WebCertificateDto Certificate);
