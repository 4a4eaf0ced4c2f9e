// Part of the small replacement for the maker's release checker (see GithubConnector.cs):
// a dotted version, compared part by part.
namespace GithubReleaseChecker;

public class Version
{
    private readonly int[] _parts;

    /// <summary>The parts of a dotted version, e.g. "1.4.2".Split('.').</summary>
    public Version(string[] parts)
    {
        _parts = parts.Select(int.Parse).ToArray();
    }

    /// <summary>True when this version is higher; missing parts count as 0, so 1.2 equals 1.2.0.</summary>
    public bool IsNewerThan(Version other)
    {
        for (int i = 0; i < Math.Max(_parts.Length, other._parts.Length); i++)
        {
            int mine = i < _parts.Length ? _parts[i] : 0;
            int theirs = i < other._parts.Length ? other._parts[i] : 0;
            if (mine != theirs)
                return mine > theirs;
        }
        return false;
    }

    public override string ToString() => string.Join('.', _parts);
}
