/*
 * Two single-value records, each wrapping one boolean Enabled flag for saving a company setting.
 */
using System.Security.Cryptography;

namespace Brilelor.Windows.Infrastructure;

public sealed record AutomaticCashWithdrawalSaveRequest(bool Enabled);

public sealed record IgnoreOfflineChainLimitSaveRequest(bool Enabled);
