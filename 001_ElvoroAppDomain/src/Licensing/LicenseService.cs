using Elvoro.License.Contracts;
using Elvoro.License.Contracts.ActivationToken;
using Elvoro.License.Contracts.Wire;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Desktop client-side licensing use case. Owns the client UX Activated / Expired
/// transition logic; the server machine-enforces limits but never runs the UI
/// state machine.
///
/// Operational contract:
/// <list type="bullet">
/// <item><description>Startup/periodic checkin runs on background thread via
/// <see cref="EvaluateStartupAsync"/> so UI never blocks.</description></item>
/// <item><description>Offline-after-grace banner threshold = 30 days;
/// hard fail-closed (expired) after 90 days.</description></item>
/// <item><description>Deactivate releases the slot best-effort, then always clears
/// local state so the next launch shows the pay surface.</description></item>
/// </list>
/// </summary>
public sealed class LicenseService
{
    static readonly TimeSpan TrialDuration = TimeSpan.FromDays(30);
    public static readonly TimeSpan OfflineBannerThreshold = TimeSpan.FromDays(30);
    public static readonly TimeSpan OfflineHardLimit = TimeSpan.FromDays(90);
    public static readonly TimeSpan PendingNetworkRetryInterval = TimeSpan.FromMinutes(15);
    public const int OfflineBannerThresholdDays = 30;
    public const int OfflineHardLimitDays = 90;
    public const int TrialDurationDays = 30;
    public const int PendingNetworkRetryMinutes = 15;

    readonly ILicenseClient _client;
    readonly ITrialLedgerClient? _trialLedgerClient;
    readonly ILicenseStateStore _stateStore;
    readonly IInstallationIdProvider _installationIdProvider;
    readonly string _publicKeyPem;
    readonly TimeProvider _timeProvider;
    readonly bool _freeTrialsEnabled;
    bool _reconciliationPending;
    readonly SemaphoreSlim _stateTransitionGate = new(1, 1);

    public event EventHandler? LicenseRevoked;
    public event EventHandler? LicenseActivated;

    /// <summary>
    /// True when the last startup could not complete its mandatory seat-to-token
    /// reconciliation. This is display-only: no persisted state is read or
    /// rewritten by reporting it.
    /// </summary>
    public bool IsReconciliationPending => _reconciliationPending;

    /// <summary>
    /// (active, max) when the most recent seat-handoff attempt was refused
    /// because every prior seat is occupied, so the workspace can offer the
    /// resolution paths. Null whenever the preceding handoff attempt was not
    /// refused for exhausted slots.
    /// </summary>
    public (int ActiveSlots, int MaxSlots)? HandoffSlotsExhausted { get; private set; }

    /// <summary>
    /// Operational kill-switch for free trials. When false, this installation
    /// neither starts nor reports a trial.
    /// </summary>
    public bool FreeTrialsEnabled => _freeTrialsEnabled;

