/*
 * Hashes a whole file with SHA-256 and returns 64 lowercase hex characters without dashes. Open or
 * read failures propagate to the caller.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace WelnoRo.Services;

internal static class FileIntegrity
{
    public static string ComputeSha256(string filePath)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha.ComputeHash(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
