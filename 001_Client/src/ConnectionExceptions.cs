namespace Seamless.Client;

/// <summary>
/// The certificate presented by the server is not the one expected.
/// </summary>
public sealed class CertificateMismatchException(string presented)
    : Exception("O certificado do servidor mudou ou não é o esperado.\n"
        + "Se a instalação foi reconstruída de propósito, apague o "
        + "ficheiro pinned-server-cert.txt; caso contrário, verifique "
        + "que servidor está a responder antes de repetir o pedido.")
{
    /// <summary>
    /// The message never includes the presented certificate, so callers must read it from here to
    /// show or compare what the server actually sent.
    /// </summary>
    public string Presented { get; } = presented;
}

/// <summary>
/// A sign-in rejected by the server.
/// </summary>
public sealed class AuthenticationFailedException(string message, bool lockedOut = false) : Exception(message)
{
    /// <summary>Whether the rejection is a lockout.</summary>
    public bool LockedOut { get; } = lockedOut;
}
