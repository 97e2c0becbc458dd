/*
 * Checks how update manifests are parsed and how the installer cache finds a file. Manifest builds
 * JSON whose default values pass every check, so each refusal case changes one field and expects
 * its own message.
 */
using System.Security.Cryptography;
using System.Text;
using CellTool.Updates;

namespace CellTool.Tests;

public class UpdateTests
{
    /// <summary>
    /// The default digest is 64 hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    static readonly string Sha = new('a', 64);

    static string Manifest(string version = "2.3.0.0", string? url = null, string? sha = null, long size = 1234) =>
        "{\"version\":\"" + version + "\",\"url\":\"" + (url ?? "https://download.example/releases/bbu/CellTool-BBU-Setup-" + version + ".exe")
        + "\",\"sha256\":\"" + (sha ?? Sha) + "\",\"size\":" + size + ",\"notes\":\"- 修正\"}";

    [Fact]
    public void ParseManifest_takes_a_good_manifest_for_its_module()
    {
        var m = UpdateLogic.ParseManifest(Encoding.UTF8.GetBytes(Manifest()), "bbu");

        Assert.Equal(new Version(2, 3, 0, 0), m.ParsedVersion);
        Assert.Equal((1234L, Sha, "- 修正"), (m.Size, m.Sha256, m.Notes));
        Assert.True(UpdateLogic.IsNewerVersion(m, "2.2.1.5"));
    }

    [Theory]
    [InlineData("https://evil.example/releases/bbu/CellTool-BBU-Setup-2.3.0.0.exe", null, "2.3.0.0", "更新下载地址不受信任。")]
    [InlineData("https://download.example/releases/bbu/CellTool-BBU-Setup-2.2.0.0.exe", null, "2.3.0.0", "更新下载地址与版本不匹配。")]
    [InlineData(null, null, "2.3", "更新版本号无效。")]
    [InlineData(null, "not-a-hash", "2.3.0.0", "更新文件校验值无效。")]
    public void ParseManifest_refuses_each_fault_with_its_own_message(string? url, string? sha, string version, string message)
    {
        var json = Encoding.UTF8.GetBytes(Manifest(version, url, sha));

        var ex = Assert.Throws<InvalidDataException>(() => UpdateLogic.ParseManifest(json, "bbu"));

        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public async Task FindAsync_finds_the_installer_whose_size_and_hash_match()
    {
        var dir = Make.Folder();
        var good = Encoding.ASCII.GetBytes("installer-bytes-1");
        var other = Encoding.ASCII.GetBytes("installer-bytes-2");
        // Both files carry the same version in their names, and only the -b file matches the
        // manifest's size and hash. The lookup therefore has to check file contents, not just
        // names.
        File.WriteAllBytes(Path.Combine(dir, "CellTool-BBU-Update-2.3.0.0-a.exe"), other);
        File.WriteAllBytes(Path.Combine(dir, "CellTool-BBU-Update-2.3.0.0-b.exe"), good);
        var manifest = UpdateLogic.ParseManifest(Encoding.UTF8.GetBytes(
            Manifest(sha: Convert.ToHexString(SHA256.HashData(good)), size: good.Length)), "bbu");

        var found = await UpdateInstallerCache.FindAsync(manifest, "bbu", dir, CancellationToken.None);

        Assert.Equal(Path.Combine(dir, "CellTool-BBU-Update-2.3.0.0-b.exe"), found);
        // Once the matching file is gone, the remaining -a file does not qualify, so the lookup
        // returns null.
        File.Delete(found!);
        Assert.Null(await UpdateInstallerCache.FindAsync(manifest, "bbu", dir, CancellationToken.None));
    }
}
