/*
 * Plain outcome values reported for activating a register, saving a cashier and deleting a
 * certificate.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

public enum RegisterActivationResult { Updated, NotFound, Closed }

public enum CashierSaveResult { Saved, NotFound, InvalidSelection, PasswordRequired }

public enum CertificateDeletionStatus { NotFound, InUse, LastCertificate, Deleted }
