/*
 * Parses and orders strict three-part numeric versions such as 1.2.3, with no prefix, suffix or
 * leading zeros. It also declares ReplayState, a record whose members are all optional: a
 * publication time, a version, a payload hash and a failed version.
 */
using System.Globalization;

namespace DALROTIX.Portal.Update;

public readonly record struct SemVersion(int Major, int Minor, int Patch) : IComparable<SemVersion>
{
    public static SemVersion Parse(string value)
    {
        // The 32-character cap bounds the input before it is split.
        if (string.IsNullOrEmpty(value) || value.Length > 32)
        {
            throw new UpdateException("invalid_version");
        }

        var parts = value.Split('.');
        if (parts.Length != 3)
        {
            throw new UpdateException("invalid_version");
        }

        var numbers = new int[3];
        for (var index = 0; index < 3; index++)
        {
            // "01" fails the leading-zero rule, and the digit check rejects signs and spaces.
            // TryParse still catches overflow, such as 2147483648.
            if (parts[index].Length == 0 || (parts[index].Length > 1 && parts[index][0] == '0') ||
                parts[index].Any(c => c is < '0' or > '9') ||
                !int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index]))
            {
                throw new UpdateException("invalid_version");
            }
        }

        return new SemVersion(numbers[0], numbers[1], numbers[2]);
    }

    /// <summary>
    /// Compares major, then minor, then patch numerically, so 1.10.0 sorts after 1.9.9.
    /// </summary>
    public int CompareTo(SemVersion other)
    {
        var major = Major.CompareTo(other.Major);
        if (major != 0)
        {
            return major;
        }

        var minor = Minor.CompareTo(other.Minor);
        return minor != 0 ? minor : Patch.CompareTo(other.Patch);
    }

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

public sealed record ReplayState(
    DateTimeOffset? PublishedAt = null,
    string? Version = null,
    string? PayloadSha256 = null,
    string? FailedVersion = null);
