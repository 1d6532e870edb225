/*
 * Keeps the highest launcher version in a text file under the user's local application data
 * folder. Both reading and writing swallow every exception, so a read failure yields null.
 */
using System.IO;

namespace WelnoRo.Services;

internal static class VersionStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelnoRo",
        "launcher-version.txt");

    public static Version? ReadHighest()
    {
        try
        {
            var text = File.ReadAllText(FilePath).Trim();
            return Version.TryParse(text, out var version) ? version : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Persist(string version)
    {
        try
        {
            if (!Version.TryParse(version, out var parsed)) return;
            var highest = ReadHighest();
            // A stored 1.3.0 makes Persist("1.2.0") and Persist("1.3.0") write nothing. An
            // unreadable file reads as null, so it gets overwritten.
            if (highest != null && highest >= parsed) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, parsed.ToString());
        }
        catch
        {
            // Best-effort persistence.
        }
    }
}
