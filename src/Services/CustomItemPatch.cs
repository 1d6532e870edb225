using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelnoRo.Services
{
    /// <summary>
    /// Installs the custom item files embedded in the launcher into the game folder.
    ///
    /// A file is written only when the game folder holds the original game file, the copy
    /// from the previous custom item patch, or nothing where no original exists. A file that
    /// already carries the patched content is skipped, and a file the patch does not
    /// recognise stops the patch. Each file is staged beside its destination, verified
    /// against its hash and then moved into place.
    /// </summary>
    internal static class CustomItemPatch
    {
        /// <summary>
        /// Original, Previous and SHA256 are compared ordinally with uppercase hex from
        /// Convert.ToHexString, so the manifest must use uppercase hex. A null Original marks a
        /// file the game does not ship.
        /// </summary>
        private sealed record PatchFile(
            string Path, string? Original, string? Previous, string SHA256);

        private const string ResourcePrefix = "WelnoRo.CustomItems.";

        /// <summary>
        /// Slashes become dots, so "a/b.dds" is looked up as "WelnoRo.CustomItems.a.b.dds".
        /// </summary>
        private static Stream OpenResource(string path) =>
            typeof(CustomItemPatch).Assembly.GetManifestResourceStream(
                ResourcePrefix + path.Replace('/', '.'))
            ?? throw new LauncherError($"The custom item patch is missing {path}.");

        // Refuses to write through a link, which could redirect the write outside the
        // game folder. A missing component is already confined.
        private static void EnsureUnlinked(string gamePath, string destination)
        {
            var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gamePath));
            // The prepended empty element makes the first check the game folder itself.
            foreach (var element in Path.GetRelativePath(current, destination)
                         .Split(Path.DirectorySeparatorChar).Prepend(string.Empty))
            {
                current = Path.Combine(current, element);
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new LauncherError(
                        "The custom item patch requires a game folder without linked files.");
            }
        }

        internal static async Task ApplyAsync(string gamePath, CancellationToken token)
        {
            using var manifestStream = OpenResource("manifest.json");
            PatchFile[] files = await JsonSerializer.DeserializeAsync<PatchFile[]>(
                                    manifestStream, cancellationToken: token)
                                .ConfigureAwait(false)
                            ?? throw new LauncherError(
                                "The custom item patch is missing its file list.");
            // All files are checked before any is written, so an unrecognised file stops the patch
            // with nothing changed.
            var checkedFiles = new List<(PatchFile File, string DestinationPath)>();
            var foundOriginalFile = false;
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                var destination = PathSafety.ResolveSafePath(gamePath, file.Path);
                // A file with an original is skipped when its folder is absent. A new file needs
                // its folder.
                if (!Directory.Exists(Path.GetDirectoryName(destination)))
                {
                    if (file.Original != null)
                        continue;
                    throw new LauncherError("The game folder is missing SysTextures.");
                }

                EnsureUnlinked(gamePath, destination);
                // Set even when the file is already patched. It records that a game file with an
                // original was found.
                if (file.Original != null)
                    foundOriginalFile = true;
                if (File.Exists(destination))
                {
                    string hash;
                    await using (var destinationStream = File.OpenRead(destination))
                    {
                        hash = Convert.ToHexString(await SHA256.HashDataAsync(
                            destinationStream, token).ConfigureAwait(false));
                    }

                    // The file already carries the patched content and is left untouched.
                    if (hash.Equals(file.SHA256, StringComparison.Ordinal))
                        continue;
                    if (!hash.Equals(file.Original, StringComparison.Ordinal)
                        && !hash.Equals(file.Previous, StringComparison.Ordinal))
                        throw new LauncherError(
                            "The custom item patch needs a supported Samurai Crow file: " + file.Path
                            + ".");
                }
                else if (file.Original != null)
                    throw new LauncherError("The game folder is missing " + file.Path + ".");
                // Reached for a recognised file, or for a new file that does not yet exist.
                checkedFiles.Add((file, destination));
            }

            // Without any file that has an original, the folder is not treated as this game.
            if (!foundOriginalFile)
                throw new LauncherError(
                    "The game folder is missing the Samurai Crow language files.");
            foreach (var (file, destination) in checkedFiles)
            {
                token.ThrowIfCancellationRequested();
                // Checked again because the folder may have changed since the first pass.
                EnsureUnlinked(gamePath, destination);
                await using var source = OpenResource(file.Path);
                // Staging beside the destination keeps the move on one volume. The unique name and
                // CreateNew never overwrite an existing file.
                var stage = destination
                    + $".{Guid.NewGuid():N}.tmp";
                try
                {
                    await using (var staged = new FileStream(
                                     stage, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        await source.CopyToAsync(staged, token).ConfigureAwait(false);
                        // Rewinding makes the hash cover the bytes written to disk.
                        staged.Position = 0;
                        var stagedHash = Convert.ToHexString(
                            await SHA256.HashDataAsync(staged, token).ConfigureAwait(false));
                        if (!stagedHash.Equals(file.SHA256, StringComparison.Ordinal))
                            throw new LauncherError(
                                "The custom item patch could not verify " + file.Path + ".");
                    }
                    token.ThrowIfCancellationRequested();
                    // The move replaces the original or previous file.
                    File.Move(stage, destination, true);
                }
                finally
                {
                    // After a successful move the stage no longer exists and this deletes nothing.
                    // After a failure it removes the staged copy.
                    File.Delete(stage);
                }
            }
        }
    }
}
