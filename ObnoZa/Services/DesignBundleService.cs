using System.Collections.Specialized;
using System.IO.Compression;
using System.Text.Json;
using System.Web;
using ObnoZa.Model.DataModel;
using ObnoZa.Utils;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace ObnoZa.Services;

/// <summary>
/// <para>
/// Import / export service for <see cref="ObnoZa.Model.DataModel.ObnoZaImageModel"/>
/// designs as a <c>.obnozadesign</c> bundle (a ZIP archive that carries the manifest,
/// rendering / LED settings and the underlying image file together).
/// </para>
/// <para>
/// The manifest is a serialized
/// <see cref="Model.DataModel.DesignBundleManifest"/> stored as
/// <c>design.json</c> inside the bundle.
/// </para>
/// <para>
/// For a "collection" bundle, <c>Designs</c> contains one manifest entry
/// per design and there is no image file at the root. Each entry carries
/// its own image file name, which references a PNG/GIF inside the ZIP archive.
/// </para>
/// </summary>
public static class DesignBundleService
{
    public const string BundleExtension = ".obnozadesign";
    public const string BundleMimeType = "application/vnd.obnoza.design";
    public const string ManifestEntryName = "design.json";

    /// <summary>
    /// Public share-link parameters. Links are always rendered on the
    /// canonical share domain.
    /// </summary>
    public const string ShareLinkScheme = "https";
    public const string ShareLinkHost = "share.devicelinks.example";
    public const string ShareLinkPath = "/d";

    /// <summary>
    /// Highest supported share-link and manifest schema version.
    /// </summary>
    public const int CurrentDeepLinkVersion = 1;

