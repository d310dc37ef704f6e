/*
 * Carries a user's name, role and enabled state, nullable certificate, register and shift details,
 * and a flag marking a username conflict.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record CompanyUserRecord(
    string Id,
    string Username,
    string Role,
    bool IsEnabled,
    string? CertificateId,
    string? FiscalRegisterId,
    string? CertificateIssuerCommonName,
    string? CertificateHolderName,
    string? CertificateExpiresAtUtc,
    string? FiscalNumber,
    string? FiscalAddress,
    bool? IsShiftOpen,
    string? HolderName,
    bool HasUsernameConflict);
