/*
 * Brings a register out of manual offline mode in stages, each holding its own locks. Offline Z
 * report repair runs under both the register lock and the delivery lock, and pending packages are
 * then sent under the delivery lock alone. The licence check runs with no lock held, and its
 * result decides whether the offline session is renewed, left open or finished. Each locked stage
 * reloads the record and returns early once the register is no longer manual offline.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class FiscalService
{
    /// <summary>
    /// For a register in manual offline mode, repairs the offline Z reports and sends the pending
    /// packages. If the licence does not allow online mode and a renewal is due, the offline
    /// session is closed and a new one opens with the original start of the chain. Otherwise the
    /// offline session ends.
    /// </summary>
    private async Task EnsureOnlineLicenseVerifiedAsync(
        FiscalRegistrarRecord registrar,
        CancellationToken cancellationToken)
    {
        await using (await LockAsync(registrar.Id, cancellationToken))
        await using (await DeliveryLockAsync(registrar.Id, cancellationToken))
        {
            // The record is reloaded once the locks are held, and every later check in this block
            // uses that copy instead of the caller's.
            registrar = Reload(registrar);
            if (!registrar.ManualOffline)
            {
                return;
            }

            await RepairOfflineZReportsWithinLocksAsync(registrar, cancellationToken);
        }

        await using (await DeliveryLockAsync(registrar.Id, cancellationToken))
        {
            registrar = Reload(registrar);
            if (!registrar.ManualOffline)
            {
                return;
            }

            // This send holds only the delivery lock, not the register lock.
            await SendPendingPackagesAsync(registrar, cancellationToken);
        }

        // If the licence blocks online mode and no renewal is due yet, the register simply stays
        // offline.
        if (!await IsLicenseAllowedForOnlineModeAsync(registrar, cancellationToken))
        {
            if (!IsOfflineRenewalDue(
                    registrar,
                    DateTimeOffset.UtcNow,
                    _store.GetIgnoreOfflineChainLimit(registrar.CompanyId)))
            {
                return;
            }

            await using (await LockAsync(registrar.Id, cancellationToken))
            await using (await DeliveryLockAsync(registrar.Id, cancellationToken))
            {
                registrar = Reload(registrar);
                // Both conditions are checked again because they were last evaluated before these
                // locks were taken.
                if (!registrar.ManualOffline
                    || !IsOfflineRenewalDue(
                        registrar,
                        DateTimeOffset.UtcNow,
                        _store.GetIgnoreOfflineChainLimit(registrar.CompanyId)))
                {
                    return;
                }

                // Packages are sent again so anything queued since the earlier send goes out
                // before the session closes.
                await SendPendingPackagesAsync(registrar, cancellationToken);

                registrar = Reload(registrar);
                if (registrar.ManualOffline)
                {
                    // The start is read before the session is finished. The new session gets the
                    // chain start, or the session start when no chain start is set.
                    var startUtc = registrar.OfflineChainStartedAtUtc ?? registrar.OfflineStartedAtUtc;
                    await FinishOfflineSessionWithinLocksAsync(
                        registrar,
                        cancellationToken,
                        rotating: true);
                    await EnterOfflineWithinLockAsync(
                        Reload(registrar),
                        "offline session renewal",
                        cancellationToken,
                        startUtc);
                }

                return;
            }
        }

        // Reached only when the licence allows online mode.
        await using (await LockAsync(registrar.Id, cancellationToken))
        await using (await DeliveryLockAsync(registrar.Id, cancellationToken))
        {
            registrar = Reload(registrar);
            if (!registrar.ManualOffline)
            {
                return;
            }

            await SendPendingPackagesAsync(registrar, cancellationToken);
            // Passes rotating false, where the renewal path passes true.
            await FinishOfflineSessionWithinLocksAsync(
                Reload(registrar),
                cancellationToken,
                rotating: false);
        }
    }
}
