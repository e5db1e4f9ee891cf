/*
 * A published release as deserialized from JSON: version and channel, validity period, package
 * location, expected hash and size, rollout share and version constraints.
 */
namespace DALROTIX.Portal.Update;

public sealed record ReleaseManifest
{
    public required int Schema { get; init; }

    public required string Version { get; init; }

    public required string Channel { get; init; }

    public required DateTimeOffset PublishedAt { get; init; }

    public required DateTimeOffset ExpiresAt { get; init; }

    public required string PackageUrl { get; init; }

    public required string PackageSha256 { get; init; }

    public required long PackageBytes { get; init; }

    /// <summary>
    /// Each required member must be present in the JSON, or deserialization fails.
    /// </summary>
    public required int RolloutPercent { get; init; }

    public required string[] BlockedVersions { get; init; }

    public required string MinimumUpdaterVersion { get; init; }
}
