/*
 * Holds constant column names whose values spell their own identifiers, so callers share one
 * spelling for lock, invitation and media key columns. Changing a value changes which column every
 * caller names.
 */
namespace Dorravel.Workspace.App.VideoStudio.Constants;

/// <summary>
/// Column names shared by the collections.
/// </summary>
public static class VideoStudioFields
{
    public const string Id = "Id";
    public const string Project = "Project";
    public const string User = "User";
    public const string LockedBy = "LockedBy";
    public const string LockedUntil = "LockedUntil";
    public const string Email = "Email";
    public const string ExpiresAt = "ExpiresAt";
    public const string InvitedBy = "InvitedBy";
    public const string ObjectKey = "ObjectKey";
    public const string OutputKey = "OutputKey";
    public const string PosterKey = "PosterKey";
}
