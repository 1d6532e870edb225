/*
 * Checks the item and realm-name patches against small fake clients. Client builds a folder with
 * SysTextures and, unless given null, a language file with the given text; Embedded reads the
 * bytes the patch is expected to write. The tests require the custom-item patch to write only over
 * a recognised language file and to do nothing on a second run, and the realm patch to leave
 * unknown content alone.
 */
using WelnoRo.Services;

namespace WelnoRo.Tests;

public class PatchTests
{
    private const string Language = "system/eu/ItemName-e.dat", Texture = "SysTextures/WelnoRoItems.utx";

    private static byte[] Embedded(string path)
    {
        // Resource names use dots for folders: system/eu/ItemName-e.dat becomes
        // WelnoRo.CustomItems.system.eu.ItemName-e.dat.
        using var resource = typeof(CustomItemPatch).Assembly.GetManifestResourceStream("WelnoRo.CustomItems." + path.Replace('/', '.'))!;
        using var copy = new MemoryStream();
        resource.CopyTo(copy);
        return copy.ToArray();
    }

    private static string Client(string? languageContent)
    {
        var folder = TestFolders.Create();
        Directory.CreateDirectory(Path.Combine(folder, "SysTextures"));
        if (languageContent == null) return folder;
        Directory.CreateDirectory(Path.Combine(folder, "system", "eu"));
        File.WriteAllText(Path.Combine(folder, Language), languageContent);
        return folder;
    }

    [Fact]
    public async Task CustomItemsReplaceTheOriginalOnceOnly()
    {
        // The original language file is the game's own; its blank placeholder stands for it.
        var folder = Client("");
        await CustomItemPatch.ApplyAsync(folder, CancellationToken.None);
        Assert.Equal(Embedded(Language), File.ReadAllBytes(Path.Combine(folder, Language)));
        Assert.Equal(Embedded(Texture), File.ReadAllBytes(Path.Combine(folder, Texture)));

        var written = File.GetLastWriteTimeUtc(Path.Combine(folder, Language));
        await CustomItemPatch.ApplyAsync(folder, CancellationToken.None);
        // An unchanged write time shows the second run skipped the rewrite, and a count of two
        // files shows no backups or extra files were left behind.
        Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(folder, Language)));
        Assert.Equal(2, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public async Task CustomItemsStopOnUnknownOrMissingLanguageFiles()
    {
        var edited = Client("edited by hand");
        await Assert.ThrowsAsync<LauncherError>(() => CustomItemPatch.ApplyAsync(edited, CancellationToken.None));
        Assert.Equal("edited by hand", File.ReadAllText(Path.Combine(edited, Language)));
        // The texture is absent as well, so the language file is checked before anything is
        // written.
        Assert.False(File.Exists(Path.Combine(edited, Texture)));

        await Assert.ThrowsAsync<LauncherError>(() => CustomItemPatch.ApplyAsync(Client(null), CancellationToken.None));
    }

    [Fact]
    public async Task RealmNameLeavesAnUnknownFileUntouched()
    {
        var folder = TestFolders.Create();
        var target = Path.Combine(folder, "system", "eu", "ServerName-eu.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, "my realm");
        await RealmNamePatch.ApplyAsync(folder, CancellationToken.None);
        Assert.Equal("my realm", File.ReadAllText(target));
    }
}
