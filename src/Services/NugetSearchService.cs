using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Configuration;
using NuGet.Common;
using NuGet.Versioning;
using System.Net.Http;
using System.Text.Json;

namespace ElneRel.Services;

/// <summary>
/// Represents metadata for a NuGet package version.
/// </summary>
/// <param name="Id">The package identifier.</param>
/// <param name="Version">The package version string.</param>
/// <param name="Description">The package summary or description.</param>
/// <param name="Tags">Parsed package tags.</param>
/// <param name="ReleaseNotes">Optional release notes for this specific version.</param>
/// <param name="Published">Publish timestamp as reported by the feed.</param>
public record PackageInfo(string Id, string Version, string Description, IReadOnlyList<string> Tags, string? ReleaseNotes = null, DateTimeOffset? Published = null)
{
    /// <summary>
    /// Friendly display string equal to <c>Id</c> plus <c>Version</c>.
    /// </summary>
    public string Display => $"{Id} {Version}";
}

/// <summary>
/// Query NuGet sources for Elvatia packages using required or excluded tags.
/// Aggregates results across sources.
/// </summary>
public class NugetSearchService
{
    private readonly ILogger _logger = NullLogger.Instance;
    
    /// <summary>
    /// Search the configured Elvatia repository feed for packages that contain all requiredTags.
    /// Returns each distinct package id and version found, newest versions first.
    /// </summary>
    /// <param name="query">Text prefix to match package ids (server-side search uses the beginning of the id).</param>
    /// <param name="requiredTags">Tag keywords that must be present in the package metadata.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <returns>Read-only list of <see cref="PackageInfo"/> with one entry per package id and version.</returns>
    public async Task<IReadOnlyList<PackageInfo>> SearchAsync(string query, IReadOnlyCollection<string> requiredTags, CancellationToken ct)
    {
        // Use test environment detection
        var isTest = EnvironmentProfiles.IsTestEnvironment;
        var env = EnvironmentProfiles.Current;
        
        // Check if we have enabled NuGet sources in Chocolatey config
        var chocoService = new ChocoService();
        // Any source that is enabled takes the place of the built-in repository. The built-in
        // repository is used only when none are enabled.
        var enabledSources = chocoService.GetEnabledNuGetSources().ToList();
        
        IReadOnlyList<PackageSource> sources;
        if (enabledSources.Count > 0)
        {
            sources = enabledSources.Select(s => new PackageSource(s)).ToList();
        }
        else
        {
            // Fallback to built-in sources
            sources = new List<PackageSource>
            {
                new PackageSource(env.SourceUrl, isTest ? "Elvatia Test Repository" : "Elvatia Production Repository")
            };
        }
        
        // This only returns when sources is empty. Neither branch above can produce an empty list,
        // because the fallback always adds one source.
        if (sources.Count == 0)
        {
            return Array.Empty<PackageInfo>();
        }

        // All sources are queried at the same time. A source that throws is left out, and the
        // error is rethrown only when no source answered.
        var tasks = sources.Select(s => SearchRepoAsync(Repository.Factory.GetCoreV3(s.Source), query, requiredTags, ct)).ToList();
        try { await Task.WhenAll(tasks); } catch when (tasks.Any(t => t.IsCompletedSuccessfully)) { }
        var results = tasks.Where(t => t.IsCompletedSuccessfully).SelectMany(t => t.Result).ToList();
        // The grouping is on the exact (Id, Version) pair and is case-sensitive, so the same
        // version found on two sources appears once, and the copy from the earlier source in the
        // list is kept. Every version stays in the output; this does not reduce each package to
        // its latest version.
        return results
            .GroupBy(p => (p.Id, p.Version))
            .Select(g => g.First())
            .OrderByDescending(p => NuGetVersion.Parse(p.Version))
            .ThenBy(p => p.Id)
            .ToList();
    }

