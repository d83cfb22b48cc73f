using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace Eldalia.Core.Licensing;

/// <summary>
/// The OAuth redirect on a loopback port: listens on a free 127.0.0.1 port, opens the sign-in page
/// in the system browser (the platform's part) and waits for the browser to come back with the
/// callback.
/// </summary>
public abstract class LoopbackAuthorizationBrowser : IAuthorizationBrowser
{
    private const string Page =
        "<!doctype html><title>Eldalia</title><p>Sign-in is complete. You can close this window and return to Eldalia.</p>";

    protected abstract Task OpenBrowserAsync(Uri url);

    /// <summary>Called once the redirect has arrived, before the callback is returned.</summary>
    protected virtual void OnRedirectReceived() { }

    public async Task<AuthorizationCallback> AuthorizeAsync(Func<Uri, Uri> buildAuthorizeUrl, CancellationToken cancellationToken)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            await OpenBrowserAsync(buildAuthorizeUrl(new Uri($"http://127.0.0.1:{port}/callback")));
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(cancellationToken);
                var stream = client.GetStream();
                var target = (await ReadRequestLineAsync(stream, cancellationToken)).Split(' ').ElementAtOrDefault(1) ?? "";
                var found = target.StartsWith("/callback?", StringComparison.Ordinal);
                // Anything else the browser asks for (a favicon, say) is not the redirect.
                var response = found
                    ? $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {Encoding.UTF8.GetByteCount(Page)}\r\nConnection: close\r\n\r\n{Page}"
                    : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.UTF8.GetBytes(response), cancellationToken);
                if (found)
                {
                    OnRedirectReceived();
                    var query = HttpUtility.ParseQueryString(target[(target.IndexOf('?') + 1)..]);
                    return new AuthorizationCallback(query["code"], query["state"], query["error"]);
                }
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    private static async Task<string> ReadRequestLineAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var request = new StringBuilder();
        var buffer = new byte[4096];
        while (!request.ToString().Contains("\r\n\r\n"))
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            request.Append(Encoding.ASCII.GetString(buffer, 0, read));
        }
        return request.ToString().Split("\r\n")[0];
    }
}
