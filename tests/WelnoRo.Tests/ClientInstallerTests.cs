/*
 * Checks the installer's guard on its target folder: CanInstallTo accepts only an absolute folder
 * that is missing or empty, and InstallAsync refuses a non-empty folder before writing anything.
 * It also confirms that the extra files the install copies in after extraction are embedded under
 * the WelnoRo. prefix.
 */
using WelnoRo.Services;

namespace WelnoRo.Tests;

public class ClientInstallerTests
{
    [Fact]
    public void CanInstallToOnlyMissingOrEmptyFolders()
    {
        var folder = TestFolders.Create();
        Assert.True(ClientInstaller.CanInstallTo(folder));
        Assert.True(ClientInstaller.CanInstallTo(Path.Combine(folder, "missing")));
        var file = Path.Combine(folder, "file.txt");
        File.WriteAllText(file, "x");
        // One file makes the folder non-empty; a file path, a relative path and a drive root are
        // refused as well.
        Assert.False(ClientInstaller.CanInstallTo(folder));
        Assert.False(ClientInstaller.CanInstallTo(file));
        Assert.False(ClientInstaller.CanInstallTo("relative/game"));
        Assert.False(ClientInstaller.CanInstallTo(Path.GetPathRoot(folder)!));
    }

    [Fact]
    public async Task InstallIntoANonEmptyFolderFailsAndLeavesIt()
    {
        var folder = TestFolders.Create();
        File.WriteAllText(Path.Combine(folder, "keep.txt"), "mine");
        using var http = new HttpClient();
        await Assert.ThrowsAsync<LauncherError>(() => new ClientInstaller(http)
            .InstallAsync(folder, new ConsoleUpdateHost(CancellationToken.None), _ => { }));
        // Only the user's file remains, unchanged, so the folder check runs before any download or
        // extraction.
        Assert.Equal([Path.Combine(folder, "keep.txt")], Directory.GetFileSystemEntries(folder));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "keep.txt")));
    }

    [Fact]
    public void InstallResourcesAreEmbedded()
    {
        // The install reaches these only after extracting the real client archives.
        foreach (var name in new[] { "Tools.MisaRio-L2.ini", "Realm.ServerName-eu.dat", "Realm.ServerName-es.dat", "Realm.ServerName-pl.dat" })
            Assert.NotNull(typeof(ClientInstaller).Assembly.GetManifestResourceStream("WelnoRo." + name));
    }
}
