/*
 * Installs the game client into an empty folder by downloading two archives, verifying them,
 * extracting them and patching the result. InstallAsync checks the target and locks a hidden
 * sibling work folder. Downloads resume from partial files kept in that folder. Everything is
 * extracted and patched in a staging folder there, which is moved onto the destination only at the
 * end. Progress runs 0–100 across both downloads, then 0–99 across extraction, and InstallAsync
 * reports the final 100.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace WelnoRo.Services;

internal sealed partial class ClientInstaller(HttpClient http)
{
    private const string Source = "https://drive.usercontent.google.com/download?id=YOUR_FILE_ID&export=download&confirm=t";
    /// <summary>
    /// Byte counts of the client archive and its unpacked contents; they drive the free-space
    /// check, download completion and both progress scales.
    /// </summary>
    const long ArchiveSize = 15_175_467_142, ExpandedSize = 38_243_835_173;
    private const string SystemSource = "https://game-server.example/alpha/downloads/Samurai-Crow-542-System.zip";
    const long SystemSize = 248_165_032, ExpandedSystemSize = 531_812_202;
    const long RangeSize = 64L << 20;
    /// <summary>
    /// Uppercase hex SHA-256 values, compared ordinally with Convert.ToHexString output in
    /// VerifyArchiveAsync, so lowercase values would never match.
    /// </summary>
    const string Fingerprint = "D8FEDAF6D66F965B9ABDD82877482A1059E060DAA4E53FD3F1D5B3C6AD1E0E9C";
    const string SystemFingerprint = "3F0C74C3BA7C66D9CAB334270CD907A855AACC9E5A48E9A4233568392BDE9C6D";
    /// <summary>
    /// The .part names are the only files RetainedBytes and DownloadAsync will delete or resume.
    /// </summary>
    const string ClientArchiveName = "samurai-crow-542.7z.part", SystemArchiveName = "samurai-crow-542-system.zip.part";

    /// <summary>
    /// Accepts a fully qualified folder that passes PathSafety.IsProtectedSystemPath and is not a
    /// drive root, since a root has no parent directory. It must be either missing or an existing,
    /// empty, non-reparse-point directory. A path naming an existing file is rejected.
    /// </summary>
    internal static bool CanInstallTo(string folder)
    {
        if (!Path.IsPathFullyQualified(folder) || PathSafety.IsProtectedSystemPath(folder)) return false;
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (Path.GetDirectoryName(normalized) is null || File.Exists(normalized)) return false;
        return !Directory.Exists(normalized) ||
               ((File.GetAttributes(normalized) & FileAttributes.ReparsePoint) == 0 &&
                !Directory.EnumerateFileSystemEntries(normalized).Any());
    }

    public async Task InstallAsync(string gamePath, IUpdateHost host, Action<string> setPhase)
    {
        var destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gamePath));
        if (!CanInstallTo(destination))
            throw new LauncherError("Choose an empty folder for installation or select an existing Samurai Crow client.");
        var work = GetWorkPath(destination);
        Directory.CreateDirectory(work);
        // A linked work folder would let the downloads and the staging land somewhere other than
        // the chosen drive.
        if ((File.GetAttributes(work) & FileAttributes.ReparsePoint) != 0)
            throw new LauncherError("Choose a different installation folder.");
        using (OpenInstallLock(work))
            await InstallUnderLockAsync(destination, work, host, setPhase).ConfigureAwait(false);
        // Runs after the lock is disposed, so install.lock is already deleted by DeleteOnClose.
        CleanupCompletedInstall(destination, host.Log);
        host.SetProgress(100);
    }

    private async Task InstallUnderLockAsync(string destination, string work, IUpdateHost host, Action<string> setPhase)
    {
        var archive = Path.Combine(work, ClientArchiveName);
        var systemArchive = Path.Combine(work, SystemArchiveName);
        // Bytes already on disk count against the free-space need. For a fresh install the check
        // needs the four sizes plus 1 GiB, which is 55,273,021,373 bytes.
        var retained = RetainedBytes(archive, ArchiveSize);
        var retainedSystem = RetainedBytes(systemArchive, SystemSize);
        if (new DriveInfo(Path.GetPathRoot(destination)!).AvailableFreeSpace < ArchiveSize + ExpandedSize + SystemSize + ExpandedSystemSize + (1L << 30) - retained - retainedSystem)
            throw new LauncherError("A fresh install needs about 56 GB of free space on the destination drive.");

        if (retained < ArchiveSize || retainedSystem < SystemSize)
        {
            host.OnDownloadingStarted();
            if (retained < ArchiveSize)
                await DownloadAsync(archive, Source, ArchiveSize, 0, host).ConfigureAwait(false);
            if (retainedSystem < SystemSize)
                await DownloadAsync(systemArchive, SystemSource, SystemSize, ArchiveSize, host).ConfigureAwait(false);
        }
        // A unique staging name under the work folder keeps leftovers from an interrupted run from
        // mixing with this extraction. The finally block removes it whenever the move did not
        // happen.
        var staged = Path.Combine(work, $"extract-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staged);
        try
        {
            setPhase("verifyingArchive");
            // Verification runs before extraction. A mismatch deletes the archive, so the next
            // attempt downloads it again instead of resuming it.
            await VerifyArchiveAsync(archive, Fingerprint, "game data", host.Token).ConfigureAwait(false);
            await VerifyArchiveAsync(systemArchive, SystemFingerprint, "system files", host.Token).ConfigureAwait(false);
            setPhase("extractingClient");
            await ExtractAsync(archive, staged, host).ConfigureAwait(false); ExtractSystemFiles(systemArchive, staged, host);
            if (!PathSafety.LooksLikeLineageClient(staged)) throw new LauncherError("The installed client is missing system\\L2.exe.");
            if (!Directory.Exists(Path.Combine(staged, "Textures"))) throw new LauncherError("The installed client is missing the Textures folder.");
            // Written after extraction so it replaces any L2.ini that came from the archives.
            await WriteResourceAsync("MisaRio-L2.ini", Path.Combine(staged, "system", "L2.ini"), host.Token).ConfigureAwait(false);
            await RealmNamePatch.ApplyAsync(staged, host.Token).ConfigureAwait(false);
            await CustomItemPatch.ApplyAsync(staged, host.Token).ConfigureAwait(false);
            host.Token.ThrowIfCancellationRequested();
            // The destination is checked again because it may have gained files during the long
            // download. The non-recursive Delete only removes the empty folder that the check
            // allowed.
            if (!CanInstallTo(destination)) throw new LauncherError("The destination folder changed during installation. Choose an empty folder.");
            if (Directory.Exists(destination)) Directory.Delete(destination);
            Directory.Move(staged, destination);
        }
        finally { if (Directory.Exists(staged)) Directory.Delete(staged, true); }
    }

    /// <summary>
    /// Example: C:\Games\Crow gives C:\Games\.Crow.misario-install.
    /// </summary>
    private static string GetWorkPath(string destination) =>
        Path.Combine(Path.GetDirectoryName(destination)!, $".{Path.GetFileName(destination)}.misario-install");

    /// <summary>
    /// FileShare.None makes a second launcher's open throw while this stream lives. DeleteOnClose
    /// removes the file when the caller disposes it.
    /// </summary>
    private static FileStream OpenInstallLock(string work)
    {
        var path = Path.Combine(work, "install.lock");
        var info = new FileInfo(path);
        // Refuse a pre-planted symlink at the lock path; FileShare.None already keeps a second
        // launcher out while this process is using it.
        if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The launcher work folder contains a linked lock file.");
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Returns how many bytes of a partial download can be kept. A return equal to size means that
    /// archive is complete and its download is skipped.
    /// </summary>
    private static long RetainedBytes(string path, long size)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return 0;
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new LauncherError("Choose a different installation folder.");
        if (info.Length <= size) return info.Length;
        // A larger file is not from this launcher. Delete only the owned partial-download name.
        info.Delete();
        return 0;
    }

    private static async Task VerifyArchiveAsync(string path, string fingerprint, string description, CancellationToken token)
    {
        byte[] hash;
        await using (var stream = File.OpenRead(path))
            hash = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
        if (Convert.ToHexString(hash).Equals(fingerprint, StringComparison.Ordinal)) return;
        File.Delete(path);
        throw new LauncherError($"The {description} archive failed verification. Retry to download a fresh copy of this archive.");
    }

    /// <summary>
    /// Streams source into archive, resuming from its current length with a Range request. It
    /// returns only when exactly size bytes are on disk. Busy replies (429/503) and slow streams
    /// lead to a new request from the latest offset.
    /// </summary>
    private async Task DownloadAsync(string archive, string source, long size, long precedingBytes, IUpdateHost host)
    {
        long existing = 0;
        if (File.Exists(archive))
        {
            existing = new FileInfo(archive).Length;
            if (existing > size)
            {
                File.Delete(archive);   // never resume a longer file from a different source
                existing = 0;
            }
        }
        host.Log("Waiting for a fast download stream from the download server."); host.SetProgress(DownloadPercent(precedingBytes));
        while (true)
        {
            host.Token.ThrowIfCancellationRequested();
            await host.WaitForTransientServerCapacityAsync().ConfigureAwait(false);
            while (true)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, source);
                // The open-ended range "bytes=existing-" asks for the rest of the file.
                if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, host.Token).ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests || response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                {
                    host.Log("Retrying soon: the download server is temporarily busy.");
                    await host.PauseThenRunAsync(async () => await Task.Delay(2_000, host.Token).ConfigureAwait(false)).ConfigureAwait(false);
                    continue;
                }
                response.EnsureSuccessStatusCode();
                // A server that ignores the Range header must not be appended after the old prefix.
                bool append = existing > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                // A 200 reply carries the whole file, so the old prefix is dropped and the file is
                // rewritten from byte 0.
                if (existing > 0 && !append) File.Delete(archive);
                await using var remote = await response.Content.ReadAsStreamAsync(host.Token).ConfigureAwait(false);
                // Declared inside the loop body, so this stream is disposed and flushed before the
                // next iteration reopens the file in Append mode.
                await using var output = new FileStream(archive, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
                long received = append ? existing : 0;
                var buffer = new byte[256 * 1024];
                int bytes; const int minimumRangeSpeed = 256 * 1024;
                var global = Stopwatch.StartNew(); var sample = Stopwatch.StartNew(); long sampleBytes = received;
                bool slowed = false;
                while ((bytes = await remote.ReadAsync(buffer, host.Token).ConfigureAwait(false)) > 0)
                {
                    await WaitWhilePausedAsync(host).ConfigureAwait(false); await output.WriteAsync(buffer.AsMemory(0, bytes), host.Token).ConfigureAwait(false); received += bytes;
                    host.SetProgress(DownloadPercent(precedingBytes + received));
                    // Speed is sampled every 10 seconds.
                    if (sample.Elapsed.TotalSeconds < 10) continue;
                    double speed = (received - sampleBytes) / sample.Elapsed.TotalSeconds; sample.Restart(); sampleBytes = received;
                    // Stopping is considered only after 60 seconds on this stream. A sample under
                    // 1,000,000 B/s sets slowed without stopping, and the next sample then stops
                    // regardless of speed. For example, 800,000 B/s at 70 s sets the flag, so the
                    // stream is cut at 80 s.
                    if (global.Elapsed.TotalSeconds >= 60 && (speed < minimumRangeSpeed || slowed))
                    {
                        host.Log(speed < minimumRangeSpeed
                            ? "The download stream was too slow; requesting a fresh 64 MB range immediately."
                            : "The download stream slowed after readiness wait; requesting a fresh 64 MB range to preserve full speed.");
                        break;
                    }
                    if (!slowed && speed < 1_000_000) slowed = true;
                }
                if (received == size) return;
                // Treats whatever arrived as the new resume offset.
                existing = received;
                host.Log($"The current download stream ended at {received:N0} bytes. Retrying soon...");
                await Task.Delay(TimeSpan.FromSeconds(10), host.Token).ConfigureAwait(false);
            }
        }
    }
    /// <summary>
    /// Scales against both archives together. Halfway through the client archive, 7,587,733,571 ×
    /// 100 / 15,423,632,174 gives 49.
    /// </summary>
    private static int DownloadPercent(long bytes) => (int)(bytes * 100 / (ArchiveSize + SystemSize));

    internal static async Task WaitWhilePausedAsync(IUpdateHost host)
    {
        // Polls every 150 ms. A cancelled token ends the Delay with an exception, and the final
        // check covers cancellation when not paused.
        while (host.IsPaused)
            await Task.Delay(150, host.Token).ConfigureAwait(false);
        host.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Scales to 99 so that only InstallAsync reports 100. After the client part, 38,243,835,173 ×
    /// 99 / 38,775,647,375 gives 97.
    /// </summary>
    private static int InstallPercent(long bytes) => (int)(bytes * 99 / (ExpandedSize + ExpandedSystemSize));

    private static void ExtractSystemFiles(string archive, string destination, IUpdateHost host)
    {
        using var package = ZipFile.OpenRead(archive);
        // Counting starts at ExpandedSize because the client archive is extracted first.
        long written = ExpandedSize; var reported = InstallPercent(written); host.SetProgress(reported);
        foreach (var entry in package.Entries)
        {
            host.Token.ThrowIfCancellationRequested();
            // Each entry name is passed through PathSafety.ResolveSafePath before anything is
            // written.
            var target = PathSafety.ResolveSafePath(destination, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // ExtractToFile without the overwrite flag throws if the target already exists.
            entry.ExtractToFile(target);
            // Progress is reported only when the integer percent rises.
            written += entry.Length; var percent = InstallPercent(written); if (percent > reported) host.SetProgress(reported = percent);
        }
    }

    private static async Task ExtractAsync(string archive, string destination, IUpdateHost host)
    {
        // 7-Zip ships with the launcher installer and provides an extremely fast LZMA2 path.
        var seven = Path.Combine(AppContext.BaseDirectory, "Tools", "7zr.exe");
        if (File.Exists(seven))
        {
            // x extracts with full paths, -y answers every prompt, and -bsp1 sends percent
            // progress to standard output, which ReadExtractionProgressAsync parses.
            using var process = Process.Start(new ProcessStartInfo(seven, $"x -y -bsp1 -o\"{destination}\" \"{archive}\"") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })!;
            using var killOnCancel = host.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { /* already exited */ } });
            host.SetProgress(0);
            host.Log("Extracting Samurai Crow and applying its configuration...");
            try
            {
                // Draining standard output while waiting keeps the child from blocking on a full
                // pipe.
                var reporting = ReadExtractionProgressAsync(process.StandardOutput, host);
                await process.WaitForExitAsync(host.Token).ConfigureAwait(false);
                await reporting.ConfigureAwait(false); host.Token.ThrowIfCancellationRequested();
                if (process.ExitCode != 0) throw new LauncherError("7-Zip could not extract the verified client archive.");
            }
            finally { if (!process.HasExited) { try { process.Kill(entireProcessTree: true); } catch { } } }
            return;
        }
        throw new LauncherError("The launcher extraction tools are missing.");
    }

    /// <summary>
    /// Reads 1–3 digit numbers directly followed by '%' and maps 0–100 onto the client's share of
    /// the install scale. For example, "42%" gives InstallPercent(ExpandedSize × 42 / 100) = 41. A
    /// run of four or more digits, as in "1000%", is discarded. The parse state lives outside the
    /// read loop, so a number split across two reads is still joined.
    /// </summary>
    private static async Task ReadExtractionProgressAsync(StreamReader output, IUpdateHost host)
    {
        var buffer = new char[512];
        int value = 0, digits = 0, reported = 0, count;
        while ((count = await output.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            for (int i = 0; i < count; i++)
            {
                char character = buffer[i];
                if (char.IsAsciiDigit(character))
                {
                    // Only the first three digits feed value, but digits keeps counting so that
                    // longer runs fail the check below.
                    if (++digits <= 3) value = value * 10 + character - '0';
                    continue;
                }
                if (character == '%' && digits is > 0 and <= 3 && value <= 100)
                {
                    var percent = InstallPercent(ExpandedSize * value / 100);
                    if (percent > reported) host.SetProgress(reported = percent);
                }
                digits = value = 0;
            }
        }
    }

    private static async Task WriteResourceAsync(string name, string path, CancellationToken token)
    {
        // Resource names take the WelnoRo.Tools. prefix.
        using var resource = typeof(ClientInstaller).Assembly.GetManifestResourceStream($"WelnoRo.Tools.{name}")
            ?? throw new LauncherError($"Launcher resource is missing: {name}");
        // File.Create truncates an existing file, so the resource fully replaces it.
        await using var file = File.Create(path);
        await resource.CopyToAsync(file, token).ConfigureAwait(false);
    }
}
