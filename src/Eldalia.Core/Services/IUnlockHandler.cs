namespace Eldalia.Core.Services;

/// <summary>
/// Something that has to happen every time the app is unlocked.
/// </summary>
public interface IUnlockHandler
{
    Task OnUnlockedAsync();
}
