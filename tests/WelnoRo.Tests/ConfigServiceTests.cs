/*
 * Checks how ConfigService turns an optional settings file into a ResolvedConfig: defaults for the
 * official server, a custom server with its own key and manifest, fallbacks with a log line for
 * insecure or unreadable input, and which saved game folders are kept. Each test writes its JSON
 * to a fresh folder and collects log messages in a list.
 */
using WelnoRo.Services;

namespace WelnoRo.Tests;

public class ConfigServiceTests
{
    private readonly List<string> _log = [];
    /// <summary>
    /// Each test instance gets its own empty folder, passed to ResolveFrom as the executable
    /// directory.
    /// </summary>
    private readonly string _executableDirectory = TestFolders.Create();

    private ResolvedConfig Resolve(string? json)
    {
        string? path = null;
        // A null json means no settings file at all, and ResolveFrom then receives a null path.
        if (json != null) File.WriteAllText(path = Path.Combine(TestFolders.Create(), "config.json"), json);
        return new ConfigService().ResolveFrom(path, _executableDirectory, _log.Add);
    }

    [Fact]
    public void NoFileGivesOfficialMode()
    {
        var config = Resolve(null);
        Assert.Equal(ConfigService.DefaultServerUrl, config.ServerUrl);
        Assert.Equal(OfficialUpdateFeed.PublicKey, config.ManifestPublicKey);
        Assert.True(config.EnableLauncherUpdates);
        Assert.True(config.UseOfficialUpdates);
        Assert.Equal("https://game-server.example/alpha/downloads/client-updates/manifest.json", config.ManifestUrl);
        Assert.Equal(ConfigService.DefaultInstallPath, config.GamePath);
        Assert.Empty(_log);
    }

    [Fact]
    public void CustomServerKeepsItsKeyAndManifest()
    {
        var config = Resolve("""{ "ServerUrl": "https://my.example/", "ManifestPublicKey": "KEY" }""");
        // The trailing slash is dropped, and the manifest URL is the server URL plus
        // /manifest.json unless ManifestUrl is set.
        Assert.Equal("https://my.example", config.ServerUrl);
        Assert.Equal("https://my.example/manifest.json", config.ManifestUrl);
        Assert.Equal("KEY", config.ManifestPublicKey);
        // A custom server turns off both launcher updates and official updates.
        Assert.False(config.EnableLauncherUpdates || config.UseOfficialUpdates);

        config = Resolve("""{ "ServerUrl": "https://my.example", "ManifestUrl": "https://cdn.example/m.json", "ManifestPublicKey": "KEY" }""");
        Assert.Equal("https://cdn.example/m.json", config.ManifestUrl);
    }

    [Fact]
    public void HttpServerIsReplacedAndLogged()
    {
        var config = Resolve("""{ "ServerUrl": "http://my.example" }""");
        Assert.Equal(ConfigService.DefaultServerUrl, config.ServerUrl);
        Assert.Contains(_log, line => line.StartsWith("Insecure ServerUrl ignored"));
    }

    [Fact]
    public void UnreadableFileIsLoggedAndDefaultsUsed()
    {
        var config = Resolve("{ not json");
        Assert.Contains(_log, line => line.StartsWith("Could not read launcher settings"));
        Assert.True(config.UseOfficialUpdates);
        Assert.Equal("IP=127.0.0.1", config.GameParameters);
    }

    [Fact]
    public void SavedGamePathIsKeptOnlyWhenItHoldsAClientOrIsInstallable()
    {
        string Saved(string folder) => Resolve($$"""{ "GamePath": "{{folder}}" }""").GamePath;

        var client = TestFolders.CreateClient();
        Assert.Equal(client, Saved(client));
        var empty = TestFolders.Create();
        Assert.Equal(empty, Saved(empty));
        var used = TestFolders.Create();
        File.WriteAllText(Path.Combine(used, "notes.txt"), "mine");
        // A folder holding someone else's file is neither a client nor installable, so the default
        // install path replaces it.
        Assert.Equal(ConfigService.DefaultInstallPath, Saved(used));
    }

    [Fact]
    public void SaveGamePathIsWhatResolveGives()
    {
        var folder = TestFolders.Create();
        new ConfigService().SaveGamePath(folder);
        // A second ConfigService reads the saved folder, so SaveGamePath persists it rather than
        // keeping it only in memory.
        Assert.Equal(folder, new ConfigService().Resolve(_log.Add).GamePath);
    }
}
