/*
 * Holds the application settings in memory and persists them through the settings store, with an
 * awaited immediate update and a debounced deferred one. Every change clones the current settings,
 * applies the caller's mutation, normalizes the result and swaps it in, so readers of Current
 * never see a half-edited object. A semaphore serializes store writes and reloads, and a separate
 * lock guards the swap of Current. The deferred path only sets a pending flag and re-arms a
 * one-shot timer; the timer callback or FlushAsync later writes a snapshot. Changed is raised
 * after each committed change, outside both locks.
 */
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;

namespace GarleDex.Core.Services;

public sealed class SettingsService : ISettingsService, IDisposable
{
    /// <summary>
    /// Debounce window: each UpdateDeferred call restarts the timer, so edits at 0, 400 and 800 ms
    /// lead to one save at about 1400 ms.
    /// </summary>
    public static readonly TimeSpan DeferredSaveDelay = TimeSpan.FromMilliseconds(600);

    private readonly ISettingsStore _store;
    private readonly ILogger<SettingsService> _logger;
    /// <summary>
    /// Guards reading and replacing Current; it is held only briefly and never across an await.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Serializes store saves and disk reloads; a semaphore is used because it is held across
    /// awaits, which a lock statement cannot span.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Timer _deferredTimer;
    /// <summary>
    /// Set to 1 while an in-memory deferred change has not yet been written, and set or cleared
    /// atomically.
    /// </summary>
    private int _pendingDeferred;
    /// <summary>
    /// Becomes 1 once Dispose runs; the public methods check it first and then do nothing.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Reads the settings synchronously from the store before delegating to the constructor that
    /// takes a load result.
    /// </summary>
    public SettingsService(ISettingsStore store, ILogger<SettingsService> logger)
        : this(store, logger, store.Load())
    {
    }

    public SettingsService(ISettingsStore store, ILogger<SettingsService> logger, SettingsLoadResult initial)
    {
        ArgumentNullException.ThrowIfNull(initial);
        _store = store;
        _logger = logger;
        Current = initial.Settings.Normalize();
        LoadOutcome = initial.Outcome;
        // Created unarmed, so only UpdateDeferred starts it; the callback discards the returned
        // task, so SaveDeferredAsync handles its own failures.
        _deferredTimer = new Timer(_ => _ = SaveDeferredAsync(), null, Timeout.Infinite, Timeout.Infinite);
        _logger.LogInformation("Settings loaded: {Outcome} {Detail}", initial.Outcome, initial.Detail);
    }

    public AppSettings Current { get; private set; }

    public SettingsLoadOutcome LoadOutcome { get; private set; }

    public event EventHandler<AppSettings>? Changed;

    public event EventHandler<Exception>? SaveFailed;

    public async Task UpdateAsync(Action<AppSettings> mutate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        AppSettings copy;
        try
        {
            AppSettings baseCurrent;
            lock (_stateLock)
            {
                baseCurrent = Current;
                // The mutation works on a clone, so Current stays untouched if the save below
                // throws; the exception then propagates and Changed is not raised.
                copy = Mutate(baseCurrent, mutate);
            }

            if (CanPersist)
            {
                await _store.SaveAsync(copy, cancellationToken).ConfigureAwait(false);
            }

            lock (_stateLock)
            {
                // Commit only when no deferred update replaced Current during the save; the saved
                // copy already contained any earlier pending change, so the flag can be cleared.
                if (ReferenceEquals(Current, baseCurrent))
                {
                    Current = copy;
                    Interlocked.Exchange(ref _pendingDeferred, 0);
                }
                else
                {
                    // Example: snapshot S1 plus the mutation is saved while UpdateDeferred swaps
                    // in S2; the mutation is reapplied to S2, giving S3 in memory only, and the
                    // still-set pending flag lets the deferred save write S3. The delegate can
                    // therefore run twice.
                    copy = Mutate(Current, mutate);
                    Current = copy;
                }
            }
        }
        finally
        {
            ReleaseGateSafe();
        }

        // Raised after the gate is released, so handlers that call back into this service do not
        // wait on a gate held here.
        Changed?.Invoke(this, copy);
    }