    /// <summary>
    /// Performs a search within a single NuGet repository for packages that satisfy requiredTags.
    /// Retrieves per-version metadata for tag comparison and release notes where available.
    /// </summary>
    /// <param name="repo">SourceRepository instance for Elvatia feed.</param>
    /// <param name="query">Text prefix to match package ids (server-side search uses the beginning of the id).</param>
    /// <param name="requiredTags">Tag keywords that must be present in the package metadata.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <returns>List of <see cref="PackageInfo"/> entries found in the repository, one per version.</returns>
    private static async Task<IReadOnlyList<PackageInfo>> SearchRepoAsync(SourceRepository repo, string query, IReadOnlyCollection<string> requiredTags, CancellationToken ct)
    {
        var searchResource = await repo.GetResourceAsync<PackageSearchResource>(ct);
        // Only the first 50 hits per source are examined. Packages ranked below that never reach
        // the tag filter, even when their tags would match.
        var metadata = await searchResource.SearchAsync(
            query,
            new SearchFilter(includePrerelease: true),
            skip: 0,
            take: 50,
            log: NullLogger.Instance,
            cancellationToken: ct);

        var result = new List<PackageInfo>();
        var packageMetadataResource = await repo.GetResourceAsync<PackageMetadataResource>(ct);

        foreach (var m in metadata)
        {
            var tagString = m.Tags ?? string.Empty;
            // Tags may be separated by whitespace or commas. Empty pieces are dropped, so a null
            // or blank tag string gives an empty list, which fails any non-empty requiredTags.
            var tags = tagString.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            
            // Check if this package matches our tag requirements
            if (requiredTags.Count == 0 || requiredTags.All(t => tags.Any(s => s.Equals(t, StringComparison.OrdinalIgnoreCase))))
            {
                // Found a matching package, now get all its versions
                try
                {
                    using var cacheContext = new SourceCacheContext();
                    var allVersions = await packageMetadataResource.GetMetadataAsync(
                        m.Identity.Id,
                        includePrerelease: true,
                        includeUnlisted: false,
                        cacheContext,
                        NullLogger.Instance,
                        ct);

                    var orderedByVersion = allVersions.OrderByDescending(v => v.Identity.Version);
                    
                    // Add all versions of the matching package
                    foreach (var versionMetadata in orderedByVersion.Take(10)) // Limit to reasonable number of versions
                    {
                        var versionTagString = versionMetadata.Tags ?? string.Empty;
                        var versionTags = versionTagString.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                        
                        // Double-check tag requirements for this specific version
                        if (requiredTags.Count == 0 || requiredTags.All(t => versionTags.Any(s => s.Equals(t, StringComparison.OrdinalIgnoreCase))))
                        {
                            // When the summary is blank the full description is used instead, and
                            // that can still be null even though the record declares a non-null
                            // string.
                            var description = string.IsNullOrWhiteSpace(versionMetadata.Summary) ? versionMetadata.Description : versionMetadata.Summary;

                            // Get release notes for this specific version
                            string? versionReleaseNotes = null;
                            try
                            {
                                // This is called in turn for each kept version, and every call
                                // downloads the registration index again. Ten versions can mean
                                // ten or more HTTP requests for a single package.
                                versionReleaseNotes = await GetReleaseNotesFromRegistrationAsync(repo, versionMetadata.Identity.Id, versionMetadata.Identity.Version!.ToString(), ct);
                            }
                            catch
                            {
                                // If we can't get version-specific release notes, continue without them
                                versionReleaseNotes = null;
                            }

                            result.Add(new PackageInfo(
                                versionMetadata.Identity.Id,
                                versionMetadata.Identity.Version!.ToString(),
                                description,
                                versionTags,
                                versionReleaseNotes,
                                versionMetadata.Published
                            ));
                        }
                    }
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // If we can't get detailed version info, fall back to just the latest version from search results.
                    // A cancelled search is not caught here and ends the search.
                    var identity = m.Identity;
                    // A search hit that has no version is dropped and not reported.
                    if (identity?.Version != null)
                    {
                        var description = string.IsNullOrWhiteSpace(m.Summary) ? m.Description : m.Summary;

                        result.Add(new PackageInfo(
                            identity.Id,
                            identity.Version.ToString(),
                            description,
                            tags,
                            null,
                            m.Published
                        ));
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Try to retrieve release notes information from the package registration catalog entry.
    /// Many NuGet sources include a <c>releaseNotes</c> element in the catalog entry under
    /// the package registration resource. This helper extracts that information if present.
    /// </summary>
    private static async Task<string?> GetReleaseNotesFromRegistrationAsync(SourceRepository repo, string packageId, string version, CancellationToken ct)
    {
        try
        {
            var serviceIndex = await repo.GetResourceAsync<ServiceIndexResourceV3>(ct);
            var regBaseUri = serviceIndex.GetServiceEntryUri("RegistrationsBaseUrl")?.ToString();

            // Fallback to the common registration endpoint if the service entry isn't available
            if (string.IsNullOrEmpty(regBaseUri))
            {
                // This is the public nuget.org registration endpoint. If a feed has no
                // registration entry, its package ids are looked up there instead, and release
                // notes from there can belong to a different package that shares the id.
                regBaseUri = "https://api.nuget.org/v3/registration5-semver2/";
            }

            // Registration URLs use the package id in lower case; ids are otherwise compared
            // without case.
            var indexUrl = $"{regBaseUri.TrimEnd('/')}/{packageId.ToLowerInvariant()}/index.json";

            // A new HttpClient is created on every call and disposed at the end of the method, and
            // it also serves the page requests below.
            using var http = new HttpClient();
            var json = await http.GetStringAsync(indexUrl, ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The registration index contains "items" which are pages; each page may contain
            // an inlined "items" array or reference another document with "@id".
            if (root.TryGetProperty("items", out var itemsElement))
            {
                // Pages that inline their leaves are read directly. Pages without them are fetched
                // separately through their "@id", as the comment above describes.
                foreach (var pageElem in itemsElement.EnumerateArray())
                {
                    if (pageElem.TryGetProperty("items", out var innerItems))
                    {
                        foreach (var leaf in innerItems.EnumerateArray())
                        {
                            if (leaf.TryGetProperty("catalogEntry", out var catalogEntry))
                            {
                                if (catalogEntry.TryGetProperty("version", out var versionElement) && 
                                    versionElement.GetString() == version &&
                                    catalogEntry.TryGetProperty("releaseNotes", out var rnElement))
                                {
                                    return rnElement.GetString();
                                }
                            }
                        }
                    }
                    else if (pageElem.TryGetProperty("@id", out var atId))
                    {
                        var pageUrl = atId.GetString();
                        var pageJson = await http.GetStringAsync(pageUrl, ct);
                        using var pageDoc = JsonDocument.Parse(pageJson);
                        var pageRoot = pageDoc.RootElement;
                        if (pageRoot.TryGetProperty("items", out var pageItems))
                        {
                            foreach (var leaf in pageItems.EnumerateArray())
                            {
                                if (leaf.TryGetProperty("catalogEntry", out var catalogEntry))
                                {
                                    if (catalogEntry.TryGetProperty("version", out var versionElement) && 
                                        versionElement.GetString() == version &&
                                        catalogEntry.TryGetProperty("releaseNotes", out var rnElement))
                                    {
                                        return rnElement.GetString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // swallow exceptions — release notes are best-effort
        }

        return null;
    }
    
    /// <summary>
    /// Search packages that do NOT have any of the excluded tags.
    /// Aggregates results across sources and returns the latest version for each unique package.
    /// </summary>
    /// <param name="excludeTags">Package tags that should be excluded from results.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <returns>List of packages that do not have any of the excluded tags.</returns>
    public async Task<IReadOnlyList<PackageInfo>> SearchAllPackagesAsync(IReadOnlyCollection<string> excludeTags, CancellationToken ct)
    {
        // Use test environment detection
        var isTest = EnvironmentProfiles.IsTestEnvironment;
        var env = EnvironmentProfiles.Current;
        
        // Check if we have enabled NuGet sources in Chocolatey config
        var chocoService = new ChocoService();
        var enabledSources = chocoService.GetEnabledNuGetSources().ToList();
        
        IReadOnlyList<PackageSource> sources;
        if (enabledSources.Count > 0)
        {
            sources = enabledSources.Select(s => new PackageSource(s)).ToList();
        }
        else
        {
            // Fallback to built-in sources
            sources = new List<PackageSource>
            {
                new PackageSource(env.SourceUrl, isTest ? "Elvatia Test Repository" : "Elvatia Production Repository")
            };
        }
        
        if (sources.Count == 0)
        {
            return Array.Empty<PackageInfo>();
        }

        // The same rule applies here: the call fails only when every feed fails.
        var tasks = sources.Select(s => SearchAllInRepoAsync(Repository.Factory.GetCoreV3(s.Source), excludeTags, ct)).ToList();
        try { await Task.WhenAll(tasks); } catch when (tasks.Any(t => t.IsCompletedSuccessfully)) { }
        var results = tasks.Where(t => t.IsCompletedSuccessfully).SelectMany(t => t.Result).ToList();
        return results
            .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(p => NuGetVersion.Parse(p.Version)).First())
            .OrderBy(p => p.Id)
            .ToList();
    }

    /// <summary>
    /// Searches within a single repo for packages that do NOT contain any of the excluded tags.
    /// </summary>
    private static async Task<IReadOnlyList<PackageInfo>> SearchAllInRepoAsync(SourceRepository repo, IReadOnlyCollection<string> excludeTags, CancellationToken ct)
    {
        var searchResource = await repo.GetResourceAsync<PackageSearchResource>(ct);
        // With an empty query every package on the feed matches, but no more than 1000 are taken
        // per source. Feeds larger than that come back incomplete, and no error is raised.
        var metadata = await searchResource.SearchAsync(
            "",
            new SearchFilter(includePrerelease: true),
            skip: 0,
            take: 1000,
            log: NullLogger.Instance,
            cancellationToken: ct);

        var packages = new List<PackageInfo>();
        
        foreach (var m in metadata)
        {
            var tagString = m.Tags ?? string.Empty;
            var tags = tagString.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            
            // Filter out packages that contain any of the excluded tags
            bool shouldExclude = excludeTags.Count > 0 && 
                excludeTags.Any(excludeTag => tags.Any(tag => tag.Equals(excludeTag, StringComparison.OrdinalIgnoreCase)));
            
            if (!shouldExclude)
            {
                var identity = m.Identity;
                if (identity?.Version != null)
                {
                    var description = string.IsNullOrWhiteSpace(m.Summary) ? m.Description : m.Summary;

                    packages.Add(new PackageInfo(
                        identity.Id,
                        identity.Version.ToString(),
                        description,
                        tags,
                        null,
                        m.Published
                    ));
                }
            }
        }

        return packages;
    }
}
