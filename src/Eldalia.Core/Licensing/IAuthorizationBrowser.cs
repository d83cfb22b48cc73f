namespace Eldalia.Core.Licensing;

/// <summary>Opens the sign-in page in a browser and waits for its callback.</summary>
public interface IAuthorizationBrowser
{
    Task<AuthorizationCallback> AuthorizeAsync(Func<Uri, Uri> buildAuthorizeUrl, CancellationToken cancellationToken);
}
