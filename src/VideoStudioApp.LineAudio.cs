/*
 * Finds or makes the audio for one script entry and returns its asset id and duration. If the
 * entry points to a voice line in the project that still matches it, that line's audio is reused,
 * and regenerated first when stale. Otherwise the entry's text is synthesized and stored as a new
 * voice asset.
 */
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;

namespace Dorravel.Workspace.App.VideoStudio
{
    public partial class VideoStudioApp: DorravelWorkspaceAppBase, IVideoStudioApp
    {
        private async Task<(Guid asset, double duration)> EnsureLineAudio(Dictionary<string, object> entry, ProjectScope project, string projectVoice)
        {
            var textHash = entry.GetValueOrDefault("textHash") as string ?? "";
            if (VideoStudioJson.ToGuid(entry.GetValueOrDefault("lineId")) is {} lineId)
            {
                var line = (await Query("HWS_APP_VIDEO_STUDIO_VOICE_LINES", new List<DatabaseQuerySearchItem> { Eq("Id", lineId), InProject(project) }))
                    .FirstOrDefault();
                // A line matches on the same text hash, or, for lines that aren't asset lines, on
                // the same text and voice, where an unset line voice counts as the project voice.
                if (line != null && (Text(line, "TextHash") == textHash || !IsAssetLine(line) && Text(line, "Text") == (entry.GetValueOrDefault("text") as string)
                    && (Text(line, "Voice") ?? projectVoice) == (entry.GetValueOrDefault("voice") as string)))
                {
                    // Audio is stale when it was made for another hash or no asset is stored.
                    if (Text(line, "AudioHash") != textHash || GuidOf(line, "AudioAsset") == null)
                    {
                        await GenerateLine(project, line, projectVoice);
                        // The row is read again so the asset id and duration set by generation are
                        // returned.
                        line = await FindRow("HWS_APP_VIDEO_STUDIO_VOICE_LINES", lineId);
                    }
                    // Duration falls back to 0 when the row has none.
                    return (GuidOf(line, "AudioAsset")!.Value, Num(line, "Duration", 0));
                }
            }
            // Spoken text is preferred over display text, and an empty string is synthesized when
            // both are missing.
            var spoken = (entry.GetValueOrDefault("spoken") as string) ?? (entry.GetValueOrDefault("text") as string) ?? "";
            // Fresh synthesis needs the entry's own voice; the project voice is not used here.
            var voice = (entry.GetValueOrDefault("voice") as string) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().VOICE_REQUIRED, "");
            var audio = await Synthesize(spoken, voice);
            // The file name uses the first eight characters of textHash, or all of a shorter one.
            var assetId = await InsertAsset(project.Id, null, new AssetInfo
            {
                Kind = "AUDIO", Format = audio.Format, MimeType = audio.MimeType, DurationSeconds = audio.Duration
            }, audio.Bytes, "VOICE", "voice-render-" + textHash[..Math.Min(8, textHash.Length)] + "." + audio.Format.ToLowerInvariant(), null, project.UserId);
            return (assetId, audio.Duration);
        }
    }
}
