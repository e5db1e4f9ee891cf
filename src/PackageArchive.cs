/*
 * PackageArchive checks a downloaded package's length and SHA-256 against the release manifest. It
 * then requires a zip holding exactly one regular-file entry named as the agent executable, and
 * streams that entry into the output under size limits. PolicyConfiguration fills in a placeholder
 * rollout id before validating a policy.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;

namespace DALROTIX.Portal.Update;

public static class PackageArchive
{
    public static async Task ExtractAsync(Stream package, Stream executable, ReleaseManifest release, CancellationToken cancellationToken = default)
    {
        // Seeking is required because the stream is read twice, first for hashing and then by
        // ZipArchive. The length must match the manifest exactly.
        if (!package.CanSeek || package.Length != release.PackageBytes || package.Length > ReleaseValidation.MaxPackageBytes)
            throw new UpdateException("package_size");
        package.Position = 0;
        var hash = await SHA256.HashDataAsync(package, cancellationToken);
        // Convert.FromHexString accepts upper- or lower-case hex, so either manifest form compares
        // correctly.
        if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(release.PackageSha256)))
            throw new UpdateException("package_hash");
        package.Position = 0;
        try
        {
            using var zip = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
            if (zip.Entries.Count != 1) throw new UpdateException("archive_entries");
            var entry = zip.Entries[0];
            // The upper 16 bits carry Unix mode bits. Masking with 0xF000 keeps the file type: 0
            // means no type was recorded and 0x8000 means a regular file, so symlinks (0xA000) and
            // directories (0x4000) fail.
            var mode = (entry.ExternalAttributes >> 16) & 0xF000;
            // An exact name match rejects any entry carrying a directory prefix.
            if (entry.FullName != ReleaseValidation.AgentFileName || mode is not (0 or 0x8000) ||
                (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0 || (entry.ExternalAttributes & (int)FileAttributes.Directory) != 0)
                throw new UpdateException("archive_path");
            if (entry.Length <= 0 || entry.Length > ReleaseValidation.MaxExtractedBytes)
                throw new UpdateException("archive_size");
            using var content = entry.Open();
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = await content.ReadAsync(buffer, cancellationToken)) != 0)
            {
                total += read;
                // Counting actual bytes guards against data longer than the declared size. The
                // chunk that crosses the limit is not written, but earlier chunks already were.
                if (total > entry.Length || total > ReleaseValidation.MaxExtractedBytes) throw new UpdateException("archive_size");
                await executable.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
            // Catches entries that end short of their declared length.
            if (total != entry.Length) throw new UpdateException("archive_size");
            await executable.FlushAsync(cancellationToken);
        }
        catch (InvalidDataException)
        {
            // UpdateExceptions raised inside the try pass through unchanged; only zip format
            // errors become invalid_archive.
            throw new UpdateException("invalid_archive");
        }
    }
}

public static class PolicyConfiguration
{
    public static UpdatePolicy Prepare(UpdatePolicy source, UpdatePolicy? existing = null, Func<Guid>? generateId = null)
    {
        // When the rollout id parses as Guid.Empty, the existing policy's id is reused if that
        // policy validates; otherwise a new id comes from generateId or Guid.NewGuid.
        if (Guid.TryParseExact(source.RolloutId, "D", out var id) && id == Guid.Empty)
        {
            string? rollout = null;
            if (existing != null)
            {
                // An existing policy that fails validation is ignored rather than reported.
                try { ReleaseValidation.ValidatePolicy(existing); rollout = existing.RolloutId; }
                catch (UpdateException) { }
            }
            rollout ??= (generateId ?? Guid.NewGuid)().ToString("D");
            source = source with { RolloutId = rollout };
        }
        // Any other rollout id is kept as given and must pass full validation.
        ReleaseValidation.ValidatePolicy(source);
        return source;
    }
}
