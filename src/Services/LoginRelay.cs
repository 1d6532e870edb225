/*
 * Listens on a loopback port and, for each accepted connection, dials a fixed remote host and
 * copies bytes both ways until either side ends. The constructor starts the listener and the
 * accept loop. Dispose cancels the shared lifetime token, stops the listener and waits for the
 * loop. Each connection runs detached and shares only that token.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace WelnoRo.Services;

// A single content-blind stream that forwards the local login port to the public relay.
internal sealed class LoginRelay : IDisposable
{
    private const string PublicLoginHost = "login-relay.example";
    private const int PublicLoginPort = 16772;
    private readonly TcpListener _listener;
    private readonly Task _acceptLoop;
    private readonly CancellationTokenSource _lifetime = new();

    public LoginRelay(int port = 2106)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        // If Start throws, for example because the port is taken, the token source is disposed
        // here, since no caller can call Dispose on an object whose constructor failed.
        try
        {
            _listener.Start();
        }
        catch
        {
            _lifetime.Dispose();
            throw;
        }
        _acceptLoop = AcceptAsync(_lifetime.Token);
    }

    private async Task AcceptAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                // Not awaited, so the loop can accept the next client at once; ForwardAsync
                // catches its own expected errors.
                _ = ForwardAsync(client, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (SocketException)
        {
        }
    }

    private static async Task ForwardAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        using (var remote = new TcpClient())
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            try
            {
                client.NoDelay = true;
                remote.NoDelay = true;
                // The 10-second limit applies only to the connect; the copies use the plain
                // lifetime token, so idle sessions are not cut.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await remote.ConnectAsync(PublicLoginHost, PublicLoginPort, timeout.Token).ConfigureAwait(false);
                var upstream = CopyAsync(client, remote, token);
                var downstream = CopyAsync(remote, client, token);
                // The inner await rethrows any fault of whichever copy ends first; WhenAll then
                // waits for the other direction to drain.
                await await Task.WhenAny(upstream, downstream).ConfigureAwait(false);
                await Task.WhenAll(upstream, downstream).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }
    }

    private static async Task CopyAsync(TcpClient source, TcpClient destination, CancellationToken token)
    {
        await source.GetStream().CopyToAsync(destination.GetStream(), token).ConfigureAwait(false);
        // Half-closing the destination signals end of data while its replies can still flow back.
        destination.Client.Shutdown(SocketShutdown.Send);
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        _listener.Stop();
        // Blocks until the accept loop returns; Stop makes a pending accept fail so the wait can
        // end.
        _acceptLoop.GetAwaiter().GetResult();
        _lifetime.Dispose();
    }
}
