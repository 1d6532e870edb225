/*
 * Declares LauncherError, which carries a message, HashMismatchException, which carries none, and
 * a settable record of a version, URL, SHA-256 hash and size.
 */
using System.Net.Http;
using System.Text.Json;

namespace WelnoRo.Services;

internal class LauncherError : Exception
{
    public LauncherError(string message) : base(message) { }
}

internal class HashMismatchException : Exception { }

internal sealed class LauncherInfo
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
}
