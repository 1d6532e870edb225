/*
 * For each of three locales, replaces the realm-name file under the game's system folder with a
 * copy embedded in the assembly. A file is replaced only when it is small, has no reparse point on
 * its path and hashes to a known SHA-256 value. New content goes to a uniquely named temp file in
 * the same folder and is then moved over the target, so a partial write never replaces the
 * original.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace WelnoRo.Services;

internal sealed class PathTraversalException(string message) : Exception(message);

internal static class RealmNamePatch
{
    internal static async Task ApplyAsync(string gamePath, CancellationToken token)
    {
        foreach (var language in new[] { "eu", "es", "pl" })
        {
            var fileName = "ServerName-" + language + ".dat";
            var system = new DirectoryInfo(Path.Combine(gamePath, "system"));
            var locale = new DirectoryInfo(Path.Combine(system.FullName, language));
            var target = new FileInfo(Path.Combine(locale.FullName, fileName));
            // Realm naming is optional. Never follow a reparse point into a
            // different file.
            if (!target.Exists || target.Length > 4096 ||
                (system.Attributes | locale.Attributes | target.Attributes).HasFlag(FileAttributes.ReparsePoint))
                continue;
            var sha = Convert.ToHexString(SHA256.HashData(
                await File.ReadAllBytesAsync(target.FullName, token).ConfigureAwait(false)));
            // An unrecognized hash leaves the file untouched and moves on to the next language.
            if (!IsSupportedBaseline(language, sha)) continue;
            using var replacement = typeof(RealmNamePatch).Assembly.GetManifestResourceStream(
                "WelnoRo.Realm." + fileName) ??
                throw new LauncherError("Launcher resource is missing: " + fileName);
            // Staging beside the target keeps the move on one volume; the GUID avoids name
            // clashes, and CreateNew fails rather than overwrite.
            var staged = Path.Combine(locale.FullName, "." + fileName + "." +
                Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    await replacement.CopyToAsync(output, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                File.Move(staged, target.FullName, true);
            }
            finally
            {
                // Also runs after a successful move, when the staged path is gone; File.Delete
                // does nothing for a missing file.
                File.Delete(staged);
            }
        }
    }

    /// <summary>
    /// "eu" has its own hash list; "es" and "pl" share the other.
    /// </summary>
    private static bool IsSupportedBaseline(string language, string hash) => language switch
    {
        "eu" => hash is "19358CFC300D7E49AD68F2E66096D1491FD5E2B526A8581D1DB114CDF6F809EF"
            or "2E2E77E126FD848BD02703770795075B799788028BCCD4CB7A82F3B27560F08B"
            or "DC8A0A9E25011456475994788C3AF47D23501C2AA16B8B047F98B94697A04F40",
        _ => hash is "8BDC30BB26372FF9F05059F79A43337C74C1A86CF6C3DB70D7C5738EEFA221ED"
            or "182DD67FAF0082257AC01491AFEF708317EC144D908484D8A52E423346FFE16F"
            or "F932E0616308ABAADE1466E6D66C0BA00C84CFEB6FEB0BC8131FE6414F47291A"
    };
}
