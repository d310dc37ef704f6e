namespace Brilelor.Windows.Infrastructure;

/// <summary>Whether a key without a certificate may be looked up at the issuing authorities (CMP), and for how long.</summary>
public sealed record CertificateDiscoveryOptions(bool Enabled, int TimeoutSeconds);
