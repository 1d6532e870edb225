/*
 * Runs the launcher end to end against local sockets and a scripted client. Main is given a client
 * folder and must start its L2.exe with the configured parameters, and the login relay must pass
 * bytes both ways and free its port when disposed.
 */
using System.Net;
using System.Net.Sockets;
using WelnoRo.Services;

namespace WelnoRo.Tests;

public class StartTests
{
    [Fact]
    public async Task MainSavesTheFolderAndStartsTheGame()
    {
        var client = TestFolders.CreateClient();
        Assert.Equal(0, await Program.Main([client]));
        // The script writes its arguments to args.txt in its working directory, which Main sets to
        // the executable's system folder.
        Assert.Equal("IP=127.0.0.1", File.ReadAllText(Path.Combine(client, "system", "args.txt")).Trim());
        Assert.Equal(client, new ConfigService().Resolve(_ => { }).GamePath);
    }

    /// <summary>
    /// The public relay is reached by name: login-relay.example must point at 127.0.0.1.
    /// </summary>
    [Fact]
    public async Task LoginRelayForwardsBothWaysAndReleasesItsPort()
    {
        const int port = 2106;
        var buffer = new byte[5];
        // Fails rather than hangs when the relay never reaches the stand-in.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using (var relay = new LoginRelay(port))
        {
            // Nothing listens for the public relay yet, so the connection is closed.
            using (var refused = new TcpClient())
            {
                await refused.ConnectAsync(IPAddress.Loopback, port);
                // A read of zero bytes means the relay closed the game's connection once it had no
                // upstream to forward to.
                Assert.Equal(0, await refused.GetStream().ReadAsync(buffer, timeout.Token));
            }

            var publicRelay = new TcpListener(IPAddress.Loopback, 16772);
            publicRelay.Start();
            try
            {
                using var game = new TcpClient();
                await game.ConnectAsync(IPAddress.Loopback, port);
                await game.GetStream().WriteAsync("hello"u8.ToArray());
                // The relay's upstream connection arrives at this listener, and the test waits for
                // it no longer than the timeout.
                using var upstream = await publicRelay.AcceptTcpClientAsync(timeout.Token);
                await upstream.GetStream().ReadExactlyAsync(buffer, timeout.Token);
                Assert.Equal("hello"u8.ToArray(), buffer);
                await upstream.GetStream().WriteAsync("world"u8.ToArray());
                await game.GetStream().ReadExactlyAsync(buffer, timeout.Token);
                Assert.Equal("world"u8.ToArray(), buffer);
            }
            finally { publicRelay.Stop(); }
        }
        // Starting a listener on the same port succeeds only if disposing the relay released it.
        var again = new TcpListener(IPAddress.Loopback, port);
        again.Start();
        again.Stop();
    }
}