    /// <summary>
    /// <paramref name="client"/> is the HTTP-boundary license client.
    /// <paramref name="stateStore"/> supplies persisted local state.
    /// <paramref name="installationIdProvider"/> ensures a stable per-machine id.
    /// <paramref name="timeProvider"/> (optional) defaults to <see cref="TimeProvider.System"/>.
    /// <paramref name="freeTrialsEnabled"/> is the free-trial kill-switch,
    /// default ON.
    /// </summary>
    public LicenseService(
        ILicenseClient client,
        ILicenseStateStore stateStore,
        IInstallationIdProvider installationIdProvider,
        string publicKeyPem,
        ITrialLedgerClient? trialLedgerClient = null,
        TimeProvider? timeProvider = null,
        bool freeTrialsEnabled = true)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _installationIdProvider = installationIdProvider
            ?? throw new ArgumentNullException(nameof(installationIdProvider));
        _trialLedgerClient = trialLedgerClient;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _freeTrialsEnabled = freeTrialsEnabled;
        // The key is checked after the other fields are assigned. An empty key still throws, so no
        // instance is ever created without one.
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        _publicKeyPem = publicKeyPem;
    }

    /// <summary>The currently persisted license state.</summary>
    public LicenseState CurrentState => _stateStore.Load();

    /// <summary>
    /// Checks the release manifest for an update of the current edition or a
    /// newer major edition.
    /// </summary>
    public async Task<ProductUpdateResult> CheckForProductUpdateAsync(
        CancellationToken cancellationToken = default)
    {
        var result = await _client.GetProductReleaseAsync(cancellationToken).ConfigureAwait(false);
        var response = result.Response;
        // A release is accepted only if its version parses and its major matches the declared
        // edition major. Anything inconsistent is reported as Unavailable rather than as an
        // update.
        if (result.TransportStatus != LicenseTransportStatus.Ok
            || response is null
            || response.CurrentEditionMajor <= 0
            || !ProductEdition.TryParseReleaseVersion(response.CurrentVersion, out var releaseVersion)
            || releaseVersion.Major != response.CurrentEditionMajor)
        {
            return new ProductUpdateResult(ProductUpdateOutcome.Unavailable, null, null);
        }

        if (response.CurrentEditionMajor > ProductEdition.CurrentMajor)
        {
            return new ProductUpdateResult(
                ProductUpdateOutcome.MajorUpgradeAvailable,
                response.CurrentEditionMajor,
                response.CurrentVersion);
        }

        return new ProductUpdateResult(
            response.CurrentEditionMajor == ProductEdition.CurrentMajor
                && ProductEdition.IsNewerPublishedVersion(response.CurrentVersion)
                    ? ProductUpdateOutcome.UpdateAvailable
                    : ProductUpdateOutcome.Current,
            response.CurrentEditionMajor,
            response.CurrentVersion);
    }

    /// <summary>
    /// Asks the license server for an upgrade coupon for the stored license key.
    /// The request carries the stored key but never a caller-supplied discount amount.
    /// </summary>
    public Task<LicenseClientResult<CouponResponse>> RequestUpgradeCouponAsync(
        bool acceptCurrentOffer = false,
        CancellationToken cancellationToken = default)
    {
        var state = _stateStore.Load();
        // With no stored key, no request is sent and the result looks offline.
        if (string.IsNullOrWhiteSpace(state.LicenseKey))
        {
            return Task.FromResult(LicenseClientResult<CouponResponse>.Offline());
        }

        return _client.RequestCouponAsync(
            new CouponRequest(
                state.LicenseKey,
                _installationIdProvider.GetInstallationId(),
                acceptCurrentOffer),
            cancellationToken);
    }

    /// <summary>
    /// Submits a desktop error report. This sender is intentionally independent
    /// of the persisted license state: callers must pass any activation state
    /// through the request object explicitly.
    /// </summary>
    public Task<LicenseClientResult<BugReportResponse>> SubmitBugReportAsync(
        BugReportRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _client.SubmitBugReportAsync(request, cancellationToken);
    }

    /// <summary>
    /// Immediate local business-license gate. A current leased license token
    /// grants access; otherwise one server-sourced 30-day trial uses a signed
    /// lease from the trial ledger.
    /// </summary>
    public LicenseStartupStatus EvaluateStartup()
    {
        var state = _stateStore.Load();
        if (TryGetValidLicensedLease(state, out var licensedReceipt))
        {
            // An edition mismatch is checked before the offline limit, so an incompatible token
            // reports EditionUpgradeRequired even once it is more than 90 days old.
            if (!ProductEdition.IsCompatible(state.IssuedMajor))
            {
                return LicenseStartupStatus.EditionUpgradeRequired;
            }

            var trustedNow = AdvanceLicensedClock(state, licensedReceipt!.IssuedUtc);
            // At 90 days or more since signed issuance, access is refused until a checkin issues a
            // fresh token. Example: a token issued on day 0 still launches on day 89 and requires
            // a connection on day 90.
            if (trustedNow - licensedReceipt.IssuedUtc >= OfflineHardLimit)
            {
                return LicenseStartupStatus.RequiresConnection;
            }
            return LicenseStartupStatus.Licensed;
        }

        // With free trials disabled, or the trial forfeited by revocation,
        // no trial grants access.
        if (!FreeTrialsEnabled || state.TrialForfeitedByRevocation
            || !TryReadTrialLease(advanceClock: true, out _, out var trialElapsed))
        {
            return LicenseStartupStatus.NeedsActivation;
        }

        return trialElapsed.Active
            ? LicenseStartupStatus.TrialActive
            : LicenseStartupStatus.NeedsActivation;
    }

    /// <summary>
    /// Server-authored, signed free-trial days remaining, or null when a
    /// license lease is valid or no active trial lease is recorded.
    /// </summary>
    public int? TrialDaysRemaining()
    {
        if (!FreeTrialsEnabled)
        {
            return null;
        }

        var state = _stateStore.Load();
        if (TryGetValidLicensedLease(state, out _))
        {
            return null;
        }

        return TryReadTrialLease(false, out _, out var elapsed) && elapsed.Active
            ? elapsed.DaysRemaining
            : null;
    }

    /// <summary>
    /// Evaluates a verified trial receipt at the given trusted time, using the
    /// receipt's signed duration or the default trial duration.
    /// </summary>
    private static TrialElapsed ComputeTrialElapsed(
        ActivationTokenPayload receipt,
        DateTimeOffset effectiveNow)
    {
        if (receipt.TrialStartUtc is not { } startUtc)
        {
            return new TrialElapsed(false, 0);
        }

        // Elapsed time is measured from the signed start, not from first launch. When the receipt
        // carries no duration, the 30-day default applies.
        var elapsed = effectiveNow - startUtc;
        var duration = receipt.TrialDurationDays is { } days
            ? TimeSpan.FromDays(days)
            : TrialDuration;
        // Remaining days are rounded up and floored at zero. Example: 30-day duration, 28.2 days
        // elapsed gives ceil(1.8) = 2. At 31 days elapsed, ceil(-1) = -1 is clamped to 0. Active
        // is strictly "elapsed < duration", so the trial ends exactly at the boundary.
        var daysRemaining = Math.Max(
            0,
            (int)Math.Ceiling((duration - elapsed).TotalDays));
        return new TrialElapsed(elapsed < duration, daysRemaining);
    }

    /// <summary>
    /// True when a valid licensed lease has gone at least 30 days since its
    /// trusted issuance: the renew banner is due. Launch never blocks
    /// (only past 90 days); this only announces it.
    /// </summary>
    public bool IsOfflineVerificationBannerDue()
    {
        var state = _stateStore.Load();
        if (!TryGetValidLicensedLease(state, out var licensedReceipt))
        {
            return false;
        }

        // The banner uses the same never-backwards rule against the stored last-seen time, but it
        // never persists it. It also does not take the signed issue time into account the way
        // EvaluateStartup does.
        var trustedNow = state.LastSeenUtc is { } seenUtc && _timeProvider.GetUtcNow() < seenUtc
            ? seenUtc
            : _timeProvider.GetUtcNow();

        var elapsed = trustedNow - licensedReceipt!.IssuedUtc;
        // The banner is shown only in the window from 30 days up to 90 days. From 90 days on,
        // EvaluateStartup reports RequiresConnection instead, so the two never overlap.
        return elapsed >= OfflineBannerThreshold && elapsed < OfflineHardLimit;
    }

    /// <summary>
    /// Performs the startup affirmation against the per-install fingerprint,
    /// updating persisted state when the server now says active or revocation
    /// occurs. Revocation is authored server-side; this client only obeys. A
    /// recorded trial is reconciled with the trial ledger instead. Offline
    /// launches resolve from local state.
    /// </summary>
    public async Task<LicenseStartupStatus> EvaluateStartupAsync(
        CancellationToken cancellationToken = default)
    {
        await _stateTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await EvaluateStartupCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _stateTransitionGate.Release();
        }
    }

    async Task<LicenseStartupStatus> EvaluateStartupCoreAsync(
        CancellationToken cancellationToken)
    {
        var offlineStatus = EvaluateStartup();
        // With free trials disabled no ledger reconciliation fires
        // (ReconcileTrialAsync enforces the same at the single convergence point).
        if (FreeTrialsEnabled
            && offlineStatus is LicenseStartupStatus.TrialActive
                or LicenseStartupStatus.NeedsActivation
            && !_stateStore.Load().TrialForfeitedByRevocation
            && HasRecordedTrial())
        {
            return await ReconcileTrialCoreAsync(cancellationToken).ConfigureAwait(false);
        }

        // Only outcomes that rest on a stored license key continue to checkin. Any other local
        // result is final, and no reconciliation is pending.
        if (offlineStatus != LicenseStartupStatus.Licensed
            && offlineStatus != LicenseStartupStatus.EditionUpgradeRequired
            && offlineStatus != LicenseStartupStatus.RequiresConnection)
        {
            _reconciliationPending = false;
            return offlineStatus;
        }

        var state = _stateStore.Load();
        if (string.IsNullOrEmpty(state.LicenseKey))
        {
            return LicenseStartupStatus.NeedsActivation;
        }

        var installationId = _installationIdProvider.GetInstallationId();
        var result = await _client.CheckinAsync(
                new CheckinRequest(
                    state.LicenseKey,
                    installationId,
                    ProductEdition.CurrentMajor),
                cancellationToken)
            .ConfigureAwait(false);

        // When offline or given no response body, the local result stands and the reconciliation
        // is flagged as pending.
        if (result.TransportStatus == LicenseTransportStatus.Offline
            || result.Response is null)
        {
            _reconciliationPending = true;
            return offlineStatus;
        }

        // A key left pending by an earlier failed release is retried only after the server
        // answered this checkin. It is cleared from state only when the release succeeded and the
        // save landed.
        if (!string.IsNullOrEmpty(state.PendingDeactivationKey)
            && await TryDeactivateBestEffortAsync(
                state.PendingDeactivationKey,
                installationId).ConfigureAwait(false))
        {
            var forwarded = state with { PendingDeactivationKey = null };
            if (_stateStore.Save(forwarded))
            {
                state = forwarded;
            }
        }

        var response = result.Response;
        // A replacement key named by the server is tried before the status is read. A successful
        // handoff makes the status of the old key irrelevant.
        var replacementAttempted = !string.IsNullOrEmpty(response.ReplacementLicenseKey);
        if (replacementAttempted && await TryHandOffReplacementAsync(
                state.LicenseKey,
                response.ReplacementLicenseKey!,
                installationId,
                cancellationToken).ConfigureAwait(false))
        {
            _reconciliationPending = false;
            return LicenseStartupStatus.Licensed;
        }

        switch (response.Status)
        {
            case "edition_upgrade_required":
                // Pending stays true when a replacement was offered but could not be handed off,
                // so the next launch retries the handoff.
                _reconciliationPending = replacementAttempted;
                if (response.IssuedMajor is { } issuedMajor
                    && issuedMajor != state.IssuedMajor)
                {
                    _stateStore.Save(state with { IssuedMajor = issuedMajor });
                }
                return LicenseStartupStatus.EditionUpgradeRequired;
            case "active":
                var issued = response.IssuedMajor ?? state.IssuedMajor;
                if (!ProductEdition.IsCompatible(issued))
                {
                    _reconciliationPending = false;
                    if (issued != state.IssuedMajor)
                    {
                        _stateStore.Save(state with { IssuedMajor = issued });
                    }
                    return LicenseStartupStatus.EditionUpgradeRequired;
                }

                // An "active" reply is not trusted on its status alone. Its token must verify and
                // be bound to this installation, or the local result is kept and the
                // reconciliation is flagged as pending.
                if (IsTrustedActiveToken(response.ActivationToken, installationId))
                {
                    var now = _timeProvider.GetUtcNow();
                    if (!_stateStore.Save(state with
                        {
                            ActivationToken = response.ActivationToken,
                            LastSuccessfulCheckinUtc = now,
                            LastSeenUtc = now,
                            IssuedMajor = issued,
                        }))
                    {
                        _reconciliationPending = true;
                        return offlineStatus;
                    }
                }
                else
                {
                    _reconciliationPending = true;
                    return offlineStatus;
                }
                _reconciliationPending = false;
                return LicenseStartupStatus.Licensed;
            case "revoked":
            case "deactivated":
                // If the cleared state cannot be persisted, access is refused outright with
                // RequiresConnection rather than left licensed. The revoked event is raised only
                // once the clear has landed.
                if (!TryDurablyClearState(forfeitTrial: true))
                {
                    _reconciliationPending = true;
                    return LicenseStartupStatus.RequiresConnection;
                }
                _reconciliationPending = false;
                LicenseRevoked?.Invoke(this, EventArgs.Empty);
                return LicenseStartupStatus.NeedsActivation;
            // An unknown status changes nothing locally and is retried on a later launch.
            default:
                _reconciliationPending = true;
                return offlineStatus;
        }
    }

    /// <summary>
    /// True when a recorded free trial has ended. A trial forfeited by
    /// revocation, or disabled free trials, never report an expired trial.
    /// </summary>
    public bool HasExpiredTrial()
    {
        if (!FreeTrialsEnabled || _stateStore.Load().TrialForfeitedByRevocation)
        {
            return false;
        }

        // A committed trial whose remaining duration has run out has ended;
        // until then this is never true.
        return TryReadTrialLease(false, out _, out var elapsed) && !elapsed.Active;
    }

    /// <summary>
    /// True when a committed trial receipt exists, regardless of whether it has
    /// elapsed. DaysRemaining reports 0 on its fallback, so it cannot
    /// distinguish "no receipt exists yet" from "committed receipt has 0 days
    /// remaining" — TryReadTrialLease returns false only when no receipt
    /// exists (missing or tampered).
    /// </summary>
    public bool HasRecordedTrial() => TryReadTrialLease(false, out _, out _);

    /// <summary>
    /// Contacts the trial ledger for the one authoritative 30-day lease.
    /// EvaluateStartupAsync verifies launch state through the checkin endpoint.
    /// </summary>
    public async Task<LicenseStartupStatus> ReconcileTrialAsync(
        CancellationToken cancellationToken = default)
    {
        await _stateTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReconcileTrialCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _stateTransitionGate.Release();
        }
    }

    /// <summary>
    /// Explicit entry into the server trial. The ledger owns all
    /// start/resume/expiry decisions.
    /// </summary>
    public Task<LicenseStartupStatus> StartTrialAsync(
        CancellationToken cancellationToken = default) =>
        ReconcileTrialAsync(cancellationToken);

    async Task<LicenseStartupStatus> ReconcileTrialCoreAsync(
        CancellationToken cancellationToken)
    {
        if (!FreeTrialsEnabled)
        {
            // Kill-switch enforced at the single convergence point.
            _reconciliationPending = false;
            return LicenseStartupStatus.NeedsActivation;
        }

        var localState = _stateStore.LoadTrial();
        if (_trialLedgerClient is null)
        {
            _reconciliationPending = false;
            return EvaluateStartup();
        }

        try
        {
            var result = await _trialLedgerClient.ReconcileAsync(
                    new TrialLedgerRequest(
                        _installationIdProvider.GetInstallationId(),
                        localState.LeaseReceipt),
                    cancellationToken)
                .ConfigureAwait(false);
            if (result.TransportStatus != LicenseTransportStatus.Ok
                || result.Response is null)
            {
                // For transport failures, pending reflects only whether a trial receipt exists
                // locally. Without one there is nothing left to reconcile.
                _reconciliationPending = HasRecordedTrial();
                return EvaluateStartup();
            }

            // The ledger reporting no trial wipes the local receipt, so a receipt the server does
            // not know about stops granting access.
            if (result.Response.Status == "trial_missing")
            {
                if (!_stateStore.SaveTrial(TrialState.Empty))
                {
                    _reconciliationPending = true;
                    return LicenseStartupStatus.NeedsActivation;
                }
                _reconciliationPending = false;
                return LicenseStartupStatus.NeedsActivation;
            }

            // A new receipt is accepted only if it verifies locally and its signed start equals
            // the ledger's first-seen time. Otherwise the existing local receipt keeps deciding.
            if (result.Response.Status != "active"
                || !TryVerifyTrialReceipt(
                    result.Response.LeaseReceipt,
                    out var receipt)
                || receipt!.TrialStartUtc != result.Response.FirstSeenUtc)
            {
                _reconciliationPending = HasRecordedTrial();
                return EvaluateStartup();
            }
            var now = _timeProvider.GetUtcNow();
            // The stored last-seen time is carried forward when it is later than now. This keeps
            // the trial clock from moving back when a fresh receipt replaces the old one.
            var lastSeenUtc = localState.LastSeenUtc is { } seenUtc && seenUtc > now
                ? seenUtc
                : now;
            var pendingState = new TrialState(
                result.Response.LeaseReceipt,
                lastSeenUtc);
            if (!_stateStore.SaveTrial(pendingState))
            {
                _reconciliationPending = HasRecordedTrial();
                return LicenseStartupStatus.NeedsActivation;
            }
            _reconciliationPending = false;
            // The trial forfeit flag lives in license state, not trial state. It is checked after
            // saving, so a forfeited installation still stores the ledger's receipt but is never
            // granted the trial.
            if (_stateStore.Load().TrialForfeitedByRevocation)
            {
                return LicenseStartupStatus.NeedsActivation;
            }
            var activeTrial = ComputeTrialElapsed(receipt!, lastSeenUtc).Active;
            return activeTrial
                ? LicenseStartupStatus.TrialActive
                : LicenseStartupStatus.NeedsActivation;
        }
        catch
        {
            _reconciliationPending = HasRecordedTrial();
            return EvaluateStartup();
        }
    }

    /// <summary>
    /// Activates a purchased license key: calls the server, persists the
    /// resulting local state, and verifies the issued token before treating
    /// the activation as durable for future offline checkins.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(
        string rawLicenseKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rawLicenseKey);
        var normalizedKey = LicenseKeyFormat.Normalize(rawLicenseKey);
        if (!LicenseKeyFormat.IsValidNormalizedFormat(normalizedKey))
        {
            return new ActivationResult(ActivationOutcome.Invalid, null, null, null);
        }

        await _stateTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ActivateCoreAsync(normalizedKey, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _stateTransitionGate.Release();
        }
    }

    async Task<ActivationResult> ActivateCoreAsync(
        string normalizedKey,
        CancellationToken cancellationToken)
    {
        var installationId = _installationIdProvider.GetInstallationId();
        var previousState = _stateStore.Load();
        var request = new ActivateRequest(
            normalizedKey,
            installationId,
            Environment.MachineName,
            ProductEdition.CurrentMajor);

        var result = await _client.ActivateAsync(request, cancellationToken).ConfigureAwait(false);
        if (result.TransportStatus == LicenseTransportStatus.Offline || result.Response is null)
        {
            return new ActivationResult(ActivationOutcome.Offline, null, null, null);
        }

        var response = result.Response;
        // An entered key that names a replacement key is handed off to that
        // replacement before any other response is accepted as local state.
        if (!string.IsNullOrEmpty(response.ReplacementLicenseKey)
            && await TryHandOffReplacementAsync(
                normalizedKey,
                response.ReplacementLicenseKey!,
                installationId,
                cancellationToken).ConfigureAwait(false))
        {
            // The seat has already been handed off. Release the superseded
            // previous key best-effort.
            await DeactivateSupersededPreviousKeyBestEffortAsync(
                previousState.LicenseKey,
                normalizedKey,
                installationId).ConfigureAwait(false);
            return new ActivationResult(ActivationOutcome.Active, null, null, null);
        }

        if (response.Status == "active")
        {
            if (!IsTrustedActiveToken(
                    response.ActivationToken,
                    installationId))
            {
                return new ActivationResult(
                    ActivationOutcome.Untrusted, null, null, null);
            }

            if (!ProductEdition.IsCompatible(response.IssuedMajor))
            {
                return new ActivationResult(
                    ActivationOutcome.EditionUpgradeRequired,
                    null,
                    null,
                    response.IssuedMajor);
            }

            // Activating a different purchased key releases this installation's
            // seat on the previous key, best-effort. If that release fails, the
            // key is kept as pending and the next successful checkin releases it
            // (EvaluateStartupAsync).
            var supersededKey =
                !string.IsNullOrEmpty(previousState.LicenseKey) &&
                !string.Equals(
                    previousState.LicenseKey,
                    normalizedKey,
                    StringComparison.Ordinal)
                    ? previousState.LicenseKey
                    : null;
            // The previous key is released before the new state is saved. If the release fails,
            // the previous key is recorded as pending, and any key that was already pending is
            // kept when the release succeeded or there was nothing to release.
            var pendingReleaseResolved = supersededKey is null
                || await TryDeactivateBestEffortAsync(supersededKey, installationId)
                    .ConfigureAwait(false);
            // State is reloaded after the network call so fields written meanwhile, such as the
            // last-seen clock, are not overwritten with older values.
            var postReleaseState = _stateStore.Load();
            var clockNow = _timeProvider.GetUtcNow();
            if (!_stateStore.Save(postReleaseState with
                {
                    LicenseKey = normalizedKey,
                    ActivationToken = response.ActivationToken,
                    LastSuccessfulCheckinUtc = clockNow,
                    IssuedMajor = response.IssuedMajor,
                    LastSeenUtc = clockNow,
                    TrialForfeitedByRevocation = false,
                    PendingDeactivationKey = pendingReleaseResolved
                        ? postReleaseState.PendingDeactivationKey
                        : supersededKey,
                })) // promote the verified activation
            {
                return new ActivationResult(ActivationOutcome.NotPersisted, null, null, null);
            }
            LicenseActivated?.Invoke(this, EventArgs.Empty);
            return new ActivationResult(ActivationOutcome.Active, null, null, null);
        }

        if (response.Status == "edition_upgrade_required")
        {
            return new ActivationResult(
                ActivationOutcome.EditionUpgradeRequired,
                null,
                null,
                response.IssuedMajor);
        }

        if (response.Status == "revoked")
        {
            // Local state is cleared only when no key is stored or the entered
            // key is the stored one; a revoked foreign key cannot erase an
            // active license.
            if (string.IsNullOrEmpty(previousState.LicenseKey)
                || string.Equals(previousState.LicenseKey, normalizedKey, StringComparison.Ordinal))
            {
                TryDurablyClearState(forfeitTrial: true);
            }
            return new ActivationResult(ActivationOutcome.Revoked, null, null, null);
        }

        return response.Status switch
        {
            "invalid" =>
                new ActivationResult(ActivationOutcome.Invalid, null, null, null),
            "slots_exhausted" =>
                new ActivationResult(
                    ActivationOutcome.SlotsExhausted,
                    response.ActiveSlots,
                    response.MaxSlots,
                    null),
            _ => new ActivationResult(ActivationOutcome.Offline, null, null, null),
        };
    }

    // Releases a superseded key's seat on this installation after a successful
    // handoff. Best-effort by design: an offline server is the normal fallback.
    async Task DeactivateSupersededPreviousKeyBestEffortAsync(
        string? previousLicenseKey,
        string enteredKey,
        string installationId)
    {
        if (string.IsNullOrEmpty(previousLicenseKey)
            || string.Equals(previousLicenseKey, enteredKey, StringComparison.Ordinal))
        {
            return;
        }

        _ = await TryDeactivateBestEffortAsync(previousLicenseKey, installationId)
            .ConfigureAwait(false);
    }

    // Seat-to-token handoff: after a response names a replacement key,
    // activate that replacement, persist the new token as the canonical state,
    // then release the responding key best-effort. The `false` returns leave
    // the responding key in place.
    async Task<bool> TryHandOffReplacementAsync(
        string respondingKey,
        string replacementLicenseKey,
        string installationId,
        CancellationToken cancellationToken)
    {
        // Recomputed per attempt: a caller reading this right after a
        // failed activation must see THIS attempt's outcome, not a prior
        // call's leftover.
        HandoffSlotsExhausted = null;
        if (string.IsNullOrWhiteSpace(replacementLicenseKey))
        {
            return false;
        }

        var normalizedReplacementKey = LicenseKeyFormat.Normalize(replacementLicenseKey);
        // A replacement that normalizes to the responding key is refused, which stops a key from
        // handing off to itself.
        if (!LicenseKeyFormat.IsValidNormalizedFormat(normalizedReplacementKey)
            || string.Equals(normalizedReplacementKey, respondingKey, StringComparison.Ordinal))
        {
            return false;
        }

        var activateResult = await _client.ActivateAsync(
            new ActivateRequest(
                normalizedReplacementKey,
                installationId,
                Environment.MachineName,
                ProductEdition.CurrentMajor),
            cancellationToken).ConfigureAwait(false);
        if (activateResult.TransportStatus == LicenseTransportStatus.Offline
            || activateResult.Response is null)
        {
            return false;
        }

        var replacement = activateResult.Response;
        if (replacement.Status == "slots_exhausted")
        {
            // All seats of the replacement key are occupied: leave the
            // responding key untouched and surface the slot counts.
            HandoffSlotsExhausted = (replacement.ActiveSlots ?? 0, replacement.MaxSlots ?? 0);
            return false;
        }

        // Any non-active reply, untrusted token or incompatible edition for the replacement leaves
        // the responding key fully in place, and nothing is released.
        if (replacement.Status != "active"
            || !IsTrustedActiveToken(replacement.ActivationToken, installationId)
            || !ProductEdition.IsCompatible(replacement.IssuedMajor))
        {
            return false;
        }

        var state = _stateStore.Load();
        var now = _timeProvider.GetUtcNow();
        if (!_stateStore.Save(state with
            {
                LicenseKey = normalizedReplacementKey,
                ActivationToken = replacement.ActivationToken,
                LastSuccessfulCheckinUtc = now,
                IssuedMajor = replacement.IssuedMajor,
                LastSeenUtc = now,
                TrialForfeitedByRevocation = false,
                // The responding key stays pending for release until the
                // release below lands.
                PendingDeactivationKey = respondingKey,
            }))
        {
            // Cannot persist the handoff, so do not orphan the freshly
            // activated replacement: release its seat best-effort while the
            // unchanged responding key stays active.
            _ = await TryDeactivateBestEffortAsync(
                normalizedReplacementKey,
                installationId).ConfigureAwait(false);
            return false;
        }

        // Release the responding key and clear the pending marker only once
        // the release lands; otherwise the next successful check-in retries it.
        if (await TryDeactivateBestEffortAsync(respondingKey, installationId).ConfigureAwait(false))
        {
            // The result of this save is ignored. If it fails, the key stays pending and the next
            // checkin repeats a release that already landed.
            _stateStore.Save(_stateStore.Load() with { PendingDeactivationKey = null });
        }

        LicenseActivated?.Invoke(this, EventArgs.Empty);
        return true;
    }

    async Task<bool> TryDeactivateBestEffortAsync(string licenseKey, string installationId)
    {
        try
        {
            // CancellationToken.None is passed so that a cancelled caller cannot abort a release
            // midway. Only transport status and the presence of a response body decide success.
            var result = await _client.DeactivateAsync(
                new DeactivateRequest(licenseKey, installationId),
                CancellationToken.None).ConfigureAwait(false);
            return result.TransportStatus == LicenseTransportStatus.Ok && result.Response is not null;
        }
        catch
        {
            // Explicitly best-effort: callers treat the return value as advisory.
            return false;
        }
    }

    /// <summary>
    /// Releases this installation's license slot (best-effort), then always
    /// clears local state so the next launch starts clean.
    /// </summary>
    public async Task<bool> DeactivateThisMachineAsync(
        CancellationToken cancellationToken = default)
    {
        await _stateTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await DeactivateThisMachineCoreAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _stateTransitionGate.Release();
        }
    }

    async Task<bool> DeactivateThisMachineCoreAsync(
        CancellationToken cancellationToken)
    {
        var state = _stateStore.Load();
        // Unlike the best-effort helper, this call passes the caller's token and catches nothing,
        // so a throwing client or a cancellation skips clearing local state.
        if (!string.IsNullOrEmpty(state.LicenseKey))
        {
            var installationId = _installationIdProvider.GetInstallationId();
            await _client.DeactivateAsync(
                    new DeactivateRequest(state.LicenseKey, installationId),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The result reports only whether local state was cleared. The server-side release result
        // is not checked.
        return TryDurablyClearState();
    }

    bool TryDurablyClearState(bool forfeitTrial = false)
    {
        if (!forfeitTrial)
        {
            // A plain clear keeps the trial, so user-initiated deactivation does not forfeit a
            // trial the way server revocation does.
            return _stateStore.Clear();
        }

        // Model revocation, not factory-fresh state: keep the fallback
        // installation id and forfeit the trial.
        var previous = _stateStore.Load();
        // The fallback installation id is kept, so the installation id stays stable after
        // revocation. Keeping the id and forfeiting the trial together stop a fresh trial from
        // being claimed on this machine.
        return _stateStore.Save(LicenseState.Empty with
        {
            FallbackInstallationId = previous.FallbackInstallationId,
            TrialForfeitedByRevocation = true,
        });
    }

    bool TryGetValidLicensedLease(
        LicenseState state,
        out ActivationTokenPayload? payload)
    {
        payload = null;
        if (string.IsNullOrEmpty(state.ActivationToken) || string.IsNullOrEmpty(state.LicenseKey))
        {
            return false;
        }

        if (!ActivationTokenVerifier.TryVerify(
                state.ActivationToken,
                _publicKeyPem,
                out var verified)
            || verified!.LeaseStatus != "licensed"
            || !string.Equals(
                verified.InstallationId,
                _installationIdProvider.GetInstallationId(),
                StringComparison.Ordinal))
        {
            return false;
        }

        payload = verified;
        return true;
    }

    DateTimeOffset AdvanceLicensedClock(
        LicenseState state,
        DateTimeOffset signedServerTime)
    {
        var localNow = _timeProvider.GetUtcNow();
        // Trusted time never moves backwards. If the stored last-seen time is later than the local
        // clock, the stored value wins, so winding the system clock back cannot shrink the elapsed
        // offline time. Example: last seen on day 40, clock set to day 10, trusted now stays day
        // 40.
        var lastSeenUtc = state.LastSeenUtc is { } seenUtc && localNow < seenUtc
            ? seenUtc
            : localNow;
        // A signed issue time later than both local readings also moves trusted time forward. This
        // way a lease issued "in the future" relative to a slow clock still counts from its own
        // issue time.
        var trustedNow = signedServerTime > lastSeenUtc
            ? signedServerTime
            : lastSeenUtc;
        // The store is written only when trusted time actually moved, so repeated launches at the
        // same instant do not rewrite state. The save result is ignored, so a failed write only
        // loses this advance.
        if (state.LastSeenUtc != trustedNow)
        {
            _stateStore.Save(state with { LastSeenUtc = trustedNow });
        }
        return trustedNow;
    }

    bool TryReadTrialLease(
        bool advanceClock,
        out ActivationTokenPayload? receipt,
        out TrialElapsed evaluation)
    {
        var trialState = _stateStore.LoadTrial();
        if (!TryVerifyTrialReceipt(trialState.LeaseReceipt, out receipt))
        {
            evaluation = new TrialElapsed(false, 0);
            return false;
        }
        var localNow = _timeProvider.GetUtcNow();
        // The trial clock follows the same monotonic rule as the licensed clock, but it uses the
        // trial state's own last-seen value. A licensed lease and a trial therefore never share a
        // watermark.
        var lastSeenUtc = trialState.LastSeenUtc is { } seenUtc && seenUtc > localNow
            ? seenUtc
            : localNow;
        var trustedNow = receipt!.IssuedUtc > lastSeenUtc
            ? receipt.IssuedUtc
            : lastSeenUtc;
        // Only the startup path (advanceClock true) persists the advanced trial clock. Read-only
        // queries such as TrialDaysRemaining and HasRecordedTrial leave the stored value
        // untouched.
        if (advanceClock && trialState.LastSeenUtc != trustedNow)
        {
            _stateStore.SaveTrial(trialState with { LastSeenUtc = trustedNow });
        }
        evaluation = ComputeTrialElapsed(receipt, trustedNow);
        return true;
    }

    bool TryVerifyTrialReceipt(
        string? receiptText,
        out ActivationTokenPayload? receipt)
    {
        receipt = null;
        // A trial receipt is rejected unless it verifies, is a "trial" lease, has a start time,
        // has a signed duration that is either absent or between 30 and 3650 days, started no
        // later than it was issued, and is bound to this installation. A rejected receipt is
        // treated exactly like no trial at all.
        if (string.IsNullOrEmpty(receiptText)
            || !ActivationTokenVerifier.TryVerify(
                receiptText,
                _publicKeyPem,
                out var verified)
            || verified!.LeaseStatus != "trial"
            || verified.TrialStartUtc is null
            || verified.TrialDurationDays is < 30 or > 3650
            || verified.TrialStartUtc > verified.IssuedUtc
            || !string.Equals(
                verified.InstallationId,
                _installationIdProvider.GetInstallationId(),
                StringComparison.Ordinal))
        {
            return false;
        }
        receipt = verified;
        return true;
    }

    // True when a raw token string verifies against the pinned key, carries a
    // license lease, AND is bound to this exact installation.
    // The installation binding is what stops a validly signed token minted for
    // a different installation from being replayed here.
    bool IsTrustedActiveToken(
        string? activationToken,
        string installationId)
    {
        return !string.IsNullOrEmpty(activationToken)
            && ActivationTokenVerifier.TryVerify(
                activationToken,
                _publicKeyPem,
                out var payload)
            && payload!.LeaseStatus == "licensed"
            && string.Equals(payload.InstallationId, installationId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether a verified trial lease is still active, and its remaining days.
    /// </summary>
    readonly record struct TrialElapsed(bool Active, int DaysRemaining);

}
