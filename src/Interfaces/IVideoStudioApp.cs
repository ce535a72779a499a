/*
 * Declares the App's whole command surface as one interface in which every member takes a single
 * untyped object and returns the same result type. This lets any command be invoked through an
 * identical signature. Regions group the commands by area, from projects through worker commands
 * to policies. The interface itself fixes no payload shape and no order of calls.
 */
namespace Dorravel.Workspace.App.VideoStudio.Interfaces;

using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;

/// <summary>
/// Every command is <c>Task&lt;APIResult&gt;</c>.
/// </summary>
public interface IVideoStudioApp
{
    #region Projects

    /// <summary>
    /// Because the argument is typed object, the compiler checks nothing about the request, and any
    /// mismatch between what a caller passes and what an implementation reads shows up only at run
    /// time.
    /// </summary>
    Task<APIResult> ListProjects(object obj);
    Task<APIResult> GetProject(object obj);
    Task<APIResult> SaveProject(object obj);
    Task<APIResult> DuplicateProject(object obj);
    Task<APIResult> DeleteProject(object obj);
    Task<APIResult> LockProject(object obj);
    Task<APIResult> UnlockProject(object obj);
    Task<APIResult> AddProjectMember(object obj);
    Task<APIResult> RemoveProjectMember(object obj);
    Task<APIResult> InviteProjectMember(object obj);
    Task<APIResult> CancelProjectInvite(object obj);
    Task<APIResult> GetMyInvites(object obj);
    Task<APIResult> RespondToInvite(object obj);
    Task<APIResult> GetUsers(object obj);

    #endregion

    #region Brand kits

    Task<APIResult> ListBrandKits(object obj);
    Task<APIResult> GetBrandKit(object obj);
    Task<APIResult> SaveBrandKit(object obj);
    Task<APIResult> DuplicateBrandKit(object obj);
    Task<APIResult> DeleteBrandKit(object obj);

    #endregion

    #region Timeline

    Task<APIResult> SaveTimeline(object obj);
    Task<APIResult> GetTimelineSnapshot(object obj);
    Task<APIResult> SaveVoiceLines(object obj);
    Task<APIResult> GenerateVoiceLine(object obj);
    Task<APIResult> ListVoices(object obj);

    #endregion

    #region Assets

    Task<APIResult> AddAsset(object obj);
    Task<APIResult> ListAssets(object obj);

    #endregion

    #region Brand assets + motion elements

    Task<APIResult> UpdateBrandAsset(object obj);
    Task<APIResult> DeleteBrandAsset(object obj);

    Task<APIResult> ListMotionElements(object obj);
    Task<APIResult> SaveMotionElement(object obj);
    Task<APIResult> DeleteMotionElement(object obj);

    #endregion

    #region Glossaries

    Task<APIResult> ListGlossaries(object obj);
    Task<APIResult> GetGlossary(object obj);
    Task<APIResult> SaveGlossary(object obj);
    Task<APIResult> DeleteGlossary(object obj);
    Task<APIResult> SaveGlossaryTerm(object obj);
    Task<APIResult> DeleteGlossaryTerm(object obj);
    Task<APIResult> ImportGlossaryTerms(object obj);
    Task<APIResult> PreviewPronunciation(object obj);

    #endregion

    #region Templates

    Task<APIResult> ListTemplates(object obj);
    Task<APIResult> CreateProjectFromTemplate(object obj);
    Task<APIResult> SaveAsTemplate(object obj);

    #endregion

    #region Renders

    /// <summary>
    /// These render commands share the object-in, APIResult-out form of every other member, so
    /// nothing in the signatures distinguishes a request, a read or a cancel.
    /// </summary>
    Task<APIResult> RequestRender(object obj);
    Task<APIResult> GetRender(object obj);
    Task<APIResult> ListRenders(object obj);
    Task<APIResult> CancelRender(object obj);
    Task<APIResult> SubscribeRenders(object obj);

    #endregion

    #region Worker commands

    /// <summary>
    /// Worker commands have the same signature as user-facing ones, so nothing in this interface
    /// separates calls made by a worker from calls made by a user.
    /// </summary>
    Task<APIResult> ClaimRenderJob(object obj);
    Task<APIResult> ReportRenderProgress(object obj);
    Task<APIResult> CompleteRenderJob(object obj);
    Task<APIResult> FailRenderJob(object obj);
    /// <summary>
    /// VideoStudioJobs names a voice job on a five-minute cron and a render-sweep job on an
    /// every-minute cron; these two commands carry matching names, though nothing here binds them
    /// together.
    /// </summary>
    Task<APIResult> RunVoiceJob(object obj);
    Task<APIResult> RunRenderSweepJob(object obj);

    #endregion

    #region Policies

    /// <summary>
    /// ManageProjects shares its name with the VideoStudioPolicies.ManageProjects constant, while
    /// the render counterpart is called RenderPolicy here, against that class's Render constant.
    /// </summary>
    Task<APIResult> ManageProjects(object obj);
    Task<APIResult> RenderPolicy(object obj);

    #endregion
}
