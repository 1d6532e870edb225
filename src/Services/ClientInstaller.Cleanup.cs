using System.IO;

namespace WelnoRo.Services;

internal sealed partial class ClientInstaller
{
    private static void CleanupCompletedInstall(string destination, Action<string> log)
    {
        try
        {
            Directory.Delete(GetWorkPath(destination), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The client is already in place, so leftover archives only cost disk space.
            log($"Could not remove the installation work folder: {ex.Message}");
        }
    }
}