    /// <summary>
    /// Extensions are compared case-insensitively, so ".PNG" and ".Gif" pass the same check on
    /// export and import.
    /// </summary>
    private static readonly HashSet<string> AllowedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".gif"
    };

    /// <summary>
    /// Shared by export and import; indenting only changes how the written manifest looks and has
    /// no effect when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>Largest bundle size accepted by the importer.</summary>
    public const long MaxBundleSize = 50L * 1024L * 1024L; // 50 MB

    // ------------------------------------------------------------------
    // Export
    // ------------------------------------------------------------------

    /// <summary>
    /// Exports a single design to the specified output stream.
    /// The image file referenced by <see cref="ObnoZaImageModel.ImagePath"/>
    /// is embedded into the archive and referenced from the manifest by
    /// its bare filename.
    /// </summary>
    public static async Task ExportAsync(ObnoZaImageModel design, Stream output, CancellationToken ct = default)
    {
        // Export fails outright for a single design, whereas the collection export skips such
        // designs instead.
        if (string.IsNullOrEmpty(design.ImagePath) || !File.Exists(design.ImagePath))
        {
            throw new FileNotFoundException("Design image not found", design.ImagePath);
        }

        // Only the bare file name goes into the manifest, so the archive never holds directory
        // parts from the local path.
        string imageFileName = Path.GetFileName(design.ImagePath);
        string ext = Path.GetExtension(imageFileName);

        if (!AllowedImageExtensions.Contains(ext))
        {
            throw new InvalidOperationException($"Unsupported image extension: {ext}");
        }

        DesignBundleManifest manifest = new()
        {
            Kind = "design",
            Name = design.Name,
            ImageFile = imageFileName,
            TextImageParameters = design.TextImageParameters.Clone(),
            LedColor = design.LedColor,
            LedBits = design.LedBits,
            CreatedTimestamp = design.CreatedTimestamp,
            AppVersion = AppInfo.VersionString
        };

        // Disposing the archive writes the central directory;
        // the caller's stream is left open.
        using ZipArchive archive = new(output, ZipArchiveMode.Create, leaveOpen: true);

        // The manifest is written before the image, and disposing the archive after both writes
        // finishes the ZIP.
        await WriteManifestAsync(archive, manifest, ct);
        await WriteImageEntryAsync(archive, design.ImagePath, imageFileName, ct);
    }

    /// <summary>
    /// Exports a collection of designs as one bundle (kind = "collection").
    /// </summary>
    public static async Task ExportCollectionAsync(IEnumerable<ObnoZaImageModel> designs, Stream output, CancellationToken ct = default)
    {
        List<DesignBundleManifestEntry> entries = [];
        List<(string SourcePath, string EntryName)> imageQueue = [];
        // Case-insensitive so that "a.png" and "A.PNG" never become two entries that clash when
        // extracted on a case-insensitive file system.
        HashSet<string> usedEntryNames = new(StringComparer.OrdinalIgnoreCase);

        foreach (ObnoZaImageModel design in designs)
        {
            if (string.IsNullOrEmpty(design.ImagePath) || !File.Exists(design.ImagePath))
            {
                // Designs without a readable image, or with an unsupported extension, are dropped
                // silently; only an empty result is an error.
                continue;
            }

            string ext = Path.GetExtension(design.ImagePath);

            if (!AllowedImageExtensions.Contains(ext))
            {
                continue;
            }

            // Two designs whose images share a file name get "name.png" and "name_1.png", and the
            // manifest records the renamed entry.
            string entryName = MakeUniqueEntryName(Path.GetFileName(design.ImagePath), usedEntryNames);

            entries.Add(new DesignBundleManifestEntry
            {
                Name = design.Name,
                ImageFile = entryName,
                TextImageParameters = design.TextImageParameters.Clone(),
                LedColor = design.LedColor,
                LedBits = design.LedBits,
                CreatedTimestamp = design.CreatedTimestamp
            });

            // Images are queued rather than written here so the manifest entry can be written to
            // the archive first.
            imageQueue.Add((design.ImagePath, entryName));
        }

        // An empty input sequence or one where every design was skipped ends here, before any
        // bytes reach the output stream.
        if (entries.Count == 0)
        {
            throw new InvalidOperationException("No exportable designs");
        }

        DesignBundleManifest manifest = new()
        {
            Kind = "collection",
            AppVersion = AppInfo.VersionString,
            Designs = entries
        };

        // Disposing the archive writes the central directory.
        using ZipArchive archive = new(output, ZipArchiveMode.Create, leaveOpen: true);

        await WriteManifestAsync(archive, manifest, ct);

        foreach ((string sourcePath, string entryName) in imageQueue)
        {
            await WriteImageEntryAsync(archive, sourcePath, entryName, ct);
        }
    }

    /// <summary>
    /// Builds the share link <c>https://{host}/d?v=1&amp;t=...</c> for a token.
    /// The token is escaped with <see cref="Uri.EscapeDataString"/>.
    /// </summary>
    /// <param name="token">Token returned by the cloud ingestion endpoint.</param>
    public static string BuildDeepLink(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException("Token is required", nameof(token));
        }

        // A token "ab/c" is escaped to "ab%2Fc", so the token cannot add query parameters or path
        // segments to the link.
        return $"{ShareLinkScheme}://{ShareLinkHost}{ShareLinkPath}?v={CurrentDeepLinkVersion}&t={Uri.EscapeDataString(token)}";
    }

    /// <summary>
    /// Parses and validates an incoming share-link URI.
    /// Accepted forms:
    /// <list type="bullet">
    ///   <item><c>https://{ShareLinkHost}/d?v=1&amp;t=&lt;token&gt;</c></item>
    ///   <item><c>obnoza://d?v=1&amp;t=&lt;token&gt;</c></item>
    /// </list>
    /// Returns null for anything that does not look like a valid share link;
    /// callers should fall through to their existing unknown-link handling.
    /// </summary>
    public static DesignShareLinkInfo? TryParseDeepLink(Uri? uri)
    {
        if (uri == null)
        {
            return null;
        }

        bool schemeMatch = string.Equals(uri.Scheme, ShareLinkScheme, StringComparison.OrdinalIgnoreCase);
        bool hostMatch = string.Equals(uri.Host, ShareLinkHost, StringComparison.OrdinalIgnoreCase);
        // The path is compared with and without a trailing slash, so "/d" and "/d/" both match.
        bool pathMatch = IsSharePath(uri.AbsolutePath);

        bool legacyCanonicalMatch =
            string.Equals(uri.Scheme, "obnoza", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.Host, "d", StringComparison.OrdinalIgnoreCase);

        // A link passes if it matches the https scheme, host and path together, or if it matches
        // the obnoza scheme with host "d".
        if (!schemeMatch || !hostMatch || !pathMatch)
        {
            if (!legacyCanonicalMatch)
            {
                return null;
            }
        }

        NameValueCollection qs = HttpUtility.ParseQueryString(uri.Query);

        string? versionStr = qs["v"];
        string? tokenStr = qs["t"];

        // A missing "t" parameter gives null here, so the later loop always has a non-empty token.
        if (string.IsNullOrWhiteSpace(tokenStr))
        {
            return null;
        }

        // A missing or non-numeric "v" also rejects the link; there is no default version.
        if (!int.TryParse(versionStr, out int version))
        {
            return null;
        }

        // Only versions from 1 up to the current version are accepted, so links from a newer
        // format return null.
        if (version <= 0 || version > CurrentDeepLinkVersion)
        {
            return null;
        }

        // Token sanity — letters, digits, '-' and '_' only.
        // Reject anything else.
        foreach (char c in tokenStr!)
        {
            // char.IsLetterOrDigit accepts Unicode letters and digits as well as ASCII ones.
            if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_'))
            {
                return null;
            }
        }

        return new DesignShareLinkInfo { Version = version, Token = tokenStr! };
    }

    public static bool IsSharePath(string? absolutePath)
    {
        if (string.IsNullOrEmpty(absolutePath))
        {
            return false;
        }

        return absolutePath!.Equals(ShareLinkPath, StringComparison.OrdinalIgnoreCase)
            || absolutePath.Equals($"{ShareLinkPath}/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes a <see cref="ObnoZaImageModel"/> to a temporary file path that can be
    /// handed to <c>Share.RequestAsync(ShareFileRequest)</c>.
    /// The caller is responsible for deleting the file when the share completes.
    /// </summary>
    public static async Task<string> ExportToTempFileAsync(ObnoZaImageModel design, CancellationToken ct = default)
    {
        // The name is sanitized with a limit of 10 and falls back to "design" when it is empty or
        // sanitizes to nothing.
        string safeBaseName = StringUtils.SanitizeForFilename(string.IsNullOrEmpty(design.Name) ? "design" : design.Name, 10);

        if (string.IsNullOrEmpty(safeBaseName))
        {
            safeBaseName = "design";
        }

        // Cap the file name at 40 characters.
        string tempFileName = StringUtils.TruncateFilename(safeBaseName + BundleExtension, 40);

        string tempDir = FileSystem.Current.CacheDirectory;
        // The same design name always maps to the same path, so a later export to it overwrites
        // the earlier file.
        string tempPath = Path.Combine(tempDir, tempFileName);

        // Scoped block so the file handle is released before the caller
        // hands tempPath to Share.RequestAsync.
        await using (FileStream output = File.Create(tempPath))
        {
            // Scoped block so the file handle is released before the path is returned to the
            // caller.
            await ExportAsync(design, output, ct);
        }

        return tempPath;
    }

    // ------------------------------------------------------------------
    // Import
    // ------------------------------------------------------------------

    /// <summary>
    /// Validates and reads a bundle from <paramref name="input"/>.
    /// Returns the list of materialised <see cref="ObnoZaImageModel"/>
    /// designs. Image files are extracted into the application data
    /// directory and the <see cref="ObnoZaImageModel.ImagePath"/>
    /// properties are pointed at them.
    /// Errors are reported so the caller can surface a localized message.
    /// </summary>
    public static async Task<DesignBundleImportResult> ImportAsync(Stream input, CancellationToken ct = default)
    {
        try
        {
            // Buffer the input, stopping as soon as it exceeds the size cap.
            await using MemoryStream buffered = new();

            // The limit is checked while copying, so an oversized or endless stream stops after at
            // most one buffer past the cap.
            if (!await CopyWithLimitAsync(input, buffered, MaxBundleSize, ct))
            {
                return new DesignBundleImportResult { Error = DesignBundleImportError.TooLarge };
            }

            // Rewind so the ZIP reader sees the buffered bytes from the start.
            buffered.Position = 0;

            using ZipArchive archive = new(buffered, ZipArchiveMode.Read, leaveOpen: false);

            ZipArchiveEntry? manifestEntry = archive.GetEntry(ManifestEntryName);

            if (manifestEntry == null)
            {
                return new DesignBundleImportResult
                {
                    Error = DesignBundleImportError.Malformed,
                    ErrorDetail = "Manifest entry missing"
                };
            }

            // The declared length comes from the archive headers, so it is checked here and
            // enforced again during the copy.
            if (manifestEntry.Length > MaxBundleSize)
            {
                return new DesignBundleImportResult { Error = DesignBundleImportError.TooLarge };
            }

            string manifestJson;

            await using (Stream manifestStream = manifestEntry.Open())
            await using (MemoryStream manifestBuffer = new())
            {
                // Reading past the declared length raises InvalidDataException, which the outer
                // handler reports as Malformed.
                if (!await CopyWithLimitAsync(manifestStream, manifestBuffer, manifestEntry.Length, ct))
                {
                    throw new InvalidDataException("Manifest entry exceeds its declared size");
                }

                manifestBuffer.Position = 0;

                using StreamReader reader = new(manifestBuffer);
                manifestJson = await reader.ReadToEndAsync(ct);
            }

            DesignBundleManifest? manifest;

            try
            {
                manifest = JsonSerializer.Deserialize<DesignBundleManifest>(manifestJson, JsonOptions);
            }
            catch (JsonException ex)
            {
                return new DesignBundleImportResult
                {
                    Error = DesignBundleImportError.Malformed,
                    ErrorDetail = $"Manifest parse error: {ex.Message}"
                };
            }

            if (manifest == null)
            {
                return new DesignBundleImportResult
                {
                    Error = DesignBundleImportError.Malformed,
                    ErrorDetail = "Invalid manifest (null)"
                };
            }

            // Schema gate — newer bundles must be rejected cleanly.
            if (manifest.SchemaVersion > DesignBundleManifest.CurrentSchemaVersion)
            {
                return new DesignBundleImportResult { Error = DesignBundleImportError.UnsupportedSchema };
            }

            List<DesignBundleManifestEntry> entries;

            // A manifest is read as a collection if its kind says so, or if it lists designs and
            // has no root image file.
            if (string.Equals(manifest.Kind, "collection", StringComparison.OrdinalIgnoreCase)
             || ((manifest.Designs != null && manifest.Designs.Count > 0) && string.IsNullOrEmpty(manifest.ImageFile)))
            {
                entries = manifest.Designs ?? [];
            }
            else
            {
                // A single-design manifest is treated as its own one entry, so both layouts go
                // through the same loop.
                entries = [(DesignBundleManifestEntry)manifest];
            }

            if (entries.Count == 0)
            {
                return new DesignBundleImportResult
                {
                    Error = DesignBundleImportError.Malformed,
                    ErrorDetail = "No designs in manifest"
                };
            }

            List<ObnoZaImageModel> imported = [];
            long totalImageBytes = 0;

            foreach (DesignBundleManifestEntry entry in entries)
            {
                // The first invalid entry stops the import; images already extracted by earlier
                // entries stay on disk.
                DesignBundleImportError err = ValidateEntry(entry);

                if (err != DesignBundleImportError.None)
                {
                    return new DesignBundleImportResult { Error = err, ErrorDetail = entry.ImageFile };
                }

                ZipArchiveEntry? imageEntry = archive.GetEntry(entry.ImageFile!);

                if (imageEntry == null)
                {
                    return new DesignBundleImportResult
                    {
                        Error = DesignBundleImportError.Malformed,
                        ErrorDetail = $"Image entry missing: {entry.ImageFile}"
                    };
                }

                // The summed declared image lengths are capped as well, so many small entries
                // cannot together pass the bundle limit.
                totalImageBytes += imageEntry.Length;

                if (totalImageBytes > MaxBundleSize)
                {
                    return new DesignBundleImportResult { Error = DesignBundleImportError.TooLarge };
                }

                ObnoZaImageModel materialised = await MaterializeDesignAsync(entry, imageEntry, ct);
                imported.Add(materialised);
            }

            return new DesignBundleImportResult { Designs = imported };
        }
        catch (InvalidDataException ex)
        {
            return new DesignBundleImportResult
            {
                Error = DesignBundleImportError.Malformed,
                ErrorDetail = ex.Message
            };
        }
        catch (JsonException ex)
        {
            return new DesignBundleImportResult
            {
                Error = DesignBundleImportError.Malformed,
                ErrorDetail = ex.Message
            };
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static DesignBundleImportError ValidateEntry(DesignBundleManifestEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.ImageFile))
        {
            return DesignBundleImportError.Malformed;
        }

        // Reject entry-name traversal hacks even though we only ever
        // reference a single bare filename per entry.
        if (entry.ImageFile!.Contains('/') || entry.ImageFile.Contains('\\'))
        {
            return DesignBundleImportError.Malformed;
        }

        string ext = Path.GetExtension(entry.ImageFile);

        if (!AllowedImageExtensions.Contains(ext))
        {
            return DesignBundleImportError.UnsupportedImage;
        }

        return DesignBundleImportError.None;
    }

    private static async Task<ObnoZaImageModel> MaterializeDesignAsync(
        DesignBundleManifestEntry entry,
        ZipArchiveEntry imageEntry,
        CancellationToken ct)
    {
        string ext = Path.GetExtension(entry.ImageFile!);
        string safeBaseName = StringUtils.SanitizeForFilename(string.IsNullOrEmpty(entry.Name) ? "design" : entry.Name, 10);

        if (string.IsNullOrEmpty(safeBaseName))
        {
            safeBaseName = "design";
        }

        // Always append a random 8-char tag to avoid file name collisions.
        string randomTag = StringUtils.RandomString(8);
        // With a base name of up to 10 characters, "_", 8 random characters and ".png", the name
        // fits within 30, e.g. "flower_ab12CD34.png".
        string generatedFileName = StringUtils.TruncateFilename(safeBaseName + "_" + randomTag + ext, 30);

        // Imported images are always written under a generated name, never under the name from the
        // manifest.
        string destinationPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), generatedFileName);

        bool withinLimit;

        await using (Stream imageStream = imageEntry.Open())
        await using (FileStream fileStream = File.Create(destinationPath))
        {
            // The copy is limited to the entry's declared length, so a stream that yields more
            // data is cut off and rejected.
            withinLimit = await CopyWithLimitAsync(imageStream, fileStream, imageEntry.Length, ct);
        }

        if (!withinLimit)
        {
            // The partial file is removed before reporting, so a failed entry leaves no truncated
            // image behind.
            File.Delete(destinationPath);
            throw new InvalidDataException($"Image entry exceeds its declared size: {entry.ImageFile}");
        }

        ObnoZaImageModel model = new(string.IsNullOrEmpty(entry.Name) ? "Imported design" : entry.Name,
                                      destinationPath,
                                      entry.LedColor,
                                      entry.LedBits,
                                      false)
        {
            TextImageParameters = entry.TextImageParameters?.Clone() ?? new TextImageSettings()
        };

        // Preserve the original creation timestamp when present.
        if (!string.IsNullOrWhiteSpace(entry.CreatedTimestamp))
        {
            model.CreatedTimestamp = entry.CreatedTimestamp!;
        }

        return model;
    }

    /// <summary>
    /// Writes the manifest JSON as a compressed entry in the archive.
    /// </summary>
    private static async Task WriteManifestAsync(ZipArchive archive, DesignBundleManifest manifest, CancellationToken ct)
    {
        ZipArchiveEntry manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);

        await using Stream manifestStream = manifestEntry.Open();

        await JsonSerializer.SerializeAsync(manifestStream, manifest, JsonOptions, ct);
    }

    /// <summary>
    /// Writes one image. For images, we deliberately use no
    /// compression since PNG/GIF are already entropy-coded and compressing
    /// them costs CPU for no gain. This keeps export fast even for multi-MB designs.
    /// </summary>
    private static async Task WriteImageEntryAsync(ZipArchive archive, string sourcePath, string entryName, CancellationToken ct)
    {
        // Images are stored uncompressed, while the manifest uses optimal compression.
        ZipArchiveEntry imageEntry = archive.CreateEntry(entryName, CompressionLevel.NoCompression);

        await using Stream entryStream = imageEntry.Open();
        await using FileStream fileStream = File.OpenRead(sourcePath);

        await fileStream.CopyToAsync(entryStream, ct);
    }

    private static async Task<bool> CopyWithLimitAsync(Stream source, Stream destination, long limit, CancellationToken ct)
    {
        // 81920 bytes per read, so a limit overrun is detected within one buffer of the cap.
        byte[] buffer = new byte[81920];
        long total = 0;
        int read;

        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            total += read;

            // The check happens before writing, so the destination never receives bytes beyond the
            // limit.
            if (total > limit)
            {
                return false;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
        }

        return true;
    }

    private static string MakeUniqueEntryName(string preferredName, HashSet<string> used)
    {
        if (string.IsNullOrEmpty(preferredName))
        {
            // An empty name falls back to "image.png" and then goes through the same duplicate
            // check.
            preferredName = "image.png";
        }

        if (used.Add(preferredName))
        {
            return preferredName;
        }

        // Append _1, _2 … until we find an unused name.
        string ext = Path.GetExtension(preferredName);
        string baseName = Path.GetFileNameWithoutExtension(preferredName);

        int suffix = 1;

        // Each failed candidate bumps the suffix, so the loop ends once a name is free in the set.
        while (true)
        {
            string candidate = $"{baseName}_{suffix}{ext}";

            if (used.Add(candidate))
            {
                return candidate;
            }

            suffix++;
        }
    }
}
