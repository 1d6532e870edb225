using System.Diagnostics;
using System.IO;
using System.Net.Http;
using WelnoRo.Services;

namespace WelnoRo;

internal static class Program
{
    /// <summary>
    /// WelnoRo [game folder]: a given folder is saved as the game folder, as choosing one in the
    /// launcher does.
    /// </summary>
    internal static async Task<int> Main(string[] args)
    {
        using var cancel = new CancellationTokenSource();
        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; cancel.Cancel(); };
        Console.CancelKeyPress += onCancel;
        try
        {
            var settings = new ConfigService();
            if (args.Length > 0) settings.SaveGamePath(args[0]);
            var config = settings.Resolve(Console.WriteLine);
            if (!PathSafety.LooksLikeLineageClient(config.GamePath))
            {
                using var http = new HttpClient();
                await new ClientInstaller(http).InstallAsync(config.GamePath, new ConsoleUpdateHost(cancel.Token),
                    phase => Console.WriteLine($"Phase: {phase}")).ConfigureAwait(false);
            }
            if (!PathSafety.TryResolveGameExecutable(config.GamePath, config.GameExecutable, out var game))
                throw new LauncherError($"The game executable {config.GameExecutable} lies outside the game folder.");
            // The game logs in through the local port, so the relay stays open until it exits.
            using var relay = config.UseLocalServer ? null : new LoginRelay();
            using var process = Process.Start(new ProcessStartInfo(game, config.GameParameters)
            {
                WorkingDirectory = Path.GetDirectoryName(game)!,
                UseShellExecute = false
            })!;
            await process.WaitForExitAsync(cancel.Token).ConfigureAwait(false);
            return 0;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{ErrorClassifier.Classify(ex)} error: {ex.Message}");
            return 1;
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
        }
    }
}

/// <summary>
/// Reports an install run on the console. It is never paused; Ctrl+C cancels Token.
/// </summary>
internal sealed class ConsoleUpdateHost(CancellationToken token) : IUpdateHost
{
    private int _percent = -1;

    public bool IsPaused => false;
    public CancellationToken Token => token;
    public void Log(string message) => Console.WriteLine(message);
    public void SetStatus(string status) => Console.WriteLine(status);
    public void OnDownloadingStarted() => Console.WriteLine("Downloading the game client...");

    public void SetProgress(int percent)
    {
        // Downloads report every chunk; printing only changes keeps the console readable.
        if (percent == _percent) return;
        _percent = percent;
        Console.WriteLine($"{percent}%");
    }
}
