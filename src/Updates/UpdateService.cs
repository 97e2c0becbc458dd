/*
 * Checks for, downloads and verifies a module's installer, and records a version the user chose to
 * skip. CheckAsync fetches the module's manifest under a size cap and hands it to UpdateLogic for
 * parsing and validation. DownloadAndVerifyAsync first reuses a matching installer already in the
 * temp folder. Otherwise it streams the file to a new, uniquely named temp file while enforcing
 * the manifest size, then hashes it, and deletes it on any failure. One HttpClient serves all
 * requests and is released by Dispose.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CellTool.Updates;

/// <summary>
/// TotalBytes is filled from the manifest size, not from a response header.
/// </summary>
internal sealed class UpdateDownloadProgress
{
    public long BytesReceived { get; set; }
    public long TotalBytes { get; set; }
}

internal sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Matches the parser's limit, so an oversized manifest is refused while it is being read
    /// rather than after it has been buffered.
    /// </summary>
    private const int MaxManifestBytes = 256 * 1024;

    private readonly string _moduleSlug;
    private readonly string _manifestUrl;
    private readonly string _ignoreFileName;
    private readonly HttpClient _client;

    internal UpdateService(string moduleSlug, string versionText)
    {
        _moduleSlug = moduleSlug;
        VersionText = versionText;
        _manifestUrl = "https://download.example/updates/" + moduleSlug + ".json";
        _ignoreFileName = "update-" + moduleSlug + "-ignore.txt";

        // With redirects off, a 3xx response fails EnsureSuccessStatusCode, so content only comes
        // from the URL actually requested. Cookies are not kept between requests.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        };
        // HttpClient owns the handler and disposes it along with itself in Dispose.
        _client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
    }

    internal string VersionText { get; }

    internal async Task<UpdateManifest?> CheckAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _manifestUrl);
        using HttpResponseMessage response = await _client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // A declared length is only an early rejection. ReadBoundedAsync still enforces the cap
        // when the header is missing or understated.
        if (response.Content.Headers.ContentLength is long declared && declared > MaxManifestBytes)
        {
            throw new InvalidDataException("更新清单过大。");
        }

        using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        byte[] bytes = await ReadBoundedAsync(stream, MaxManifestBytes, cancellationToken).ConfigureAwait(false);
        return UpdateLogic.ParseManifest(bytes, _moduleSlug);
    }

    internal async Task<string?> FindDownloadedInstallerAsync(
        UpdateManifest manifest,
        CancellationToken cancellationToken)
    {
        string? path = await UpdateInstallerCache.FindAsync(
            manifest,
            _moduleSlug,
            Path.GetTempPath(),
            cancellationToken).ConfigureAwait(false);
        // Runs after the search so the installer that was found is passed in as the one to keep.
        CleanupLeftoverInstallers(path);
        return path;
    }

    internal async Task<string> DownloadAndVerifyAsync(
        UpdateManifest manifest,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Validated against this module before the cache lookup and before any request, so the URL
        // path must match the module and version.
        UpdateLogic.ValidateManifest(manifest, _moduleSlug);
        string? cached = await FindDownloadedInstallerAsync(manifest, cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            return cached;
        }

        // The GUID keeps separate downloads from colliding, and the prefix lets FindAsync and the
        // cleanup recognise the file later.
        string fileName = UpdateLogic.ProductName(_moduleSlug) + "-Update-" + manifest.VersionText
            + "-" + Guid.NewGuid().ToString("N") + ".exe";
        string path = Path.Combine(Path.GetTempPath(), fileName);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, manifest.Url);
            using (HttpResponseMessage response = await _client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A declared length that differs from the manifest fails before any bytes are
                // written.
                if (response.Content.Headers.ContentLength is long declared && declared != manifest.Size)
                {
                    throw new InvalidDataException("下载文件大小与清单不一致。");
                }

                using (Stream input = await response.Content
                    .ReadAsStreamAsync(cancellationToken)
                    .ConfigureAwait(false))
                using (var output = new FileStream(
                    path,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    64 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    byte[] buffer = new byte[64 * 1024];
                    long received = 0;
                    long lastReport = 0;
                    while (true)
                    {
                        int count = await input
                            .ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                            .ConfigureAwait(false);
                        if (count == 0)
                        {
                            break;
                        }

                        received += count;
                        // Stops as soon as the stream runs past the manifest size, rather than
                        // after writing everything.
                        if (received > manifest.Size)
                        {
                            throw new InvalidDataException("下载文件超过清单声明大小。");
                        }

                        await output
                            .WriteAsync(buffer.AsMemory(0, count), cancellationToken)
                            .ConfigureAwait(false);
                        long now = Environment.TickCount64;
                        // Reports at most about every 150 ms, but always on the chunk that reaches
                        // the full size. Because lastReport starts at 0, the first chunk always
                        // reports.
                        if (now - lastReport < 150 && received != manifest.Size)
                        {
                            continue;
                        }

                        progress?.Report(new UpdateDownloadProgress { BytesReceived = received, TotalBytes = manifest.Size });
                        lastReport = now;
                    }

                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // A stream that ends early fails here. The enclosing usings close the file
                    // before it is reopened for hashing.
                    if (received != manifest.Size)
                    {
                        throw new InvalidDataException("下载文件大小与清单不一致。");
                    }
                }
            }

            using (var verified = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                // BitConverter produces "AB-CD-..." text, so the dashes are removed before the
                // case-insensitive comparison with the manifest hash.
                string actual = BitConverter.ToString(sha.ComputeHash(verified)).Replace("-", "", StringComparison.Ordinal);
                if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("下载文件校验失败。");
                }
            }

            return path;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial or unverified file before
            // the exception is rethrown.
            TryDelete(path);
            throw;
        }
    }

    internal bool IsIgnored(string version)
    {
        try
        {
            // Trim tolerates a trailing newline. A missing or unreadable file means nothing is
            // ignored.
            return string.Equals(File.ReadAllText(IgnoredVersionPath).Trim(), version, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    internal void Ignore(string version)
    {
        string path = IgnoredVersionPath;
        // The version is written to a side file first, so the real file is only replaced once the
        // new text is fully written. Failures are swallowed, and the side file is removed.
        string temporaryPath = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(temporaryPath, version);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temporaryPath, path);
        }
        catch
        {
            TryDelete(temporaryPath);
        }
    }

    private void CleanupLeftoverInstallers(string? keepPath)
    {
        try
        {
            foreach (string path in Directory.EnumerateFiles(
                Path.GetTempPath(),
                UpdateLogic.ProductName(_moduleSlug) + "-Update-*.exe"))
            {
                try
                {
                    // keepPath may be null, in which case no file is skipped by name.
                    if (string.Equals(path, keepPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Only files last written at least one day ago are deleted.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromDays(1))
                    {
                        continue;
                    }

                    File.Delete(path);
                }
                catch
                {
                    // Another instance may be launching it; cleanup is best effort.
                }
            }
        }
        catch
        {
        }
    }

    internal static void TryDelete(string? path)
    {
        // Null or empty paths do nothing, and delete errors are swallowed, so cleanup paths can
        // call this without raising new exceptions.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static async Task<byte[]> ReadBoundedAsync(
        Stream source,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        using var result = new MemoryStream();
        byte[] buffer = new byte[8192];
        while (true)
        {
            int count = await source
                .ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                .ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }

            // Checked before writing, so the result never holds more than maxBytes. With the
            // 262,144-byte limit and full 8192-byte reads, the 33rd read (270,336 bytes in total)
            // throws.
            if (result.Length + count > maxBytes)
            {
                throw new InvalidDataException("更新清单过大。");
            }

            result.Write(buffer, 0, count);
        }

        return result.ToArray();
    }

    /// <summary>
    /// The file sits in a CellTool folder under the user's application data, one file per module
    /// slug.
    /// </summary>
    private string IgnoredVersionPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CellTool",
        _ignoreFileName);

    public void Dispose() => _client.Dispose();
}
