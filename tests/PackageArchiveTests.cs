/*
 * Tests extraction of the agent entry from a package zip: a one-entry zip yields the fixture's
 * Agent bytes, and each mismatch with the manifest fails with its own UpdateException code.
 */
using static DALROTIX.Portal.Update.Tests.Fixture;

namespace DALROTIX.Portal.Update.Tests;

public class PackageArchiveTests
{
    /// <summary>
    /// Without a manifest, the one built from this same package is used, so size and hash match and
    /// only the zip's contents can fail.
    /// </summary>
    private static async Task<byte[]> Extract(byte[] package, ReleaseManifest? manifest = null)
    {
        using var executable = new MemoryStream();
        await PackageArchive.ExtractAsync(new MemoryStream(package), executable, manifest ?? Manifest(package));
        return executable.ToArray();
    }

    private static async Task Refused(string code, Task extraction) =>
        Assert.Equal(code, (await Assert.ThrowsAsync<UpdateException>(() => extraction)).Code);

    [Fact]
    public async Task ExtractAsync_writes_the_agent_entry() =>
        Assert.Equal(Agent, await Extract(Zip(ReleaseValidation.AgentFileName)));

    [Fact]
    public async Task ExtractAsync_refuses_packages_that_do_not_match()
    {
        var package = Zip(ReleaseValidation.AgentFileName);
        await Refused("package_size", Extract(package, Manifest(package) with { PackageBytes = package.Length + 1 }));
        await Refused("package_hash", Extract(package, Manifest(package) with { PackageSha256 = new string('0', 64) }));
        await Refused("archive_entries", Extract(Zip(ReleaseValidation.AgentFileName, "readme.txt")));
        await Refused("archive_path", Extract(Zip("bin/" + ReleaseValidation.AgentFileName)));
        // The default manifest matches these 100 zero bytes, so the refusal comes from reading
        // them as a zip.
        await Refused("invalid_archive", Extract(new byte[100]));
    }
}
