/*
 * Tests envelope verification against the fixture's key, policy and clock, then replay tracking,
 * rollout selection and version parsing. Each refusal changes one thing from a validly signed
 * manifest and expects its own UpdateException code.
 */
using System.Security.Cryptography;
using System.Text;
using static DALROTIX.Portal.Update.Tests.Fixture;

namespace DALROTIX.Portal.Update.Tests;

public class ReleaseTests
{
    private static readonly ReleaseManifest Signed = Manifest(Zip(ReleaseValidation.AgentFileName));

    private static VerifiedRelease Verify(byte[] envelope) => ReleaseValidation.VerifyEnvelope(envelope, Policy(), Now);

    private static VerifiedRelease Verify(ReleaseManifest manifest) => Verify(Envelope(Serialize(manifest)));

    [Fact]
    public void VerifyEnvelope_returns_the_signed_release_and_payload_hash()
    {
        var payload = Serialize(Signed);
        var release = Verify(Envelope(payload));
        Assert.Equal(Signed.PackageSha256, release.Manifest.PackageSha256);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(payload)), release.PayloadSha256);
    }

    [Fact]
    public void VerifyEnvelope_refuses_changed_malformed_or_unacceptable_manifests()
    {
        var payload = Serialize(Signed);
        // Inserts a member right after the leading schema member; this relies on the serializer
        // writing schema first, in camelCase and without spaces, or Replace changes nothing.
        byte[] Edited(string member) => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("{\"schema\":1,", "{\"schema\":1," + member));
        // The payload says 50 percent, but the signature covers the original bytes.
        Refused("manifest_signature", () => Verify(Envelope(Serialize(Signed with { RolloutPercent = 50 }), signed: payload)));
        // A repeated schema key is refused with its own code.
        Refused("duplicate_json_key", () => Verify(Envelope(Edited("\"schema\":1,"))));
        // An unknown member, here mirror, counts as invalid JSON.
        Refused("invalid_json", () => Verify(Envelope(Edited("\"mirror\":1,"))));
        Refused("manifest_channel", () => Verify(Signed with { Channel = "pilot" }));
        Refused("manifest_time", () => Verify(Signed with { ExpiresAt = Now.AddMinutes(-1) }));
        // Signed passes with 2.0.0 and fails with 2.2.0, so the running updater's version is at
        // least 2.0.0 and below 2.2.0.
        Refused("updater_too_old", () => Verify(Signed with { MinimumUpdaterVersion = "2.2.0" }));
        // The package host differs from the feed host in Policy().
        Refused("package_origin", () => Verify(Signed with { PackageUrl = "https://cdn.elsewhere.example/agent.zip" }));
    }

    [Fact]
    public void Observe_accepts_the_same_release_and_refuses_replays()
    {
        var release = Verify(Signed);
        var state = ReleaseValidation.Observe(release, new ReplayState());
        Assert.Equal(state, ReleaseValidation.Observe(release, state));
        var later = Signed.PublishedAt.AddMinutes(1);
        // Refused: a later publish time with version 2.3.9, below the 2.4.0 already seen; an
        // earlier publish time; and the same manifest with another payload hash.
        Refused("release_replay", () => ReleaseValidation.Observe(release with { Manifest = Signed with { Version = "2.3.9", PublishedAt = later } }, state));
        Refused("release_replay", () => ReleaseValidation.Observe(release with { Manifest = Signed with { PublishedAt = Signed.PublishedAt.AddMinutes(-1) } }, state));
        Refused("release_replay", () => ReleaseValidation.Observe(release with { PayloadSha256 = new string('0', 64) }, state));
    }

    [Fact]
    public void InRollout_admits_the_given_share_of_ids()
    {
        // The 1000 ids differ only in their first field; 50 percent must admit 400 to 600 of them,
        // so near-identical ids still spread.
        var ids = Enumerable.Range(0, 1000).Select(i => new Guid(i, 1, 2, new byte[8]).ToString("D")).ToArray();
        Assert.DoesNotContain(ids, id => ReleaseValidation.InRollout(id, 0));
        Assert.All(ids, id => Assert.True(ReleaseValidation.InRollout(id, 100)));
        Assert.InRange(ids.Count(id => ReleaseValidation.InRollout(id, 50)), 400, 600);
        Refused("invalid_rollout", () => ReleaseValidation.InRollout(ids[0], 101));
    }

    [Fact]
    public void SemVersion_compares_numerically_and_refuses_malformed_versions()
    {
        // Parts compare as numbers: 10 > 9, although the string "2.10.0" sorts before "2.9.12".
        Assert.True(SemVersion.Parse("2.10.0").CompareTo(SemVersion.Parse("2.9.12")) > 0);
        Assert.True(SemVersion.Parse("1.2.3").CompareTo(SemVersion.Parse("1.2.4")) < 0);
        // A leading zero, two parts, four parts and a sign are each refused.
        foreach (var malformed in new[] { "01.2.3", "1.2", "1.2.3.4", "1.+2.3" })
            Refused("invalid_version", () => SemVersion.Parse(malformed));
    }
}
