/*
 * Command-line example that verifies a signed release envelope against a policy at the current UTC
 * time. When updates are enabled and this rollout id is admitted, it extracts the agent executable
 * into the output file. Refusals print their UpdateException code and exit with 1.
 */
using DALROTIX.Portal.Update;

// Usage: dotnet run --project example -- <policy.json> <envelope.json> <package.zip> <output file>
try
{
    var policy = PolicyConfiguration.Prepare(Json.Read<UpdatePolicy>(File.ReadAllBytes(args[0])));
    if (!policy.Enabled)
    {
        Console.WriteLine("updates disabled");
        return 0;
    }

    var release = ReleaseValidation.VerifyEnvelope(File.ReadAllBytes(args[1]), policy, DateTimeOffset.UtcNow);
    ReleaseValidation.Observe(release, new ReplayState());
    Console.WriteLine($"version {release.Manifest.Version}, payload sha256 {release.PayloadSha256}");

    var inRollout = ReleaseValidation.InRollout(policy.RolloutId, release.Manifest.RolloutPercent);
    Console.WriteLine($"in rollout: {inRollout}");
    if (inRollout)
    {
        await using var package = File.OpenRead(args[2]);
        // File.Create overwrites any existing output file, and it runs only once the rollout check
        // has passed.
        await using var executable = File.Create(args[3]);
        await PackageArchive.ExtractAsync(package, executable, release.Manifest);
        Console.WriteLine($"wrote {executable.Length} bytes to {args[3]}");
    }

    return 0;
}
catch (UpdateException exception)
{
    Console.WriteLine($"refused: {exception.Code}");
    return 1;
}
