/*
 * Looks in a directory for an installer that was already downloaded: its name must carry the
 * module's update prefix, and its size and SHA-256 must equal the manifest's, so an earlier
 * verified download can be used again. FindAsync checks the manifest and module on the caller's
 * thread. It then scans the top level of the directory on the thread pool and passes each file
 * whose name fits to MatchesCoreAsync. MatchesAsync runs that same content check on one given
 * path. I/O and access errors count as no match, unless cancellation was requested.
 */
using System.IO;
using System.Security.Cryptography;

namespace CellTool.Updates;

public static class UpdateInstallerCache
{
    public static Task<string?> FindAsync(UpdateManifest manifest, string moduleSlug, string directory, CancellationToken token)
    {
        // These checks run before Task.Run, so a bad manifest or module throws straight to the
        // caller instead of faulting the returned task.
        token.ThrowIfCancellationRequested();
        UpdateLogic.ValidateManifest(manifest, moduleSlug);

        string? product = UpdateLogic.ProductName(moduleSlug);
        if (product is null)
        {
            throw new InvalidDataException("更新模块无效。");
        }

        return Task.Run(async () =>
        {
            try
            {
                foreach (string path in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
                {
                    token.ThrowIfCancellationRequested();
                    string name = Path.GetFileName(path);
                    // The name test is cheap, so only files that pass it get hashed. The version
                    // is not read from the name; size and hash alone decide the match.
                    if (!name.StartsWith(product + "-Update-", StringComparison.OrdinalIgnoreCase)
                        || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        || !await MatchesCoreAsync(path, manifest, token).ConfigureAwait(false))
                    {
                        continue;
                    }

                    return path;
                }
            }
            catch (IOException)
            {
                // An enumeration error ends the scan and returns null, but a pending cancellation
                // still surfaces as cancellation.
                token.ThrowIfCancellationRequested();
            }
            catch (UnauthorizedAccessException)
            {
                token.ThrowIfCancellationRequested();
            }

            token.ThrowIfCancellationRequested();
            return null;
        }, token);
    }

    public static Task<bool> MatchesAsync(string path, UpdateManifest manifest, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        UpdateLogic.ValidateManifest(manifest);
        return Task.Run(() => MatchesCoreAsync(path, manifest, token), token);
    }

    private static async Task<bool> MatchesCoreAsync(
        string path,
        UpdateManifest manifest,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            var info = new FileInfo(path);
            // Directories and reparse points are refused, and the size is compared before anything
            // is read.
            if ((info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0
                || info.Length != manifest.Size)
            {
                return false;
            }

            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The length is checked again on the open stream because the file may have changed
            // since FileInfo read it.
            if (stream.Length != manifest.Size)
            {
                return false;
            }

            byte[] actual = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Convert.ToHexString gives uppercase hex, so the comparison ignores case and accepts
            // a lowercase manifest hash.
            return stream.Length == manifest.Size
                && string.Equals(Convert.ToHexString(actual), manifest.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            token.ThrowIfCancellationRequested();
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            token.ThrowIfCancellationRequested();
            return false;
        }
    }
}
