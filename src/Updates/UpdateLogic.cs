/*
 * Holds the parsed update manifest and the rules a manifest must meet before it is used.
 * ParseManifest turns size-capped JSON into an UpdateManifest and then runs ValidateManifest,
 * which the update code also calls again before acting on a manifest. Validation requires a
 * four-part version string, an installer size within range, a 64-digit hex hash, short notes and
 * an HTTPS address on TrustedHost. When a module slug is given, it also requires the address path
 * to name that module's product and the exact version.
 */
using System.IO;
using System.Text.Json;

namespace CellTool.Updates;

/// <summary>
/// All properties are settable, so code that accepts a manifest validates it again.
/// ValidateManifest requires ParsedVersion to equal the parse of VersionText.
/// </summary>
public sealed class UpdateManifest
{
    public string VersionText { get; set; } = "";
    public Version? ParsedVersion { get; set; }
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Notes { get; set; } = "";
}

public static class UpdateLogic
{
    private const string TrustedHost = "download.example";
    /// <summary>
    /// One GiB, that is 1,073,741,824 bytes, is the largest Size that ValidateManifest accepts.
    /// </summary>
    private const long MaxInstallerSize = 1024L * 1024 * 1024;
    private const int MaxManifestBytes = 256 * 1024;

    public static UpdateManifest ParseManifest(ReadOnlySpan<byte> json, string moduleSlug)
    {
        // This is the same 256 KiB limit the service uses, checked again so that direct callers
        // are bounded too.
        if (json.Length > MaxManifestBytes)
        {
            throw new InvalidDataException("更新清单过大。");
        }

        using JsonDocument document = JsonDocument.Parse(json.ToArray());
        JsonElement root = document.RootElement;
        // All five properties must exist, with string values and a numeric size that fits in a
        // long. Extra properties are ignored.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("version", out JsonElement version)
            || !root.TryGetProperty("url", out JsonElement url)
            || !root.TryGetProperty("sha256", out JsonElement sha256)
            || !root.TryGetProperty("size", out JsonElement size)
            || !root.TryGetProperty("notes", out JsonElement notes)
            || version.ValueKind != JsonValueKind.String
            || url.ValueKind != JsonValueKind.String
            || sha256.ValueKind != JsonValueKind.String
            || notes.ValueKind != JsonValueKind.String
            || !size.TryGetInt64(out long fileSize))
        {
            throw new InvalidDataException("更新清单格式无效。");
        }

        string? versionText = version.GetString();
        if (!Version.TryParse(versionText, out Version? parsed)
            || parsed.Build < 0
            || parsed.Revision < 0
            || !string.Equals(parsed.ToString(), versionText, StringComparison.Ordinal))
        {
            throw new InvalidDataException("更新版本号无效。");
        }

        var manifest = new UpdateManifest
        {
            VersionText = versionText!,
            ParsedVersion = parsed,
            Url = url.GetString()!,
            Sha256 = sha256.GetString()!,
            Size = fileSize,
            Notes = notes.GetString()!
        };

        ValidateManifest(manifest, moduleSlug);
        return manifest;
    }

    public static bool IsNewerVersion(UpdateManifest manifest, string currentVersionText)
    {
        ValidateManifest(manifest);
        return manifest.ParsedVersion! > new Version(currentVersionText);
    }

    public static void ValidateManifest(UpdateManifest? manifest, string? moduleSlug = null)
    {
        if (manifest is null
            || manifest.ParsedVersion is null
            || !Version.TryParse(manifest.VersionText, out Version? parsed)
            || parsed != manifest.ParsedVersion
            || parsed.Build < 0
            || parsed.Revision < 0
            || !string.Equals(parsed.ToString(), manifest.VersionText, StringComparison.Ordinal))
        {
            throw new InvalidDataException("更新版本号无效。");
        }

        // Zero and negative sizes are rejected, along with anything above MaxInstallerSize.
        if (manifest.Size <= 0 || manifest.Size > MaxInstallerSize)
        {
            throw new InvalidDataException("更新文件大小无效。");
        }

        // The hash must be exactly 64 hex digits in either case, the length of a SHA-256 digest
        // written in hex.
        if (manifest.Sha256 is null || manifest.Sha256.Length != 64)
        {
            throw new InvalidDataException("更新文件校验值无效。");
        }

        for (int i = 0; i < manifest.Sha256.Length; i++)
        {
            if (!Uri.IsHexDigit(manifest.Sha256[i]))
            {
                throw new InvalidDataException("更新文件校验值无效。");
            }
        }

        if (manifest.Notes is null || manifest.Notes.Length > 500)
        {
            throw new InvalidDataException("更新说明无效。");
        }

        // The address must be absolute HTTPS on TrustedHost at port 443, given or implied, with no
        // user info, query or fragment.
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase)
            || uri.Port != 443
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException("更新下载地址不受信任。");
        }

        // Without a slug, only the module-independent checks run.
        if (moduleSlug is null)
        {
            return;
        }

        string? product = ProductName(moduleSlug);
        if (product is null)
        {
            throw new InvalidDataException("更新模块无效。");
        }

        string expectedPath =
            "/releases/" + moduleSlug + "/" + product + "-Setup-" + manifest.VersionText + ".exe";
        if (!string.Equals(uri.AbsolutePath, expectedPath, StringComparison.Ordinal))
        {
            throw new InvalidDataException("更新下载地址与版本不匹配。");
        }
    }

    /// <summary>
    /// Slugs match case-sensitively. Any other value gives null, which callers turn into an
    /// invalid-module error.
    /// </summary>
    public static string? ProductName(string moduleSlug) => moduleSlug switch
    {
        "load" => "CellTool-Load",
        "bbu" => "CellTool-BBU",
        "fenrong" => "CellTool-Fenrong",
        _ => null
    };
}
