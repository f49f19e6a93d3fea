using System.Threading;

namespace GarleDex.App.Services;

/// <summary>
/// Enforces a single running instance. The process that acquires the named
/// mutex is the *primary*; every later launch is a secondary that exits
/// immediately after signalling the primary's activation event so it brings
/// the existing window forward — no second process is ever started. The
/// kernel releases an abandoned mutex when the owner dies, so a crash never
/// locks the app out.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activateSignal;
    /// <summary>
    /// Set only on the primary. The callback runs on a thread-pool thread for every signal until
    /// unregistered, so onActivate has to marshal to the UI itself.
    /// </summary>
    private RegisteredWaitHandle? _registration;

    /// <summary>
    /// Only Acquire constructs this. isPrimary is true only when this process created the mutex and
    /// so owns it.
    /// </summary>
    private SingleInstanceGuard(Mutex mutex, EventWaitHandle activateSignal, bool isPrimary)
    {
        _mutex = mutex;
        _activateSignal = activateSignal;
        IsPrimary = isPrimary;
    }

    public bool IsPrimary { get; }

    /// <summary>Tries to become the single instance for <paramref name="name"/>.</summary>
    public static SingleInstanceGuard Acquire(string name)
    {
        // Local\ scopes the objects to the current Windows session, which is
        // exactly the "one per user's desktop" lifetime we want.
        var mutex = new Mutex(initiallyOwned: true, $@"Local\{name}.Instance", out var isPrimary);
        // With auto-reset, each Set wakes one wait and then clears. Several launches that arrive
        // before the wait re-arms collapse into one activation.
        var activate = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, $@"Local\{name}.Activate");
        return new SingleInstanceGuard(mutex, activate, isPrimary);
    }

    /// <summary>Secondary-instance path: hand activation to the running primary.</summary>
    public void SignalPrimary() => _activateSignal.Set();

    /// <summary>Primary-instance path: run <paramref name="onActivate"/> on a secondary launch's behalf.</summary>
    public void ListenForActivation(Action onActivate) =>
        _registration = ThreadPool.RegisterWaitForSingleObject(
            _activateSignal,
            static (state, _) => ((Action)state!)(),
            onActivate,
            Timeout.Infinite,
            executeOnlyOnce: false);

    public void Dispose()
    {
        // Unregister the wait first, so no further activation is queued against a handle that is
        // about to be disposed.
        _registration?.Unregister(null);
        // A secondary never owned the mutex, so releasing it would throw.
        if (IsPrimary)
        {
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { /* already abandoned */ }
        }
        _mutex.Dispose();
        _activateSignal.Dispose();
    }
}
