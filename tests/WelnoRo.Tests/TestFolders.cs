using System.Runtime.CompilerServices;

// The tests share one user data folder and the login ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelnoRo.Tests;

internal static class TestFolders
{
    /// <summary>
    /// Points LocalApplicationData at a temporary folder before ConfigService reads it, so no test
    /// touches the real settings.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Create());

    internal static string Create()
    {
        var path = Path.Combine(Path.GetTempPath(), "welnoro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A client folder: system/L2.exe is a script that records its arguments in args.txt.
    /// </summary>
    internal static string CreateClient()
    {
        var folder = Create();
        var executable = Path.Combine(folder, "system", "L2.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        File.WriteAllText(executable, "#!/bin/sh\necho \"$@\" > args.txt\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return folder;
    }
}
