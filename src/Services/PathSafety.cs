using System.IO;

namespace WelnoRo.Services;

internal static class PathSafety
{
    private static readonly Environment.SpecialFolder[] ProtectedFolders =
    [
        Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
        Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86
    ];

    public static bool IsProtectedSystemPath(string folder)
    {
        var full = Path.GetFullPath(folder);
        // An OS without these folders reports them as empty, and an empty entry protects nothing.
        return ProtectedFolders.Select(Environment.GetFolderPath).Where(path => path.Length > 0)
            .Any(path => IsSameOrInside(Path.GetFullPath(path), full));
    }

    public static bool LooksLikeLineageClient(string folder) =>
        File.Exists(Path.Combine(folder, "system", "L2.exe"));

    /// <summary>
    /// Settings and archives write entries with '\' or '/', so both count as separators here.
    /// </summary>
    public static string ResolveSafePath(string root, string relative)
    {
        var entry = relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(fullRoot, entry));
        // Only a path strictly below the root passes: a rooted entry or one climbing out with
        // ".." lands elsewhere.
        if (Path.IsPathRooted(entry) || !full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new PathTraversalException($"The path {relative} leaves the folder {root}.");
        return full;
    }

    public static bool TryResolveGameExecutable(string gamePath, string executable, out string path)
    {
        try
        {
            path = ResolveSafePath(gamePath, executable);
            return true;
        }
        catch (Exception ex) when (ex is PathTraversalException or ArgumentException)
        {
            path = string.Empty;
            return false;
        }
    }

    private static bool IsSameOrInside(string parent, string path)
    {
        parent = Path.TrimEndingDirectorySeparator(parent);
        path = Path.TrimEndingDirectorySeparator(path);
        // Windows paths ignore case, which is where these folders exist.
        return path.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
