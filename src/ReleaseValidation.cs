/*
 * Validates update policies and signed release manifests. ValidatePolicy checks the schema,
 * channel, rollout GUID, signer hash, feed URL, update window and public key. VerifyEnvelope
 * reruns that check, decodes a JSON envelope of base64 payload and signature, and verifies an
 * RSA-PSS SHA-256 signature with the policy key. It then validates the manifest against the policy
 * and the current time. Observe compares a verified release with the last one seen to refuse
 * rollbacks, and InRollout maps a rollout id to a stable percentage bucket.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace DALROTIX.Portal.Update;

public static class ReleaseValidation
{
    public const long MaxPackageBytes = 200L * 1024 * 1024;
    public const long MaxExtractedBytes = 300L * 1024 * 1024;
    /// <summary>
    /// ValidateManifest rejects manifests whose MinimumUpdaterVersion is above this value.
    /// </summary>
    public const string UpdaterVersion = "2.1.0";
    public const string AgentFileName = "DALROTIX.Portal.Agent.exe";
    /// <summary>
    /// Caps the raw envelope before JSON parsing; the decoded payload has its own 64 KiB cap.
    /// </summary>
    public const int MaxEnvelopeBytes = 256 * 1024;

    public static Uri ValidatePolicy(UpdatePolicy policy)
    {
        // The signer hash must be lowercase hex, while the manifest package hash may be either
        // case.
        if (policy.Schema != 1 || policy.Channel is not ("stable" or "pilot") ||
            !Guid.TryParseExact(policy.RolloutId, "D", out var rollout) || rollout == Guid.Empty ||
            !IsHash(policy.SignerCertificateSha256, lowercase: true))
            throw new UpdateException("invalid_policy");
        if (string.IsNullOrEmpty(policy.ManifestPublicKeyPem) || string.IsNullOrEmpty(policy.FeedUrl))
            throw new UpdateException("invalid_policy");
        var feed = SafeUrl(policy.FeedUrl);
        UpdateWindows.Validate(policy.UpdateWindow);
        // The key is imported only to prove the PEM parses and is at least 3072 bits, then
        // disposed.
        using var key = PublicKey(policy.ManifestPublicKeyPem);
        return feed;
    }

    public static RSA PublicKey(string pem)
    {
        var key = RSA.Create();
        try
        {
            // The prefix check accepts only the SubjectPublicKeyInfo PEM label, so "BEGIN RSA
            // PUBLIC KEY" text fails.
            if (pem.Length > 32 * 1024 || !pem.StartsWith("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal))
                throw new UpdateException("invalid_public_key");
            key.ImportFromPem(pem);
            if (key.KeySize < 3072) throw new UpdateException("weak_public_key");
            return key;
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            key.Dispose();
            throw new UpdateException("invalid_public_key");
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Exactly 64 hex characters; with lowercase true, any 'A'-'F' fails.
    /// </summary>
    public static bool IsHash(string? value, bool lowercase = false) =>
        value != null && value.Length == 64 &&
        value.All(c => (c is >= 'a' and <= 'f') || (!lowercase && c is >= 'A' and <= 'F') || c is >= '0' and <= '9');

    public static Uri SafeUrl(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 4096 || value.Any(char.IsControl) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps ||
            url.UserInfo.Length != 0 || url.Fragment.Length != 0 || url.HostNameType != UriHostNameType.Dns ||
            !url.DnsSafeHost.Contains('.') ||
            url.IsLoopback ||
            url.DnsSafeHost.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
            url.DnsSafeHost.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("unsafe_url");
        return url;
    }

    public static bool SameOrigin(Uri a, Uri b) =>
        a.Scheme == b.Scheme && string.Equals(a.IdnHost, b.IdnHost, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;

    public static VerifiedRelease VerifyEnvelope(byte[] envelope, UpdatePolicy policy, DateTimeOffset now)
    {
        ValidatePolicy(policy);
        if (envelope.Length > MaxEnvelopeBytes) throw new UpdateException("manifest_too_large");
        var wrapper = Json.Read<Envelope>(envelope);
        if (string.IsNullOrEmpty(wrapper.Payload) || string.IsNullOrEmpty(wrapper.Signature))
            throw new UpdateException("invalid_envelope");
        byte[] payload, signature;
        try { payload = Convert.FromBase64String(wrapper.Payload); signature = Convert.FromBase64String(wrapper.Signature); }
        catch (FormatException) { throw new UpdateException("invalid_envelope"); }
        if (payload.Length > 64 * 1024) throw new UpdateException("manifest_too_large");
        using var key = PublicKey(policy.ManifestPublicKeyPem);
        // A 3072-bit key yields 384-byte signatures; any other length fails before verification.
        if (signature.Length != key.KeySize / 8 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new UpdateException("manifest_signature");
        // Decoding only enforces strict UTF-8 and its result is discarded; JSON is parsed from the
        // raw bytes next.
        try { new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(payload); }
        catch (DecoderFallbackException) { throw new UpdateException("invalid_utf8"); }
        var manifest = Json.Read<ReleaseManifest>(payload);
        ValidateManifest(manifest, policy, now);
        // The lowercase hash of the signed bytes lets Observe tell apart two payloads with the
        // same publish time.
        return new VerifiedRelease(manifest, Convert.ToHexStringLower(SHA256.HashData(payload)));
    }

    public static void ValidateManifest(ReleaseManifest manifest, UpdatePolicy policy, DateTimeOffset now)
    {
        if (manifest.Schema != 1 || manifest.Channel != policy.Channel) throw new UpdateException("manifest_channel");
        // Parsed only so that a malformed version throws.
        _ = SemVersion.Parse(manifest.Version);
        var minimumUpdater = SemVersion.Parse(manifest.MinimumUpdaterVersion);
        if (minimumUpdater.CompareTo(SemVersion.Parse(UpdaterVersion)) > 0) throw new UpdateException("updater_too_old");
        // With now at 12:00, PublishedAt up to 12:05 is accepted. ExpiresAt must be after now and
        // within 30 days of PublishedAt.
        if (manifest.PublishedAt > now.AddMinutes(5) || manifest.ExpiresAt <= now ||
            manifest.ExpiresAt <= manifest.PublishedAt || manifest.ExpiresAt - manifest.PublishedAt > TimeSpan.FromDays(30))
            throw new UpdateException("manifest_time");
        if (!IsHash(manifest.PackageSha256, false) || manifest.PackageBytes <= 0 || manifest.PackageBytes > MaxPackageBytes ||
            manifest.RolloutPercent is < 0 or > 100 || manifest.BlockedVersions == null || manifest.BlockedVersions.Length > 1000)
            throw new UpdateException("invalid_manifest");
        foreach (var blocked in manifest.BlockedVersions) _ = SemVersion.Parse(blocked);
        // The package must share scheme, host and port with the feed.
        if (!SameOrigin(SafeUrl(policy.FeedUrl), SafeUrl(manifest.PackageUrl))) throw new UpdateException("package_origin");
    }

    public static ReplayState Observe(VerifiedRelease release, ReplayState previous)
    {
        var manifest = release.Manifest;
        // Without an earlier publish time, any verified release is accepted as the first one.
        if (previous.PublishedAt is DateTimeOffset old)
        {
            if (previous.Version == null || previous.PayloadSha256 == null)
                throw new UpdateException("invalid_replay_state");
            // A release fails if published earlier or with a lower version. At the same publish
            // time, it needs the same version and payload hash, so refetching passes but a changed
            // payload fails.
            if (manifest.PublishedAt < old || (SemVersion.Parse(manifest.Version).CompareTo(SemVersion.Parse(previous.Version)) < 0) ||
                (manifest.PublishedAt == old && (manifest.Version != previous.Version || release.PayloadSha256 != previous.PayloadSha256)))
                throw new UpdateException("release_replay");
        }
        // FailedVersion carries over unchanged.
        return new ReplayState(manifest.PublishedAt, manifest.Version, release.PayloadSha256, previous.FailedVersion);
    }

    public static bool InRollout(string rolloutId, int percent)
    {
        if (percent is < 0 or > 100) throw new UpdateException("invalid_rollout");
        // The round trip normalises the id to lowercase hyphenated form, so differently cased ids
        // hash alike.
        var id = Guid.ParseExact(rolloutId, "D").ToString("D");
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes("DALROTIXPortalAgent:" + id));
        // The first four digest bytes modulo 10000 give a bucket from 0 to 9999. At 25 percent,
        // buckets 0 to 2499 qualify; 0 percent admits none and 100 admits all.
        return BinaryPrimitives.ReadUInt32BigEndian(digest) % 10000u < percent * 100;
    }

    private sealed record Envelope { public required string Payload { get; init; } public required string Signature { get; init; } }
}
