/*
 * Immutable records that carry plain data: mail notification settings, branding, web certificate
 * details, and ACME check results and requests.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Seamless.Core;

public sealed record NotifySettingsDto(string Host, int Port, bool Ssl, string User, string Password, bool HasPassword, string From, string To, bool Errors, bool Lockouts, bool Certificates, bool DailyReport, int ReportHour);

public sealed record BrandingDto(string Name, string Tagline, string Color, string Logo);

/// <summary>
/// Record equality compares the Names array by reference, so two copies with equal elements are
/// still unequal.
/// </summary>
public sealed record WebCertificateDto(string Source, string Subject, string Issuer, string[] Names, string Thumbprint, DateTime NotBefore, DateTime NotAfter);

public sealed record AcmeCheck(string Name, bool Ok, string Detail);

public sealed record AcmeRequest(string Domain, string Email);
