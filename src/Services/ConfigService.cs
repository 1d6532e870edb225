/*
 * Turns the launcher's JSON settings into a ResolvedConfig. The user's config.json under local app
 * data is read if it exists, or else the one beside the executable. URLs are limited to plain
 * HTTPS, with fallbacks to defaults. The official update feed and key are chosen only when no
 * custom key is set and the server is the default one. SaveGamePath writes the chosen folder back
 * to the user config.
 */
using Newtonsoft.Json;
using System.IO;

namespace WelnoRo.Services;

internal sealed class ConfigService
{
    public const string DefaultServerUrl = "https://game-server.example";

    public static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelnoRo");
    public static readonly string DefaultInstallPath = Path.Combine(DataPath, "Samurai Crow");
    static readonly string UserConfig = Path.Combine(DataPath, "config.json");

    /// <summary>
    /// Returns fallback for a null, relative or non-HTTPS value, and for any URL with user info, a
    /// query or a fragment; otherwise returns value unchanged.
    /// </summary>
    public static string EnforceHttps(string value, string fallback)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0) return fallback;
        return value;
    }

    public static string ResolveGamePath(string configuredPath, string executableDirectory)
    {
        // A launcher folder that already holds the client takes priority over any configured path.
        if (PathSafety.LooksLikeLineageClient(executableDirectory)) return executableDirectory;
        return string.IsNullOrWhiteSpace(configuredPath) || !PathSafety.LooksLikeLineageClient(configuredPath)
            ? DefaultInstallPath : configuredPath;
    }

    static string? FindConfigFile()
    {
        if (File.Exists(UserConfig)) return UserConfig;
        var bundled = Path.Combine(AppContext.BaseDirectory, "config.json");
        return File.Exists(bundled) ? bundled : null;
    }

    /// <summary>
    /// A file containing just null deserializes to null, which is replaced by defaults.
    /// </summary>
    static LauncherConfig ReadConfig(string? path) => path == null
        ? new LauncherConfig()
        : JsonConvert.DeserializeObject<LauncherConfig>(File.ReadAllText(path)) ?? new LauncherConfig();

    public ResolvedConfig Resolve(Action<string> log) =>
        ResolveFrom(FindConfigFile(), AppContext.BaseDirectory, log);

    internal ResolvedConfig ResolveFrom(string? configPath, string executableDirectory, Action<string> log)
    {
        LauncherConfig c;
        try { c = ReadConfig(configPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log($"Could not read launcher settings: {ex.Message}");
            c = new LauncherConfig();
        }

        var server = EnforceHttps(c.ServerUrl, DefaultServerUrl);
        // Logs only when a non-blank configured URL was replaced by the default.
        if (!string.IsNullOrWhiteSpace(c.ServerUrl) && server != c.ServerUrl)
            log("Insecure ServerUrl ignored. Only an HTTPS URL without credentials or a query is supported.");
        var serverUrl = server.TrimEnd('/');
        var customUpdateKey = string.IsNullOrWhiteSpace(c.ManifestPublicKey)
            ? null : c.ManifestPublicKey;
        var official = customUpdateKey == null && serverUrl.Equals(DefaultServerUrl, StringComparison.OrdinalIgnoreCase);
        var gameExecutable = string.IsNullOrWhiteSpace(c.GameExecutable) ? @"system\L2.exe" : c.GameExecutable;
        var path = ResolveGamePath(c.GamePath, executableDirectory);
        if (!string.IsNullOrWhiteSpace(c.GamePath) && Path.IsPathFullyQualified(c.GamePath) &&
            Directory.Exists(c.GamePath) && PathSafety.TryResolveGameExecutable(c.GamePath, gameExecutable, out var saved))
        {
            // A saved path is kept if its executable exists, if a custom key is configured, or if
            // the folder is still an empty install target, so a chosen but not yet installed
            // folder is remembered.
            if (File.Exists(saved) || !string.IsNullOrWhiteSpace(c.ManifestPublicKey) || ClientInstaller.CanInstallTo(c.GamePath))
                path = c.GamePath;
        }
        return new ResolvedConfig
        {
            GamePath = path,
            GameExecutable = gameExecutable,
            GameParameters = c.GameParameters ?? "IP=127.0.0.1",
            ServerUrl = serverUrl,
            ManifestUrl = official ? "https://game-server.example/alpha/downloads/client-updates/manifest.json"
                                   : EnforceHttps(c.ManifestUrl, serverUrl + "/manifest.json"),
            ManifestPublicKey = official ? OfficialUpdateFeed.PublicKey : customUpdateKey,
            EnableLauncherUpdates = official || c.EnableLauncherUpdates,
            UseOfficialUpdates = official,
            UseLocalServer = c.UseLocalServer
        };
    }

    public void SaveGamePath(string folder)
    {
        // Written through a temp file and a same-volume rename, so a crash or concurrent
        // save can never leave a truncated config behind.
        var c = ReadConfig(FindConfigFile());
        c.GamePath = Path.GetFullPath(folder);
        Directory.CreateDirectory(DataPath);
        // The temp file sits in DataPath, on the same volume as UserConfig, so the move is a
        // rename.
        var temp = Path.Combine(DataPath, $"config-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, JsonConvert.SerializeObject(c, Formatting.Indented));
            File.Move(temp, UserConfig, overwrite: true);
        }
        finally { File.Delete(temp); }
    }
}
