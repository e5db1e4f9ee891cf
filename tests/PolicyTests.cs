/*
 * Tests policy validation, update-window rules and how Prepare fills in a nil rollout id. Each
 * refusal case changes one member of the fixture policy, so its code shows which check it hits.
 */
using System.Security.Cryptography;
using static DALROTIX.Portal.Update.Tests.Fixture;

namespace DALROTIX.Portal.Update.Tests;

public class PolicyTests
{
    [Fact]
    public void ValidatePolicy_returns_the_feed_url() =>
        Assert.Equal(new Uri("https://updates.dalrotix.example/feed"), ReleaseValidation.ValidatePolicy(Policy()));

    [Fact]
    public void ValidatePolicy_refuses_unsafe_policies()
    {
        using var weak = RSA.Create(2048);
        Refused("invalid_policy", () => ReleaseValidation.ValidatePolicy(Policy() with { Channel = "beta" }));
        // ValidatePolicy refuses the nil GUID, which Prepare in the last test replaces.
        Refused("invalid_policy", () => ReleaseValidation.ValidatePolicy(Policy() with { RolloutId = Guid.Empty.ToString("D") }));
        // Same length as the accepted 64 lowercase 'a' characters, so only the upper case is
        // refused here.
        Refused("invalid_policy", () => ReleaseValidation.ValidatePolicy(Policy() with { SignerCertificateSha256 = new string('A', 64) }));
        Refused("weak_public_key", () => ReleaseValidation.ValidatePolicy(Policy() with { ManifestPublicKeyPem = weak.ExportSubjectPublicKeyInfoPem() }));
        // The same key as bare base64 DER, without PEM armour, is not accepted as a key.
        Refused("invalid_public_key", () => ReleaseValidation.ValidatePolicy(Policy() with { ManifestPublicKeyPem = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) }));
        Refused("unsafe_url", () => ReleaseValidation.ValidatePolicy(Policy() with { FeedUrl = "http://updates.dalrotix.example/feed" }));
        Refused("invalid_update_window", () => ReleaseValidation.ValidatePolicy(Policy() with { UpdateWindow = new("22:00", "22:00", "Europe/Berlin") }));
    }

    [Fact]
    public void UpdateWindows_accepts_no_window_and_one_over_midnight()
    {
        UpdateWindows.Validate(null);
        // End before start is accepted: the window runs over midnight.
        UpdateWindows.Validate(new UpdateWindow("22:00", "04:00", "Europe/Berlin"));
    }

    /// <summary>
    /// Rows: one-digit hour, equal ends, unknown zone id, empty zone id.
    /// </summary>
    [Theory]
    [InlineData("2:00", "04:00", "Europe/Berlin")]
    [InlineData("22:00", "22:00", "Europe/Berlin")]
    [InlineData("22:00", "04:00", "Europe/Nowhere")]
    [InlineData("22:00", "04:00", "")]
    public void UpdateWindows_refuses_bad_windows(string start, string end, string zone) =>
        Refused("invalid_update_window", () => UpdateWindows.Validate(new UpdateWindow(start, end, zone)));

    [Fact]
    public void Prepare_gives_a_nil_rollout_id_the_stored_id_or_a_new_one()
    {
        // A fixed generator makes the generated id checkable.
        var generated = Guid.NewGuid();
        var source = Policy() with { RolloutId = Guid.Empty.ToString("D") };
        var stored = Policy();
        // A stored policy that differs from the source only in its id gives its id; once its
        // Channel differs too, or none is stored, the generated id is used.
        Assert.Equal(stored.RolloutId, PolicyConfiguration.Prepare(source, stored, () => generated).RolloutId);
        Assert.Equal(generated.ToString("D"), PolicyConfiguration.Prepare(source, stored with { Channel = "beta" }, () => generated).RolloutId);
        Assert.Equal(generated.ToString("D"), PolicyConfiguration.Prepare(source, null, () => generated).RolloutId);
    }
}
