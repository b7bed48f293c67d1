/*
 * Describes a package for display and turns its JSON release notes into revision and timestamp
 * text. Setting ReleaseNotes parses the JSON into a private cache, and PublishedDisplay,
 * RevisionDisplay and HasRevision read that cache. The timestamp shown is the notes' Modified
 * value in US Central time, else the Published date marked as coming from NuGet, else empty.
 */
using System;

namespace ElneRel.ViewModels
{
    public record PackageDisplayInfo
    {
        public required string Id { get; init; }
        public required string Version { get; init; }
        public string? Description { get; init; }
        /// <summary>
        /// Joins id and version with one space, so "Foo" and "1.2.0" give "Foo 1.2.0".
        /// </summary>
        public string Display => Id + " " + Version;

        // NuGet tags
        public string[]? Tags { get; init; }

        // JSON string with revision + Modified timestamp. It is parsed when set, so reading the
        // display properties never changes the record, and a copy with new notes parses those.
        public string? ReleaseNotes
        {
            get => _releaseNotes;
            // The cache is cleared before parsing because a with-copy carries the old parse, which
            // would otherwise be returned for the new notes.
            init { _releaseNotes = value; _parsedReleaseNotes = null; _ = ParsedReleaseNotes; }
        }
        private readonly string? _releaseNotes;
        public DateTimeOffset? Published { get; init; }

        // Cached parsed JSON
        private ReleaseNotesInfo? _parsedReleaseNotes;

        private ReleaseNotesInfo? ParsedReleaseNotes
        {
            get
            {
                if (_parsedReleaseNotes == null && !string.IsNullOrWhiteSpace(ReleaseNotes))
                {
                    try
                    {
                        // Matching is case-insensitive, so lowercase keys such as "modified" still
                        // fill the properties; invalid JSON leaves the cache null.
                        _parsedReleaseNotes =
                            System.Text.Json.JsonSerializer.Deserialize<ReleaseNotesInfo>(
                                ReleaseNotes.Trim(),
                                new System.Text.Json.JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true
                                });
                    }
                    catch { /* ignore parsing errors */ }
                }
                return _parsedReleaseNotes;
            }
        }

        public string PublishedDisplay
        {
            get
            {
                // Prefer Modified timestamp from release notes
                if (ParsedReleaseNotes?.Modified is { } modified)
                {
                    var cst = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
                    // Renders in Central time, and the abbreviation follows daylight saving at
                    // that moment: 18:00 UTC in summer shows "1:00 PM CDT", in winter "12:00 PM
                    // CST".
                    var localTime = TimeZoneInfo.ConvertTime(modified, cst);
                    string tzAbbr = cst.IsDaylightSavingTime(localTime) ? "CDT" : "CST";
                    return $"{localTime:MMMM d, yyyy h:mm tt} {tzAbbr}";
                }

                // fallback to Published date
                if (Published.HasValue)
                {
                    var cst = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
                    var localTime = TimeZoneInfo.ConvertTime(Published.Value, cst);
                    string tz = cst.IsDaylightSavingTime(localTime) ? "CDT" : "CST";
                    // The "(NuGet)" suffix marks that the time came from Published, not the
                    // release notes.
                    return $"{localTime:MMMM d, yyyy h:mm tt} {tz} (NuGet)";
                }

                return string.Empty;
            }
        }
        /// <summary>
        /// Empty when there are no notes, they failed to parse, or they lack a revision.
        /// </summary>
        public string RevisionDisplay => ParsedReleaseNotes?.Revision ?? string.Empty;

        public bool HasRevision => !string.IsNullOrWhiteSpace(RevisionDisplay);
    }

    /// <summary>
    /// Shape of the release-notes JSON that PackageDisplayInfo deserializes.
    /// </summary>
    internal record ReleaseNotesInfo
    {
        public string? Revision { get; init; }
        public DateTimeOffset? RevisionTimestamp { get; init; }
        public DateTimeOffset? Modified { get; init; }
    }
}
