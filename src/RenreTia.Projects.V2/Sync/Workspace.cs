/*
 * Carries the library-folder metadata Innsikt returns for a project, bound to snake_case JSON
 * names. ProjectLocator reads its local, logical and drive-item paths, the URL and the repository
 * status.
 */
using System.Text.Json.Serialization;

namespace RenreTia.Projects.V2;

/// <summary>Metadata about the library folder that Innsikt associates with a project.</summary>
public sealed class Workspace
{
    [JsonPropertyName("system")] public string? System { get; set; }
    [JsonPropertyName("reference_type")] public string? ReferenceType { get; set; }
    [JsonPropertyName("site_id")] public string? SiteId { get; set; }
    [JsonPropertyName("drive_id")] public string? DriveId { get; set; }
    [JsonPropertyName("item_id")] public string? ItemId { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("logical_path")] public string? LogicalPath { get; set; }
    [JsonPropertyName("repository_status")] public string? RepositoryStatus { get; set; }
    [JsonPropertyName("archived_at")] public DateTimeOffset? ArchivedAt { get; set; }
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("local_path")] public string? LocalPath { get; set; }
    [JsonPropertyName("drive_item_path")] public string? DriveItemPath { get; set; }

    /// <summary>
    /// Both flags compare the status without regard to case, so a null or any other status leaves
    /// both false. ProjectLocator offers no local path when IsUnavailable holds.
    /// </summary>
    [JsonIgnore] public bool IsArchived => string.Equals(RepositoryStatus, "ARCHIVED", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsUnavailable => string.Equals(RepositoryStatus, "ARCHIVE_UNAVAILABLE", StringComparison.OrdinalIgnoreCase);
}