    public void UpdateDeferred(Action<AppSettings> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        AppSettings copy;
        lock (_stateLock)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            copy = Mutate(Current, mutate);
            Current = copy;
            Interlocked.Exchange(ref _pendingDeferred, 1);
            try
            {
                // Restarting the one-shot timer on each call pushes the save back to 600 ms after
                // the latest edit.
                _deferredTimer.Change(DeferredSaveDelay, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                // Dispose disposed the timer first; the change stays in memory and Changed is not
                // raised.
                return;
            }
        }

        Changed?.Invoke(this, copy);
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        try
        {
            // Stopping the timer means it will not fire a second save after this flush has written
            // the pending state.
            _deferredTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        // Waits on the gate, so a flush issued during an UpdateAsync save completes only after
        // that save.
        await SaveDeferredAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> ReloadFromDiskAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        AppSettings loaded;
        try
        {
            try
            {
                _deferredTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }

            // Any pending deferred save is abandoned, so the disk contents take precedence over
            // unsaved in-memory changes.
            Interlocked.Exchange(ref _pendingDeferred, 0);
            var result = _store.Load();
            // A Defaulted outcome means both files were unreadable; Current and LoadOutcome are
            // then left as they were and false is returned.
            if (result.Outcome == SettingsLoadOutcome.Defaulted)
            {
                _logger.LogWarning("Skipping disk settings reload because primary and backup settings files were unreadable.");
                return false;
            }

            // Updating LoadOutcome also changes CanPersist, so reloading a newer-schema document
            // switches later saves to memory-only, and reloading a readable one switches them
            // back.
            LoadOutcome = result.Outcome;
            result.Settings.Normalize();
            lock (_stateLock)
            {
                Current = result.Settings;
                Interlocked.Exchange(ref _pendingDeferred, 0);
            }

            loaded = result.Settings;
        }
        finally
        {
            ReleaseGateSafe();
        }

        Changed?.Invoke(this, loaded);
        return true;
    }

    public void Dispose()
    {
        // The exchange makes Dispose idempotent and makes later calls to the public methods return
        // early.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _deferredTimer.Dispose();
        // A caller still holding the gate releases it through ReleaseGateSafe, which absorbs the
        // resulting ObjectDisposedException.
        _gate.Dispose();
    }

    private void ReleaseGateSafe()
    {
        try
        {
            _gate.Release();
        }
        catch (ObjectDisposedException)
        {
            // A DI lifetime edge can dispose the service while an unawaited
            // fire-and-forget callback is still unwinding.
        }
    }

    private bool CanPersist
    {
        get
        {
            // Only a document refused for its newer schema blocks writing, so that file is never
            // overwritten; the warning is logged on every blocked save.
            if (LoadOutcome != SettingsLoadOutcome.RefusedNewerDocument)
            {
                return true;
            }

            _logger.LogWarning("Settings file has a newer schema; changes are applied in memory only.");
            return false;
        }
    }

    private static AppSettings Mutate(AppSettings source, Action<AppSettings> mutate)
    {
        // The caller edits a private copy, and Normalize runs after that edit, so every published
        // instance has been normalized after mutation.
        var copy = source.Clone();
        mutate(copy);
        copy.Normalize();
        // Every in-memory change is stamped with the current schema, whatever version was loaded.
        copy.SchemaVersion = AppSettings.CurrentSchemaVersion;
        return copy;
    }

    private async Task SaveDeferredAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        AppSettings copy;
        try
        {
            // Only ObjectDisposedException is caught here, so cancellation of the token surfaces
            // as an exception to the caller of FlushAsync.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        try
        {
            // Dispose may have run while this call waited on the gate.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            lock (_stateLock)
            {
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                // The flag is cleared under the gate, so a flush that finds a save under way waits
                // for it, and a deferred update arriving during the save sets it again and gets its
                // own later save.
                if (Interlocked.Exchange(ref _pendingDeferred, 0) == 0)
                {
                    return;
                }

                // Cloned under the lock so the written snapshot stays fixed even if a deferred
                // update replaces Current during the save.
                copy = Current.Clone();
            }

            if (CanPersist)
            {
                await _store.SaveAsync(copy, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // The pending flag was already cleared, so a failed save is not retried automatically;
            // the settings stay in memory until a later save writes them, and SaveFailed informs
            // subscribers.
            _logger.LogWarning(ex, "Deferred settings save failed; keeping in-memory settings.");
            SaveFailed?.Invoke(this, ex);
        }
        finally
        {
            ReleaseGateSafe();
        }
    }
}
