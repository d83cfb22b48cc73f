namespace Eldalia.Core.Services;

/// <summary>
/// What the unlock screen tells the person when unlocking is not possible.
/// </summary>

public interface IVaultPrompts
{
    Task ShowUnsupportedAsync();
    Task ShowFailedAsync();
}
