/*
 * Keeps a fiscal registrar's local document queue consistent with the DPS fiscal server. It
 * re-signs offline document chains after a Z-report repair and reconciles queued offline documents
 * and unconfirmed online documents against the server state. It also posts packages, single
 * documents and signed JSON commands. The server state (StateCommand) and lookups by local number
 * (DocumentInfoByLocalNum) decide whether a lost response still counts as accepted. Offline
 * documents form a chain: each carries its predecessor's hash (PREVDOCHASH) and a fiscal number
 * whose control part is derived from that hash, so rewriting one document means re-signing every
 * later one in order. Every signing call loads the key afresh and zeroes its container in a
 * finally block.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class FiscalService
{
    /// <summary>
    /// Changes nothing when no repair is found. Otherwise it first checks that the whole tail
    /// belongs to the current offline session and that the stored chain can be reproduced. Only
    /// then does it re-sign the tail front to back: repaired Z-report XML replaces the stored
    /// payload, each fiscal number is recomputed against the new predecessor hash, and all rewrites
    /// are stored in one call at the end.
    /// </summary>
    private async Task RepairOfflineZReportsWithinLocksAsync(
        FiscalRegistrarRecord registrar,
        CancellationToken cancellationToken)
    {
        var repair = FindOfflineZReportRepair(registrar);
        if (repair is null)
        {
            return;
        }

        // Offline numbers of the current session start with the session id and a dot. With session
        // id "S", a number such as "S.7.B" passes the prefix check below.
        var sessionPrefix = registrar.OfflineSessionId + ".";
        // The first tail document's PREVDOCHASH links the tail to the untouched document before
        // it. The re-signed chain restarts from that value.
        var previousHash = DpsFiscalProtocol.ReadHeadValue(repair.Tail[0].Payload, "PREVDOCHASH");
        // Because && binds tighter than ||, an empty previous hash fails only when the tail has a
        // hashed predecessor. Any tail document that is outside the hash chain, or whose number
        // lacks the current session prefix, stops the repair before anything is re-signed.
        if (string.IsNullOrEmpty(registrar.OfflineSessionId)
            || string.IsNullOrEmpty(registrar.OfflineSeed)
            || string.IsNullOrEmpty(previousHash) && repair.TailHasHashedPredecessor
            || repair.Tail.Any(document =>
                !document.ParticipatesInHash
                || document.OfflineFiscalNumber?.StartsWith(sessionPrefix, StringComparison.Ordinal) != true))
        {
            _logger.LogError(
                "Offline Z-report that DPS would reject is outside the current offline chain and cannot be repaired. FN={FiscalNumber} Documents={Documents}",
                registrar.FiscalNumber,
                string.Join(",", repair.Tail.Select(item => item.OfflineFiscalNumber ?? item.DocumentType)));
            throw new InvalidOperationException("Офлайн-Z-звіт, який ДПС не прийме, неможливо виправити автоматично.");
        }

        // This dry pass recomputes each stored fiscal number from the stored payload and the
        // running hash. A mismatch means the current seed or session cannot reproduce the chain,
        // so recomputed numbers would not be comparable, and the method throws with nothing
        // changed.
        var hash = previousHash;
        foreach (var document in repair.Tail)
        {
            if (DpsFiscalProtocol.ReadHeadValue(document.Payload, "PREVDOCHASH") != hash
                || OfflineFiscalNumberFor(
                    registrar,
                    document.Payload,
                    document.OfflineFiscalNumber,
                    hash) != document.OfflineFiscalNumber)
            {
                _logger.LogError(
                    "Offline chain cannot be reproduced; Z-report repair is not applied. FN={FiscalNumber} Document={Document}",
                    registrar.FiscalNumber,
                    document.OfflineFiscalNumber);
                throw new InvalidOperationException("Ланцюжок офлайн-документів не відтворюється; Z-звіт не виправлено.");
            }
            // The next document's PREVDOCHASH must equal this document's stored hash.
            hash = document.PayloadSha256;
        }

        // Rewrites are only collected here. If signing fails partway, the store has not been
        // touched yet.
        var rewrites = new List<OfflineDocumentRewrite>();
        foreach (var document in repair.Tail)
        {
            // Documents that are not repaired Z-reports keep their XML. They are still re-signed
            // because their predecessor hash changes.
            var xml = repair.RepairedZReports.TryGetValue(document.Id, out var repairedZReport)
                ? repairedZReport
                : document.Payload;
            // The recomputed number keeps the sequence part of the old number, but its control
            // part follows the new previous hash and possibly a changed Z-report total. That is
            // why the log below shows "old->new" for documents whose number changed.
            var fiscalNumber = OfflineFiscalNumberFor(
                registrar,
                xml,
                document.OfflineFiscalNumber,
                previousHash);
            // The chain fields are written into the XML before signing, so the signature covers
            // them.
            xml = DpsFiscalProtocol.WithOfflineChain(xml, previousHash, fiscalNumber);
            // false selects the plain attached signature rather than the timestamped one used for
            // packages.
            var signed = await SignAsync(
                registrar,
                xml,
                false,
                cancellationToken);
            var signedSha256 = DpsFiscalProtocol.Sha256Hex(signed);
            rewrites.Add(new OfflineDocumentRewrite(
                document.Id,
                xml,
                signed,
                signedSha256,
                previousHash,
                document.OfflineFiscalNumber,
                fiscalNumber,
                repair.ZReportCashBalances.TryGetValue(document.Id, out var moved) ? moved : null));
            // The hash of the newly signed bytes becomes the predecessor of the next tail
            // document.
            previousHash = signedSha256;
        }

        _store.RewriteOfflineDocuments(registrar.Id, rewrites);
        _logger.LogWarning(
            "Offline Z-report repaired before delivery; the following queued documents were re-signed. FN={FiscalNumber} ZReports={ZReports} DrawerBalancesMovedFromZRepCash={Balances} Documents={Documents}",
            registrar.FiscalNumber,
            repair.RepairedZReports.Count,
            string.Join(",", repair.ZReportCashBalances.Values.Select(value => value.ToString(CultureInfo.InvariantCulture))),
            string.Join(",", rewrites.Select(item =>
                item.OldFiscalNumber == item.NewFiscalNumber
                    ? item.NewFiscalNumber
                    : item.OldFiscalNumber + "->" + item.NewFiscalNumber)));
    }

    /// <summary>
    /// The result's first part always comes from registrar.OfflineSessionId, not from
    /// currentFiscalNumber, so only the middle sequence part of the current number is reused. The
    /// control part is computed from a hash source built from the seed, the order date, time and
    /// number, the registrar and cash desk numbers, the check total and previousHash. Any change in
    /// one of these changes the number.
    /// </summary>
    private static string OfflineFiscalNumberFor(
        FiscalRegistrarRecord registrar,
        byte[] xml,
        string? currentFiscalNumber,
        string previousHash)
    {
        // The current number must split on '.' into exactly three parts, with an integer in the
        // middle part. For a number of the form "A.7.B", the offline sequence is 7. The method throws if
        // the number has another shape or the head fields are missing. Callers must not pass null.
        var parts = currentFiscalNumber!.Split('.');
        if (parts.Length != 3
            || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var offlineSequence)
            || !long.TryParse(DpsFiscalProtocol.ReadHeadValue(xml, "ORDERNUM"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var localNumber)
            || DpsFiscalProtocol.ReadHeadValue(xml, "ORDERDATE") is not { } date
            || DpsFiscalProtocol.ReadHeadValue(xml, "ORDERTIME") is not { } time)
        {
            throw new InvalidDataException("Офлайн-документ не містить номера, дати чи часу.");
        }

        var hashSource = DpsFiscalProtocol.OfflineHashSource(
            registrar.OfflineSeed!,
            date,
            time,
            localNumber,
            registrar.FiscalNumber,
            registrar.CashDeskNumber,
            DpsFiscalProtocol.ReadCheckTotal(xml),
            previousHash);
        return DpsFiscalProtocol.OfflineFiscalNumber(
            registrar.OfflineSessionId!,
            offlineSequence,
            DpsFiscalProtocol.OfflineControlNumber(hashSource));
    }

    /// <summary>
    /// Returns false only after it has completed a local offline session that DPS had already
    /// closed. Every other path returns true or throws. When the server answers with no content,
    /// there is nothing to compare, so it returns true.
    /// </summary>
    private async Task<bool> ReconcileOfflineSessionAsync(
        FiscalRegistrarRecord registrar,
        CancellationToken cancellationToken)
    {
        var state = await SignedCommandAsync(registrar, StateCommand(registrar), cancellationToken);
        if (state is null)
        {
            return true;
        }
        // A rolled-back closure means the offline session stays open, so only the remembered
        // unconfirmed end is dropped and processing continues.
        if (ReadBool(state, "OfflineSessionRolledBack"))
        {
            // The session end was rolled back; make sure no stale entry remains.
            _unconfirmedOfflineEnd.TryRemove(registrar.Id, out _);
            _logger.LogWarning(
                "DPS rolled back an offline session closure whose response was lost; the session continues. FN={FiscalNumber} OfflineSessionId={OfflineSessionId}",
                registrar.FiscalNumber,
                registrar.OfflineSessionId);
        }
        // The queue is read once and serves both the closed-session check and the delivered-prefix
        // check below.
        var pending = _store.GetPendingDocuments(registrar.Id);
        var currentOfflineSessionId = ReadString(state, "OfflineSessionId");
        // The branch runs only when both session ids are non-blank and differ. A blank id on
        // either side falls through to the delivery check.
        if (!string.IsNullOrWhiteSpace(currentOfflineSessionId)
            && !string.IsNullOrWhiteSpace(registrar.OfflineSessionId)
            && !string.Equals(currentOfflineSessionId, registrar.OfflineSessionId, StringComparison.Ordinal))
        {
            // Queued documents of a session the server has closed stop reconciliation here. The
            // queue is kept as it is rather than completed or discarded.
            if (pending.Count > 0)
            {
                _logger.LogError(
                    "DPS already closed offline session {OfflineSessionId} but documents of it are still queued. FN={FiscalNumber} Pending={Pending} DpsOfflineSessionId={DpsOfflineSessionId}",
                    registrar.OfflineSessionId,
                    registrar.FiscalNumber,
                    pending.Count,
                    currentOfflineSessionId);
                throw new InvalidOperationException(
                    "ДПС уже завершила офлайн-сесію, а в черзі лишилися її документи.");
            }

            // The queue is empty, so the session end was accepted but its
            // response was lost. Complete the local session instead of starting
            // another one.
            if (_unconfirmedOfflineEnd.TryRemove(registrar.Id, out var offlineEnd))
            {
                // A copy is saved as acknowledged only when an unconfirmed end was remembered for
                // this registrar.
                SaveCopy(
                    registrar,
                    "offline-end",
                    offlineEnd.Xml,
                    offlineEnd.Signed,
                    offlineEnd.Draft,
                    offlineEnd.FiscalNumber,
                    "acknowledged",
                    false);
            }
            _logger.LogWarning(
                "DPS already accepted the offline session end whose response was lost. FN={FiscalNumber} OfflineSessionId={OfflineSessionId}",
                registrar.FiscalNumber,
                registrar.OfflineSessionId);
            // Stores the server's next local number so local numbering continues where DPS expects
            // it.
            if (ReadLong(state, "NextLocalNum") is { } recoveredNextLocalNumber)
            {
                _store.SaveRegistrarExchange(registrar.Id, null, null, recoveredNextLocalNumber, null, null, null, null);
            }
            // The package result is synthesized from the state: accepted, with DPS's new session
            // id and seed.
            CompleteOfflineSession(registrar, new DpsPackageResult(
                true,
                true,
                null,
                null,
                currentOfflineSessionId,
                ReadString(state, "OfflineSeed")), false);
            return false;
        }
        var nextLocalNumber = ReadLong(state, "NextLocalNum");
        // TakeWhile keeps the leading queued items whose local number is below the server's next
        // local number. It stops at the first item without a number or at or above it. With
        // pending 10, 11, 12 and NextLocalNum 12, items 10 and 11 count as delivered; a missing
        // NextLocalNum yields none.
        var delivered = pending
            .TakeWhile(item => item.LocalNumber is { } localNumber
                && nextLocalNumber is { } next
                && localNumber < next)
            .ToArray();
        if (delivered.Length == 0)
        {
            return true;
        }

        var last = delivered[^1];
        // Only the last item of the prefix is looked up on the server, and it stands for the whole
        // prefix.
        var info = await DocumentInfoByLocalNumAsync(registrar, last.LocalNumber!.Value, cancellationToken);
        var dpsFiscalNumber = ReadString(info, "NumFiscal");
        // Compare ignoring surrounding whitespace and case.
        if (info is null
            || dpsFiscalNumber is not null
            && last.OfflineFiscalNumber is not null
            && !string.Equals(dpsFiscalNumber.Trim(), last.OfflineFiscalNumber.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Reached when DPS has nothing under that local number or holds a different fiscal
            // number. A number missing on either side is not treated as a mismatch.
            _logger.LogError(
                "DPS holds a different document under a queued local number; the queue is kept. FN={FiscalNumber} LocalNumber={LocalNumber} Expected={Expected} Dps={Dps}",
                registrar.FiscalNumber,
                last.LocalNumber,
                last.OfflineFiscalNumber,
                dpsFiscalNumber);
            throw new InvalidOperationException(
                "ДПС містить інший документ під локальним номером із черги офлайн-документів.");
        }

        _logger.LogWarning(
            "DPS already holds queued offline documents whose response was lost. FN={FiscalNumber} Documents={Documents} NextLocalNum={NextLocalNum}",
            registrar.FiscalNumber,
            string.Join(",", delivered.Select(item => item.OfflineFiscalNumber ?? item.DocumentType)),
            nextLocalNumber);
        // Acknowledges the delivered prefix with a synthetic accepted result that carries no new
        // session id or seed.
        AcknowledgePackage(registrar, delivered, new DpsPackageResult(true, true, null, null, null, null));
        return true;
    }

    /// <summary>
    /// Each uncertain document ends up unregistered, acknowledged or revoked. A class mismatch
    /// throws and stops the loop; documents resolved earlier in the same call stay resolved.
    /// </summary>
    private async Task ResolveUncertainDocumentsAsync(
        FiscalRegistrarRecord registrar,
        CancellationToken cancellationToken)
    {
        foreach (var document in _store.GetUncertainDocuments(registrar.Id))
        {
            var found = await FindRegisteredDocumentAsync(
                registrar,
                document.LocalNumber,
                document.DocumentClass,
                cancellationToken);
            // null comes from FindRegisteredDocumentAsync when the server's document class differs
            // from the expected one.
            if (found.Registered is null)
            {
                throw new InvalidOperationException(
                    "ДПС містить інший документ під локальним номером непідтвердженого документа.");
            }
            // false means the server holds no document under that local number.
            if (found.Registered == false)
            {
                _store.ResolveUncertainDocument(document.Id, "unregistered", null);
                _logger.LogWarning(
                    "Unconfirmed online document was not registered by DPS. FN={FiscalNumber} Type={DocumentType} LocalNumber={LocalNumber}",
                    registrar.FiscalNumber,
                    document.DocumentType,
                    document.LocalNumber);
                continue;
            }

            // DPS registered an online check whose response was lost. When the
            // pending offline session begins right after it, that session is made
            // to revoke the check; otherwise the document is acknowledged.
            var offlineBegin = document.CheckDocumentType == "0" && document.DocumentClass == "Check"
                ? _store.GetPendingDocuments(registrar.Id)
                    .FirstOrDefault(item => item.DocumentType == "offline-begin"
                        && item.LocalNumber == document.LocalNumber + 1)
                : null;
            // Only a sale check (type "0", class "Check") is matched, and the offline-begin must
            // sit exactly one local number above it: check 41 pairs with offline-begin 42. Without
            // such a match, the registered check is simply acknowledged with the server's fiscal
            // number.
            if (offlineBegin is null)
            {
                _store.ResolveUncertainDocument(document.Id, "acknowledged", found.FiscalNumber);
                _logger.LogWarning(
                    "Unconfirmed online document was registered by DPS. FN={FiscalNumber} Type={DocumentType} LocalNumber={LocalNumber} DocumentFiscalNumber={DocumentFiscalNumber}",
                    registrar.FiscalNumber,
                    document.DocumentType,
                    document.LocalNumber,
                    found.FiscalNumber);
                continue;
            }

            // The offline-begin payload must still be in the store; without it the method throws
            // and the document stays uncertain.
            var beginXml = _store.GetDocumentPayload(offlineBegin.Id)
                ?? throw new InvalidOperationException("Не знайдено документ початку офлайн-сесії.");
            // The revoke request is added to the offline-begin XML, re-signed, and replaces the
            // queued payload and hash. The check is marked revoked only after that, so a signing
            // failure leaves it uncertain.
            var revoking = DpsFiscalProtocol.WithRevokeLastOnlineDocument(beginXml);
            var signed = await SignAsync(registrar, revoking, false, cancellationToken);
            _store.ReplacePendingDocumentPayload(
                offlineBegin.Id,
                revoking,
                signed,
                DpsFiscalProtocol.Sha256Hex(signed));
            _store.ResolveUncertainDocument(document.Id, "revoked", found.FiscalNumber);
            _logger.LogWarning(
                "DPS registered an online check whose response was lost; the offline session revokes it because the sale was issued offline. FN={FiscalNumber} LocalNumber={LocalNumber} DocumentFiscalNumber={DocumentFiscalNumber} OfflineBegin={OfflineBegin}",
                registrar.FiscalNumber,
                document.LocalNumber,
                found.FiscalNumber,
                offlineBegin.OfflineFiscalNumber);
        }
    }

    /// <summary>
    /// Returns a three-state answer. false means DPS has nothing under the local number. null means
    /// the server's document class differs from the expected one; the comparison ignores case and
    /// runs only when both classes are known. true comes with the server's NumFiscal, which may
    /// itself be null.
    /// </summary>
    private async Task<RegisteredDocument> FindRegisteredDocumentAsync(
        FiscalRegistrarRecord registrar,
        long localNumber,
        string? expectedClass,
        CancellationToken cancellationToken)
    {
        var info = await DocumentInfoByLocalNumAsync(registrar, localNumber, cancellationToken);
        if (info is null)
        {
            return new RegisteredDocument(false, null);
        }
        var dpsClass = ReadString(info, "DocClass");
        if (expectedClass is not null
            && dpsClass is not null
            && !string.Equals(dpsClass, expectedClass, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError(
                "DPS holds a {DpsClass} under local number {LocalNumber}, expected {ExpectedClass}. FN={FiscalNumber}",
                dpsClass,
                localNumber,
                expectedClass,
                registrar.FiscalNumber);
            return new RegisteredDocument(null, null);
        }
        return new RegisteredDocument(true, ReadString(info, "NumFiscal"));
    }

    /// <summary>
    /// Asks DPS which document it holds under a local number of this registrar, using a fresh UID.
    /// Returns null when the server answers with no content.
    /// </summary>
    private Task<System.Text.Json.Nodes.JsonNode?> DocumentInfoByLocalNumAsync(FiscalRegistrarRecord registrar, long localNumber, CancellationToken cancellationToken) => SignedCommandAsync(registrar, new System.Text.Json.Nodes.JsonObject
    {
        ["Command"] = "DocumentInfoByLocalNum",
        ["NumFiscal"] = RegistrarNumber(registrar.FiscalNumber),
        ["NumLocal"] = localNumber,
        ["UID"] = NewUid()
    }, cancellationToken);

    /// <summary>
    /// The package is signed with a qualified timestamp and posted to "pck". When the response
    /// cannot be parsed, the registrar state decides acceptance instead. A result that is not
    /// accepted throws DpsRejectedException with status 400, whichever way it was obtained.
    /// </summary>
    private async Task<DpsPackageResult> PostPackageAsync(
        FiscalRegistrarRecord registrar,
        IReadOnlyList<byte[]> documents,
        long? lastLocalNumber,
        string description,
        CancellationToken cancellationToken)
    {
        var package = DpsFiscalProtocol.BuildPackage(documents);
        var signed = await SignAsync(registrar, package, true, cancellationToken);
        var exchange = await _client.PostAsync("pck", signed, "application/octet-stream", cancellationToken);
        var body = Unwrap(exchange.Body);
        var result = DpsFiscalProtocol.ParsePackageResponse(body);
        if (!result.Recognized)
        {
            // An unrecognized response is verified against the registrar state.
            _logger.LogWarning(
                "Unrecognized DPS offline package response; verifying by register state. FN={FiscalNumber} Status={Status} Body={Body}",
                registrar.FiscalNumber,
                exchange.StatusCode,
                DescribePackageResponse(body));
            // lastLocalNumber is the local number of the last document in the package, and the
            // state check compares it against the server's counter.
            result = await VerifyPackageByStateAsync(registrar, lastLocalNumber, cancellationToken);
        }
        if (!result.Accepted)
        {
            _logger.LogWarning(
                "DPS rejected offline package. FN={FiscalNumber} Documents={Documents} ErrorCode={ErrorCode} ErrorText={ErrorText}",
                registrar.FiscalNumber,
                description,
                result.ErrorCode,
                result.ErrorText);
            throw new DpsRejectedException(400, result.ErrorCode, result.ErrorText
                ?? "ДПС не підтвердив прийняття пакета офлайн-документів.");
        }
        _logger.LogInformation(
            "DPS accepted offline package. FN={FiscalNumber} Documents={Documents} NextOfflineSessionId={OfflineSessionId}",
            registrar.FiscalNumber,
            description,
            result.OfflineSessionId);
        return result;
    }

    /// <summary>
    /// Counts the package as accepted only when the server's NextLocalNum is above lastLocalNumber.
    /// Last 57 with next 58 is accepted; next 57, or a null value, is not. Both results are marked
    /// recognized, and the state is remembered either way.
    /// </summary>
    private async Task<DpsPackageResult> VerifyPackageByStateAsync(
        FiscalRegistrarRecord registrar,
        long? lastLocalNumber,
        CancellationToken cancellationToken)
    {
        var state = await SignedCommandAsync(registrar, StateCommand(registrar), cancellationToken);
        var nextLocalNumber = ReadLong(state, "NextLocalNum");
        var accepted = lastLocalNumber is { } delivered
            && nextLocalNumber is { } next
            && next > delivered;
        var offlineSessionId = ReadString(state, "OfflineSessionId");
        var offlineSeed = ReadString(state, "OfflineSeed");
        RememberState(registrar, state, null, 0L);
        return accepted
            ? new DpsPackageResult(true, true, null, null, offlineSessionId, offlineSeed)
            : new DpsPackageResult(
                true,
                false,
                null,
                "ДПС не підтвердив прийняття пакета офлайн-документів.",
                null,
                null);
    }

    /// <summary>
    /// Builds a log-safe description of the response: secrets are redacted and the text is capped
    /// at 1000 characters plus an ellipsis.
    /// </summary>
    private static string DescribePackageResponse(byte[] body)
    {
        if (body.Length == 0)
        {
            return "<порожньо>";
        }
        var text = DpsFiscalProtocol.RedactSecrets(DpsFiscalClient.Decode(body));
        return text.Length <= 1000 ? text : text[..1000] + "…";
    }

    /// <summary>
    /// Posts an already signed document to "doc". A body without a parsable ticket throws with
    /// status 502, and an unsuccessful ticket throws with status 400.
    /// </summary>
    private async Task<FiscalTicket> PostDocumentAsync(byte[] signed, CancellationToken cancellationToken)
    {
        var exchange = await _client.PostAsync("doc", signed, "application/octet-stream", cancellationToken);
        var body = Unwrap(exchange.Body);
        var ticket = DpsFiscalProtocol.TryParseTicket(body)
            ?? throw new DpsRejectedException(502, null, "Фіскальний сервер не повернув квитанцію документа.");
        if (!ticket.IsSuccessful)
        {
            _logger.LogWarning(
                "DPS rejected document. ErrorCode={ErrorCode} ErrorText={ErrorText}",
                ticket.ErrorCode,
                ticket.ErrorText);
            throw new DpsRejectedException(400, ticket.ErrorCode, ticket.ErrorText
                ?? "Фіскальний сервер відхилив документ.");
        }
        return ticket;
    }

    /// <summary>
    /// Both the request and the parsed response are logged only after secret redaction. A
    /// no-content answer returns null without a rejection check; otherwise the response is checked
    /// with ThrowIfCommandRejected before it is returned.
    /// </summary>
    private async Task<System.Text.Json.Nodes.JsonNode?> SignedCommandAsync(FiscalRegistrarRecord registrar, System.Text.Json.Nodes.JsonObject command, CancellationToken cancellationToken)
    {
        var serializedCommand = SerializeCommand(command);
        _logger.LogInformation(
            "DPS command request FN={FiscalNumber} Body={Body}",
            registrar.FiscalNumber,
            DpsFiscalProtocol.RedactSecrets(serializedCommand));
        var exchange = await SignedBytesAsync(registrar, Encoding.UTF8.GetBytes(serializedCommand), cancellationToken);
        if (exchange.IsNoContent)
        {
            _logger.LogInformation(
                "DPS command response FN={FiscalNumber} Status={Status} Body=<порожньо>",
                registrar.FiscalNumber,
                exchange.StatusCode);
            return null;
        }

        var node = System.Text.Json.Nodes.JsonNode.Parse(DpsFiscalClient.Decode(Unwrap(exchange.Body)));
        _logger.LogInformation(
            "DPS command response FN={FiscalNumber} Status={Status} Body={Body}",
            registrar.FiscalNumber,
            exchange.StatusCode,
            node is null ? null : DpsFiscalProtocol.RedactSecrets(node.ToJsonString()));
        ThrowIfCommandRejected(node);
        return node;
    }

    /// <summary>
    /// Same flow as the registrar overload, but the certificate is looked up in the store by
    /// company, nothing is logged, and a missing certificate throws with status 409.
    /// </summary>
    private async Task<System.Text.Json.Nodes.JsonNode?> SignedCommandAsync(
        string companyId,
        System.Text.Json.Nodes.JsonObject command,
        CancellationToken cancellationToken)
    {
        var certificateFile = _store.GetCertificateFile(companyId)
            ?? throw new FiscalRequestException(409, "Для компанії не збережено КЕП.");
        var exchange = await PostSignedAsync(
            certificateFile,
            Encoding.UTF8.GetBytes(SerializeCommand(command)),
            cancellationToken);
        if (exchange.IsNoContent)
        {
            return null;
        }

        var node = System.Text.Json.Nodes.JsonNode.Parse(DpsFiscalClient.Decode(Unwrap(exchange.Body)));
        ThrowIfCommandRejected(node);
        return node;
    }

    /// <summary>
    /// Uses the registrar's own certificate name and throws with status 409 when none is set.
    /// </summary>
    private Task<DpsExchange> SignedBytesAsync(FiscalRegistrarRecord registrar, byte[] content, CancellationToken cancellationToken)
    {
        var certificateFile = registrar.CertificateFileName
            ?? throw new FiscalRequestException(409, "Для компанії не збережено КЕП.");
        return PostSignedAsync(certificateFile, content, cancellationToken);
    }

    /// <summary>
    /// Every command is signed with a timestamp and posted to "cmd". The key container is zeroed in
    /// finally, so the key bytes are cleared even when signing or posting throws.
    /// </summary>
    private async Task<DpsExchange> PostSignedAsync(string certificateFile, byte[] content, CancellationToken cancellationToken)
    {
        var key = await LoadSigningKeyAsync(certificateFile, cancellationToken);
        try
        {
            var signed = SignWithTimestamp(certificateFile, content, key);
            return await _client.PostAsync("cmd", signed, "application/octet-stream", cancellationToken);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key.Container);
        }
    }

    /// <summary>
    /// qualifiedTimestamp chooses the timestamped signature (packages) or the plain attached one
    /// (offline documents). As in PostSignedAsync, the key container is zeroed on every path.
    /// </summary>
    private async Task<byte[]> SignAsync(FiscalRegistrarRecord registrar, byte[] content, bool qualifiedTimestamp, CancellationToken cancellationToken)
    {
        var certificateFile = registrar.CertificateFileName
            ?? throw new FiscalRequestException(409, "Для компанії не збережено КЕП.");
        var key = await LoadSigningKeyAsync(certificateFile, cancellationToken);
        try
        {
            return qualifiedTimestamp
                ? SignWithTimestamp(certificateFile, content, key)
                : _signer.SignAttached(content, key, false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key.Container);
        }
    }
}
