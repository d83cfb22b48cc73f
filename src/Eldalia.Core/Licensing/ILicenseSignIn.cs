/*
 * Signs the person in to obtain a license, or signs out.
 */
namespace Eldalia.Core.Licensing;

public interface ILicenseSignIn
{
    Task SignInAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync();
}
