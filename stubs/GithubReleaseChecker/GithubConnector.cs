// A small replacement for the maker's GitHub release checker (not to be had here): reads the
// latest release of a repository and downloads its assets, handing on to Octokit. Only the
// members that aldaRio's LandingPage and FlashingPage call.
using Octokit;

namespace GithubReleaseChecker;

public class GithubConnector
{
    private readonly GitHubClient _client;

    public GithubConnector(string token)
    {
        _client = new GitHubClient(new ProductHeaderValue("aldaRio")) { Credentials = new Credentials(token) };
    }

    public Task<Release> GetLatestReleaseAsync(string owner, string repository) =>
        _client.Repository.Release.GetLatest(owner, repository);

    public async Task<List<GitHubAsset>> GetAssetsFromLatestRelease(string owner, string repository)
    {
        Release release = await GetLatestReleaseAsync(owner, repository);
        return release.Assets.Select(a => new GitHubAsset(a.Name, a.Url)).ToList();
    }

    /// <summary>Downloads the asset into the directory under its own name; false when that fails.</summary>
    public async Task<bool> DownloadAsset(GitHubAsset asset, string owner, string repository, string directory)
    {
        try
        {
            // A binary body comes back as a stream, not as byte[].
            var response = await _client.Connection.Get<Stream>(
                new Uri(asset.Url), new Dictionary<string, string>(), "application/octet-stream");
            using var file = File.Create(Path.Combine(directory, asset.Name));
            await response.Body.CopyToAsync(file);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>One file of a release, with the address that serves its content.</summary>
public record GitHubAsset(string Name, string Url);

/// <summary>A firmware file: its version, where it lies on disk and, when it came from a release, its asset.</summary>
public class GithubReleaseFile
{
    public Version version;
    public string path;
    public GitHubAsset asset;
}
