/*
 * Creates or updates a video studio project from loosely typed input and returns its Id and
 * resulting Version. Input without an Id creates a new project at version 1 after manager and user
 * checks. Otherwise the stored project must be unlocked and match the supplied version. Only the
 * fields the caller supplied go into a change set, and a non-empty set is written with a version
 * bump.
 */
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
        SaveProjectModel input = VideoStudioJson.Read<SaveProjectModel>(obj)
            ?? throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID);

        if (string.IsNullOrWhiteSpace(input.Id))
        {
            await RequireManager();
            Guid ownerId = await RequireUser();

            Guid createdId = await CreateProject(input, ownerId);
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

        ProjectScope project = await RequireProject(input.Id);
        await RequireUnlocked(project);
        CheckVersion(project, input.Version, false);

        Dictionary<string, object?> changes =
            new Dictionary<string, object?>();

        // A blank or whitespace name is ignored rather than clearing the name, while a supplied
        // description is kept even when it trims to empty.
        string name = input.Name?.Trim() ?? "";
        if (name.Length > 0) changes["Name"] = name;
        if (input.Description != null)
            changes["Description"] = input.Description.Trim();

        if (input.BrandKitId != null)
        {
            // An empty or whitespace brand kit id clears the brand kit to null; any other value
            // must resolve to an existing kit.
            Guid? brandKitId = string.IsNullOrWhiteSpace(input.BrandKitId)
                ? null
                : await RequireBrandKitId(input.BrandKitId);
            changes["BrandKit"] = brandKitId;
            // A changed brand kit may carry a replacement voice, but an explicit Voice in the
            // input is assigned later and overwrites it.
            if (brandKitId != GuidOf(project.Row, "BrandKit"))
            {
                string? autoVoice = await VoiceToKeep(project);
                if (autoVoice != null) changes["Voice"] = autoVoice;
            }
        }

        if (!string.IsNullOrWhiteSpace(input.Format))
        {
            // Width and Height come from the canvas table under the normalized key, so all three
            // values stay consistent.
            string key = NormalizeFormat(input.Format);
            changes["Format"] = key;
            changes["Width"] = VideoFormats.Canvas[key].Item1;
            changes["Height"] = VideoFormats.Canvas[key].Item2;
        }
        if (input.Fps != null)
            changes["Fps"] = NormalizeFps(input.Fps);
        if (input.Background is JsonElement background)
            changes["Background"] = JsonOrNull(background, "Background");
        if (input.Music is JsonElement music)
            changes["Music"] = JsonOrNull(music, "Music");
        if (input.Voice != null)
        {
            changes["Voice"] = await CheckedVoice(
                input.Voice, Text(project.Row, "Voice"));
        }
        if (input.IsActive != null)
        {
            // Only an actual change of the active flag needs manager rights, so a non-manager can
            // resend the current value.
            if (input.IsActive.Value != project.IsActive)
            {
                if (!project.IsManager)
                {
                    throw Fail(
                        ErrorCodes.Get().VideoStudioApp().PROJECT_ACCESS_DENIED);
                }
                changes["IsActive"] = input.IsActive.Value;
            }
        }

        // When nothing changed, no write occurs and the current version is returned unchanged.
        int version = project.Version;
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
