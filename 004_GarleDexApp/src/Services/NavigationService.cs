/*
 * Sends page-navigation requests to whichever handler is subscribed; if none is subscribed yet,
 * only the latest page key is held until ConsumePendingPageKey takes it.
 */
namespace GarleDex.App.Services;

public interface INavigationService
{
    event EventHandler<string>? NavigationRequested;

    void Navigate(string pageKey);

    /// <summary>
    /// Implementations that keep no pending key get this default, which always returns null.
    /// </summary>
    string? ConsumePendingPageKey() => null;
}

public sealed class NavigationService : INavigationService
{
    private string? _pendingPageKey;

    public event EventHandler<string>? NavigationRequested;

    public void Navigate(string pageKey)
    {
        var subscriber = NavigationRequested;
        if (subscriber is null)
        {
            _pendingPageKey = pageKey;
            return;
        }

        // A delivered navigation overrides any older parked key.
        _pendingPageKey = null;
        subscriber(this, pageKey);
    }

    public string? ConsumePendingPageKey()
    {
        var key = _pendingPageKey;
        _pendingPageKey = null;
        return key;
    }
}
