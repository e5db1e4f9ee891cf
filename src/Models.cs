/*
 * Immutable records for update bookkeeping: an installed binary and version, a journal pairing
 * original and target with a commit flag, reported status, and a manifest paired with its payload
 * hash.
 */
namespace DALROTIX.Portal.Update;

public sealed record Installation(string BinaryPath, string Version);
public sealed record RecoveryJournal(Installation Original, Installation Target, bool Committed = false);

public sealed record UpdateStatus
{
    /// <summary>
    /// A status created without setting State reads as "disabled".
    /// </summary>
    public string State { get; init; } = "disabled";
    public string? InstalledVersion { get; init; }
    public string? AvailableVersion { get; init; }
    public DateTimeOffset? LastCheckedAt { get; init; }
    public DateTimeOffset? LastAttemptAt { get; init; }
    public DateTimeOffset? LastSuccessAt { get; init; }
    public string? ErrorCode { get; init; }
}

public sealed record VerifiedRelease(ReleaseManifest Manifest, string PayloadSha256);
