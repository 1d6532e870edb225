/*
 * Declares the callbacks an updater reports through, helpers that wait on the host's pause state
 * before running work, an error category enum, and a fixed feed address with a PEM public key.
 */
namespace WelnoRo.Services;

internal interface IUpdateHost
{
    void Log(string message);
    void SetProgress(int percent);
    void SetStatus(string status);
    void OnDownloadingStarted();
    bool IsPaused { get; }
    CancellationToken Token { get; }
}

/// <summary>
/// Holds on the host's own surface alone: IsPaused is polled as the download loop does, and Token
/// ends the wait.
/// </summary>
internal static class UpdateHostExtensions
{
    /// <summary>
    /// Only delegates to ClientInstaller.WaitWhilePausedAsync with the host; nothing here inspects
    /// server state.
    /// </summary>
    public static Task WaitForTransientServerCapacityAsync(this IUpdateHost host) =>
        ClientInstaller.WaitWhilePausedAsync(host);

    public static async Task PauseThenRunAsync(this IUpdateHost host, Func<Task> action)
    {
        // action is invoked only after the wait completes successfully; if the wait faults, action
        // never starts.
        await host.WaitForTransientServerCapacityAsync().ConfigureAwait(false);
        await action().ConfigureAwait(false);
    }
}

internal enum UpdateErrorKind
{
    Connection,
    Permission,
    Generic
}

internal static class OfficialUpdateFeed
{
    public const string BaseUrl = "https://updates.example/alpha/downloads/client-updates";
    public const string PublicKey = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAv/vuOkrs6b3Dc0htX6HM
RnYL4H10Tm8kUh9bM2T3vR/I3dwWVASL23cimKhfLoj7jsTg2G7SnZVIyxVaCkFZ
2HM09zGj7E8nBb6322zJx86yXntRRvusuFXZ8yljeQKjqrRpHVzyju+iVWx5jmAb
lzljVZiBxmgtaMAdfNx6XwB/QCop54AZPF0pkZQAt7MAejzI+ERLHtNFcTPLNwSs
OkTJqLKl/Kc32SYzd1SFVQnUG+IbDO1TKGpKrndrpuTt7czfrktKgIkYme3gOHbs
/cj8DGLRQqCvoxbNCw3s0B4c5bd0ufdHR1L44yPlQSlhP5+xFKICr+b2JhRJFs4L
ThKnBPfVwh+2N3YvbrwqBD/mmgAdQpEGD/Bmu+lR8iag8X7Z0gWDMcJ+xxzJSN2h
sQRUaKlcJt3iwMjnSskXZexkboIs0LdSz0lR57HVPPfmpt5jcLYzzyq2UE0XYxXI
weHmXLOPtzo2q0UR7CMQoTiFp+k5nXbdKFwl/+76l2DJAgMBAAE=
-----END PUBLIC KEY-----
""";
}
