/*
 * Policy and Envelope share the static Key, so a fresh envelope verifies against Policy() unless a
 * test changes the key or the signed bytes. Manifest ties PackageSha256 and PackageBytes to the
 * exact zip bytes it is given.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace DALROTIX.Portal.Update.Tests;

// Inputs made in memory: a 3072-bit signing key, a valid policy, a manifest for a package, signed envelopes and zips.
internal static class Fixture
{
    public static readonly RSA Key = RSA.Create(3072);
    /// <summary>
    /// Fixed clock: Manifest is published one hour before it and expires seven days after it, so
    /// verifying at Now falls inside that span.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 12, 11, 12, 0, 0, TimeSpan.Zero);
    public static readonly byte[] Agent = "MZ DALROTIX agent"u8.ToArray();

    public static UpdatePolicy Policy() => new()
    {
        Schema = 1,
        FeedUrl = "https://updates.dalrotix.example/feed",
        Channel = "stable",
        ManifestPublicKeyPem = Key.ExportSubjectPublicKeyInfoPem(),
        SignerCertificateSha256 = new string('a', 64),
        RolloutId = "6f9619ff-8b86-d011-b42d-00c04fc964ff",
        Enabled = true,
    };

    public static ReleaseManifest Manifest(byte[] package) => new()
    {
        Schema = 1,
        Version = "2.4.0",
        Channel = "stable",
        PublishedAt = Now.AddHours(-1),
        ExpiresAt = Now.AddDays(7),
        PackageUrl = "https://updates.dalrotix.example/agent-2.4.0.zip",
        PackageSha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
        PackageBytes = package.Length,
        RolloutPercent = 100,
        BlockedVersions = ["2.3.1"],
        MinimumUpdaterVersion = "2.0.0",
    };

    public static byte[] Serialize(ReleaseManifest manifest) => JsonSerializer.SerializeToUtf8Bytes(manifest, Json.Options);

    /// <summary>
    /// The signature is RSA-PSS with SHA-256 over signed when given, else over payload, so passing
    /// other bytes as signed builds an envelope whose signature does not match its payload.
    /// </summary>
    public static byte[] Envelope(byte[] payload, byte[]? signed = null) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        payload = Convert.ToBase64String(payload),
        signature = Convert.ToBase64String(Key.SignData(signed ?? payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)),
    });

    public static byte[] Zip(params string[] names)
    {
        using var stream = new MemoryStream();
        // Disposing the archive before ToArray writes the zip's central directory; reading the
        // stream inside this block would give an incomplete zip.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var name in names)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(Agent);
            }
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Assert.Throws needs exactly UpdateException, not a subclass, and then the code must match.
    /// </summary>
    public static void Refused(string code, Action action) => Assert.Equal(code, Assert.Throws<UpdateException>(action).Code);
}
