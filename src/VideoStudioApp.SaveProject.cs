using System.Runtime.CompilerServices;
using System.Text.Json;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    #region SaveProject

    public Task<APIResult> SaveProject(object? obj) => Run(nameof(SaveProject), async () =>
    {
        SaveProjectModel? t = VideoStudioJson.Read<SaveProjectModel>(obj)
            ?? throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID);

        // A missing or blank Id creates a new project, which starts at version 1.
        if (string.IsNullOrWhiteSpace(t.Id))
        {
            await RequireManager();
            Guid ownerId = await RequireUser();

            Guid createdId = await CreateProject(t, ownerId);
            return SuccessCodes.Get().VideoStudioApp().PROJECT_SAVED
                .GetAPIResult(
                    new Dictionary<string, object?>
                    {
                        ["Id"] = createdId,
                        ["Version"] = 1
                    },
                    null,
                    "");
        }

        ProjectScope project = await RequireProject(t.Id);
        await RequireUnlocked(project);
        CheckVersion(project, t.Version, false);

        Dictionary<string, object?> changes =
            new Dictionary<string, object?>();

        // A blank name is ignored rather than cleared, but a blank description is stored as empty.
        string name = t.Name?.Trim() ?? "";
        if (name.Length > 0) changes["Name"] = name;
        if (t.Description != null)
            changes["Description"] = t.Description.Trim();

        // Null leaves the brand kit unchanged, while blank or whitespace clears it.
        if (t.BrandKitId != null)
        {
            Guid? bkId = string.IsNullOrWhiteSpace(t.BrandKitId)
                ? null
                : await RequireBrandKitId(t.BrandKitId);
            changes["BrandKit"] = bkId;
            // Also fires when the kit is cleared to null, so the voice can change without the
            // caller sending one.
            if (bkId != GuidOf(project.Row, "BrandKit"))
            {
                string? autoVoice = await VoiceToKeep(project);
                if (autoVoice != null) changes["Voice"] = autoVoice;
            }
        }

        if (!string.IsNullOrWhiteSpace(t.Format))
        {
            string key = NormalizeFormat(t.Format);
            changes["Format"] = key;
            changes["Width"] = VideoFormats.Canvas[key].Item1;
            changes["Height"] = VideoFormats.Canvas[key].Item2;
        }
        if (t.Fps != null)
            changes["Fps"] = NormalizeFps(t.Fps);
        if (t.Background is JsonElement bg)
            changes["Background"] = JsonOrNull(bg, "Background");
        if (t.Music is JsonElement mu)
            changes["Music"] = JsonOrNull(mu, "Music");
        if (t.Voice != null)
        {
            // Runs after the brand-kit step, so an explicit voice overwrites any voice chosen
            // there.
            changes["Voice"] = await CheckedVoice(
                t.Voice, Text(project.Row, "Voice"));
        }
        if (t.IsActive != null)
        {
            // An unchanged active flag skips the manager check and adds no change.
            if (t.IsActive.Value != project.IsActive)
            {
                if (!project.IsManager)
                {
                    throw Fail(
                        ErrorCodes.Get().VideoStudioApp().PROJECT_ACCESS_DENIED);
                }
                changes["IsActive"] = t.IsActive.Value;
            }
        }

        int version = project.Version;
        // With nothing to change, the version stays as it is and the current value is returned.
        if (changes.Count > 0)
            version = await BumpVersion(project, changes);

        return SuccessCodes.Get().VideoStudioApp().PROJECT_SAVED
            .GetAPIResult(
                new Dictionary<string, object?>
                {
                    ["Id"] = project.Id,
                    ["Version"] = version
                },
                null,
                "");
    });

    #endregion
}
