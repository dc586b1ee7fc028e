/*
 * Checks a signed update feed and fetches a verified release. CheckAsync downloads a manifest
 * envelope, ReadManifest verifies its ECDSA signature and validates the signed version and asset
 * details, and OpenDownloadAsync streams the matching asset into a new temporary folder, checks
 * size and SHA-256 against the signed values, then launches the setup or opens the folder.
 * IsInstalled picks which asset applies.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TweakDeck.Services;

internal sealed record UpdateAsset(long Size, string Sha256);
internal sealed record UpdateRelease(string Version, string Name, UpdateAsset Setup, UpdateAsset Portable);


internal static class Updates
{
    private static readonly Uri Feed = new("https://updates.example/tweakdeck-updates/");
    /// <summary>
    /// Redirects are not followed, so a redirect status fails the request. Buffered reads such as
    /// the manifest are capped at ManifestLimit, and each call sets its own timeout through a
    /// cancellation token.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    { MaxResponseContentBufferSize = ManifestLimit, Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyOe56otWutLy+oxi68GpSOG73Ixb32NaR/04ViRUmNoiNV9Ca1/YSy5IKev8isp1tmBJTAFgQC1Y9fCwuHg4wQ==";
    private const int ManifestLimit = 16 * 1024;
    private const long AssetLimit = 512L * 1024 * 1024;

    public static bool IsInstalled()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TweakDeck");
        // Installed only when the registry install path names this executable's folder, ignoring
        // trailing separators and letter case.
        return key?.GetValue("InstallPath") is string path
            && string.Equals(Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<UpdateRelease?> CheckAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var release = ReadManifest(await Client.GetByteArrayAsync(new Uri(Feed, "latest.json"), timeout.Token).ConfigureAwait(false));
        var current = typeof(Updates).Assembly.GetName().Version!;
        // Null when the signed version is not newer than this assembly's version.
        return Version.Parse(release.Version) > current ? release : null;
    }

    internal static UpdateRelease ReadManifest(byte[] envelope)
    {
        using var document = JsonDocument.Parse(envelope);
        // The signature covers the payload bytes exactly as decoded from base64, before any JSON
        // parsing of them.
        var payload = document.RootElement.GetProperty("payload").GetBytesFromBase64();
        var signature = document.RootElement.GetProperty("signature").GetBytesFromBase64();
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) throw new InvalidDataException("The update signature is invalid.");

        var release = JsonSerializer.Deserialize<UpdateRelease>(payload, Json);
        if (release == null || !Version.TryParse(release.Version, out var version) || version.Revision < 0 || version.ToString() != release.Version || string.IsNullOrWhiteSpace(release.Name) || release.Name.Length > 64 || !IsValidAsset(release.Setup) || !IsValidAsset(release.Portable))
            throw new InvalidDataException("The signed update details are invalid.");
        return release;
    }

    /// <summary>
    /// Size must lie in 1..AssetLimit and the hash be exactly 64 hex digits, the hex length of a
    /// SHA-256 digest.
    /// </summary>
    private static bool IsValidAsset(UpdateAsset? asset) =>
        asset is not null && asset.Size is > 0 and <= AssetLimit
        && asset.Sha256 is not null
        && Regex.IsMatch(asset.Sha256, "\\A[0-9a-fA-F]{64}\\z");

    public static async Task OpenDownloadAsync(UpdateRelease release, bool installed)
    {
        var file = installed ? $"TweakDeck-Setup-{release.Version}.exe" : $"TweakDeck-Portable-{release.Version}.zip";
        var asset = installed ? release.Setup : release.Portable;
        // The new folder holds only this file, which lets cleanup delete the folder
        // non-recursively.
        var folder = Directory.CreateTempSubdirectory("TweakDeck-update-").FullName;
        var path = Path.Combine(folder, file); var opened = false;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            using (var response = await Client.GetAsync(new Uri(Feed, file), HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A Content-Length that disagrees with the signed size is rejected before anything
                // is written; a missing header is left to CopyDownloadAsync.
                if (response.Content.Headers.ContentLength is { } l && l != asset.Size) throw new InvalidDataException("The download size does not match the signed update.");
                await using var source = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                await using var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                await CopyDownloadAsync(source, target, asset.Size, timeout.Token).ConfigureAwait(false);
            }
            // Reopened with FileShare.Read and kept open through hashing and launch, so no other
            // process can open it for writing between check and start.
            await using var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            var digest = await SHA256.HashDataAsync(locked, timeout.Token).ConfigureAwait(false);
            if (locked.Length != asset.Size || !CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(asset.Sha256))) throw new InvalidDataException("The download checksum does not match the signed update.");
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // An installed copy runs the setup directly; a portable copy has Explorer open the
            // folder, leaving extraction to the user.
            var start = new System.Diagnostics.ProcessStartInfo(installed ? path : Path.Combine(windows, "explorer.exe")) { UseShellExecute = false, WorkingDirectory = windows };
            if (!installed) start.ArgumentList.Add(folder);
            using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("Windows did not open the verified download.");
            // From here the file and folder are kept; any earlier failure deletes both in the
            // finally block.
            opened = true;
        }
        finally { if (!opened) { File.Delete(path); Directory.Delete(folder); } }
    }

    private static async Task CopyDownloadAsync(Stream source, Stream target, long limit, CancellationToken token)
    {
        var buffer = new byte[81920]; long received = 0; int read;
        // Throws as soon as the running total passes the signed size, before the excess is
        // written, and requires an exact total afterwards, so a short stream also fails.
        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        {
            received += read;
            if (received > limit) throw new InvalidDataException("The download exceeds the signed size.");
            await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
        }
        if (received != limit) throw new EndOfStreamException("The update download ended before the signed size was reached.");
    }
}
