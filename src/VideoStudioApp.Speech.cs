namespace Dorravel.Workspace.App.VideoStudio;

using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.Abstractions.Providers.Speech;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Models;

public partial class VideoStudioApp
{
  /// <summary>
  /// Removes the generated audio of a voice line, unless a render that is still running names it.
  /// The stored object goes only when no other asset row points at it.
  /// </summary>
  private async Task DeleteVoiceAudio(Dictionary<string, object?> line)
  {
    if (GuidOf(line, "AudioAsset") is not { } assetId || await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", assetId) is not { } asset) return;
    // Only generated audio is removed; an uploaded asset linked to the line is left alone.
    if (Text(asset, "Source") != "VOICE") return;

    var id = assetId.ToString();
    // Each active render's snapshot is searched as JSON text for the asset id, ignoring case, so a
    // mention anywhere in it keeps the audio.
    var renders = await Query("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", new List<DatabaseQuerySearchItem> { Eq("Project", GuidOf(asset, "Project")) }, null);
    if (renders.Any(job => RenderStatuses.Active.Contains(Text(job, "Status") ?? "") && VideoStudioJson.Serialize(VideoStudioJson.Get(job, "Snapshot")).Contains(id, StringComparison.OrdinalIgnoreCase))) return;

    // The line is unlinked before the asset row goes, so it never points at a deleted row.
    await Update("HWS_APP_VIDEO_STUDIO_VOICE_LINES", RowId(line), new Dictionary<string, object?> { ["AudioAsset"] = null });
    await DeleteRows("HWS_APP_VIDEO_STUDIO_ASSETS", new[] { assetId });
    var key = Text(asset, "ObjectKey");
    // The count runs after this asset's row is deleted, so zero means no other row shares the
    // stored object.
    if (key is not null && (await Query("HWS_APP_VIDEO_STUDIO_ASSETS", new List<DatabaseQuerySearchItem> { Eq("ObjectKey", key) }, null)).Count == 0)
      await DeleteStoredObject(key);
  }

  /// <summary>
  /// Asks the speech provider for a WAV of the text, up to three times, unless the provider is
  /// missing or its failure is final.
  /// </summary>
  private async Task<SpeechAudio> Synthesize(string text, string voice)
  {
    APIResult? last = null;
    for (var attempt = 1; attempt <= 3; attempt++)
    {
      // Waits 1 s before the second attempt and 4 s before the third.
      if (attempt > 1) await Task.Delay(TimeSpan.FromSeconds(attempt == 2 ? 1 : 4));
      last = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
      {
        Action = Actions.Get().Provider().Speech().Synthesize,
        Data = new SpeechSynthesizeRequestModel { Text = text, Voice = voice, Format = "wav" }
      });
      // A result that ReadSpeech rejects throws straight out and is not retried.
      if (last.Success) return ReadSpeech(last.Data);
      // A missing provider or a final code ends the loop early, and last then holds that failure.
      if (SpeechMissingCodes.Contains(last.ErrorCode ?? "")) break;
      if (SpeechFinalCodes.Contains(last.ErrorCode ?? "")) break;
    }
    // last is set, as the loop always runs at least once.
    throw SpeechError(last!);
  }

  /// <summary>
  /// Reads the audio a speech provider returned and works out its length.
  /// </summary>
  private static SpeechAudio ReadSpeech(object? data)
  {
    var e = VideoStudioJson.ToElement(data);
    if (e.ValueKind != JsonValueKind.Object) throw Fail(ErrorCodes.Get().VideoStudioApp().SPEECH_FAILED, "empty result");

    // Providers name the base64 field differently; the first one present is taken.
    var audio = VideoStudioJson.Prop(e, "Audio") ?? VideoStudioJson.Prop(e, "AudioBase64") ?? VideoStudioJson.Prop(e, "ContentBase64");
    // A missing or blank audio field gives no bytes and is rejected as not audio.
    var bytes = string.IsNullOrWhiteSpace(audio) ? Array.Empty<byte>() : DecodeBase64(audio!, "Audio");
    var info  = bytes.Length == 0 ? null : Sniff(bytes);
    if (info is not { Kind: "AUDIO" }) throw Fail(ErrorCodes.Get().VideoStudioApp().SPEECH_FAILED, "no WAV or MP3 audio in the result");

    // The provider's DurationSeconds is only a fallback; a length read from the audio itself
    // replaces it.
    var seconds = TryProp(e, "DurationSeconds", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : 0d;
    if (info.DurationSeconds is > 0) seconds = info.DurationSeconds.Value;
    if (seconds <= 0) throw Fail(ErrorCodes.Get().VideoStudioApp().SPEECH_FAILED, "unknown audio length");

    return new SpeechAudio { Bytes = bytes, Format = info.Format, MimeType = info.MimeType, Duration = seconds };
  }

  /// <summary>
  /// Not configuring a speech provider is a choice the deployment has made, so it is its own
  /// code; anything else the provider said is logged and reported as a failed attempt.
  /// </summary>
  private VideoStudioResultException SpeechError(APIResult result)
  {
    // A missing provider is returned without logging and without detail.
    if (SpeechMissingCodes.Contains(result.ErrorCode ?? ""))
      return Fail(ErrorCodes.Get().VideoStudioApp().SPEECH_NOT_AVAILABLE, "");

    _logger.LogWarning("[VideoStudio] Speech failed: {Code} {Detail}", result.ErrorCode, Scrub(result.AdditionalErrorInformation));
    // The provider's code travels as the detail.
    return Fail(ErrorCodes.Get().VideoStudioApp().SPEECH_FAILED, result.ErrorCode ?? "");
  }

  /// <summary>
  /// Whether one attempt failed because retrying cannot help.
  /// </summary>
  private static bool IsFatalVoiceError(Exception e) =>
    e is VideoStudioResultException r && (r.Result.ErrorCode == ErrorCodes.Get().VideoStudioApp().SPEECH_NOT_AVAILABLE.Code || r.Result.ErrorCode == ErrorCodes.Get().VideoStudioApp().VOICE_REQUIRED.Code || SpeechFinalCodes.Contains(r.Result.AdditionalErrorInformation ?? ""));
}
