/*
 * Checks an RSA SHA-256 PKCS#1 v1.5 signature over manifest bytes with a PEM public key, returning
 * false instead of throwing on empty input, bad Base64, an unreadable key or a mismatch.
 */
using System.Security.Cryptography;

namespace WelnoRo.Services;

internal static class ManifestSecurity
{
    public static bool Verify(byte[] manifestBytes, string signatureBase64, string publicKeyPem)
    {
        if (manifestBytes is null || manifestBytes.Length == 0 || string.IsNullOrWhiteSpace(signatureBase64))
            return false;
        byte[] signature;
        try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
        catch { return false; }
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}
