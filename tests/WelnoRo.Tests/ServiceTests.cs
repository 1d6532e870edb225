/*
 * Checks the small services the updater relies on: path containment, manifest signatures, file
 * hashing, error classification and the stored launcher version. Each test builds its own input,
 * such as a fresh RSA key or a temporary file.
 */
using System.Security.Cryptography;
using System.Text;
using WelnoRo.Services;

namespace WelnoRo.Tests;

public class ServiceTests
{
    [Fact]
    public void ResolveSafePathRefusesEntriesOutsideTheRoot()
    {
        var root = TestFolders.Create();
        Assert.Equal(Path.Combine(root, "system", "L2.exe"), PathSafety.ResolveSafePath(root, @"system\L2.exe"));
        Assert.Throws<PathTraversalException>(() => PathSafety.ResolveSafePath(root, "../outside.txt"));
        Assert.Throws<PathTraversalException>(() => PathSafety.ResolveSafePath(root, @"system\..\..\outside.txt"));
        // A rooted entry fails even when it points inside the root, because ResolveSafePath
        // rejects any rooted entry first.
        Assert.Throws<PathTraversalException>(() => PathSafety.ResolveSafePath(root, Path.Combine(root, "rooted.txt")));
    }

    [Fact]
    public void ManifestSignatureVerifies()
    {
        using var rsa = RSA.Create(2048);
        var manifest = Encoding.UTF8.GetBytes("""[{ "Path": "system/L2.exe" }]""");
        var signature = Convert.ToBase64String(rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var key = rsa.ExportSubjectPublicKeyInfoPem();
        Assert.True(ManifestSecurity.Verify(manifest, signature, key));
        // Changed data, a signature that is not base64 and an unparsable key all give false rather
        // than an exception.
        Assert.False(ManifestSecurity.Verify(Encoding.UTF8.GetBytes("[]"), signature, key));
        Assert.False(ManifestSecurity.Verify(manifest, "not base64!", key));
        Assert.False(ManifestSecurity.Verify(manifest, signature, "not a key"));
    }

    [Fact]
    public void Sha256IsLowercaseHex()
    {
        var file = Path.Combine(TestFolders.Create(), "abc.txt");
        File.WriteAllText(file, "abc");
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", FileIntegrity.ComputeSha256(file));
    }

    [Fact]
    public void ErrorsAreClassifiedInOrder()
    {
        Assert.Equal(UpdateErrorKind.Connection, ErrorClassifier.Classify(new Exception("Could not connect to the server")));
        Assert.Equal(UpdateErrorKind.Permission, ErrorClassifier.Classify(new UnauthorizedAccessException("Access to the path '/x' is denied.")));
        Assert.Equal(UpdateErrorKind.Generic, ErrorClassifier.Classify(new HashMismatchException()));
        // This message fits both the connection and the permission case; Connection wins, so the
        // connection check comes first.
        Assert.Equal(UpdateErrorKind.Connection, ErrorClassifier.Classify(new Exception("Connection reset: access is denied")));
    }

    [Fact]
    public void VersionStoreOnlyRaisesTheStoredVersion()
    {
        VersionStore.Persist("2.1");
        VersionStore.Persist("2.0");
        // Persisting 2.0 after 2.1 leaves 2.1, so a lower version does not replace a higher one.
        Assert.Equal(new Version(2, 1), VersionStore.ReadHighest());
        VersionStore.Persist("2.2");
        Assert.Equal(new Version(2, 2), VersionStore.ReadHighest());

        File.WriteAllText(Path.Combine(ConfigService.DataPath, "launcher-version.txt"), "latest");
        // Text that does not parse as a version makes ReadHighest return null.
        Assert.Null(VersionStore.ReadHighest());
    }
}
