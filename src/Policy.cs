/*
 * Update policy settings deserialized from JSON: feed location, channel, manifest key material,
 * rollout id, an enabled flag and an optional update window.
 */
namespace DALROTIX.Portal.Update;

public sealed record UpdatePolicy
{
    public required int Schema { get; init; }

    public required string FeedUrl { get; init; }

    public required string Channel { get; init; }

    public required string ManifestPublicKeyPem { get; init; }

    public required string SignerCertificateSha256 { get; init; }

    public required string RolloutId { get; init; }

    public required bool Enabled { get; init; }

    public UpdateWindow? UpdateWindow { get; init; }
}

/// <summary>
/// The window bounds and time zone are plain strings and are not parsed here.
/// </summary>
public sealed record UpdateWindow(string Start, string End, string TimeZoneId);
