/*
 * Plain settable data holders: launcher settings, with defaults for the game executable path and
 * its parameters, and one manifest entry giving a file's path, hash, size and a parent-directory
 * flag.
 */
using System.IO;

namespace WelnoRo;

public class LauncherConfig
{
    public string GamePath { get; set; } = string.Empty;
    public string ServerUrl { get; set; } = string.Empty;
    public string ManifestUrl { get; set; } = string.Empty;
    public string GameExecutable { get; set; } = "system\\L2.exe";
    public string GameParameters { get; set; } = "IP=127.0.0.1";
    public string? ManifestPublicKey { get; set; }
    public bool EnableLauncherUpdates { get; set; }
    public bool UseLocalServer { get; set; }
}

public class FileManifest
{
    public string Path { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public long Size { get; set; }
    public bool RequireParentDirectory { get; set; }
}
