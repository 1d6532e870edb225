/*
 * Carries the same settings as LauncherConfig with the same defaults, plus an internal
 * UseOfficialUpdates flag visible only inside this assembly.
 */
namespace WelnoRo;

public sealed class ResolvedConfig
{
    public string GamePath { get; set; } = string.Empty;
    public string ServerUrl { get; set; } = string.Empty;
    public string ManifestUrl { get; set; } = string.Empty;
    public string GameExecutable { get; set; } = "system\\L2.exe";
    public string GameParameters { get; set; } = "IP=127.0.0.1";
    public string? ManifestPublicKey { get; set; }
    public bool EnableLauncherUpdates { get; set; }
    internal bool UseOfficialUpdates { get; set; }
    public bool UseLocalServer { get; set; }
}
