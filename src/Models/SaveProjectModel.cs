/*
 * Request shapes for saving, deleting, duplicating and locking projects, and for members and
 * invites. Scalars are nullable, so missing fields read as null. Background and Music stay raw
 * JsonElement values for the creating code to check or replace with template defaults.
 */
using System.Text.Json;

namespace Dorravel.Workspace.App.VideoStudio.Models;

#region snippet_project_io
public class SaveProjectModel
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? BrandKitId { get; set; }
    public string? Format { get; set; }
    public int? Fps { get; set; }
    /// <summary>
    /// When left null, project creation takes the template snapshot's Background object or a
    /// gradient preset instead.
    /// </summary>
    public JsonElement? Background { get; set; }
    public JsonElement? Music { get; set; }
    public string? Voice { get; set; }
    public bool? IsActive { get; set; }
    public string? TemplateId { get; set; }
    public int? Version { get; set; }
}
#endregion

public class DeleteProjectModel
{
    public string? Id { get; set; }
}

public class DuplicateProjectModel
{
    public string? ProjectId { get; set; }
    public string? Name { get; set; }
    public string? Format { get; set; }
}

public class LockProjectModel
{
    public string? ProjectId { get; set; }
    public bool? Force { get; set; }
}

public class AddProjectMemberModel
{
    public string? ProjectId { get; set; }
    public string? UserId { get; set; }
    public string? Email { get; set; }
}

public class RemoveProjectMemberModel
{
    public string? ProjectId { get; set; }
    public string? UserId { get; set; }
}

public class InviteProjectMemberModel
{
    public string? ProjectId { get; set; }
    public string? Email { get; set; }
}

public class CancelProjectInviteModel
{
    public string? ProjectId { get; set; }
    public string? InviteId { get; set; }
}

public class RespondToInviteModel
{
    public string? InviteId { get; set; }
    /// <summary>
    /// Non-nullable, so a request that omits Accept binds as false.
    /// </summary>
    public bool Accept { get; set; }
}
