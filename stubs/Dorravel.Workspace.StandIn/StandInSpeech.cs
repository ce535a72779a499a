// Stand-in for the workspace host's speech service: a few voices, and a WAV tone whose length
// follows the text in place of real speech.
using System.Text;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Speech;
using static Dorravel.Workspace.StandIn.Answers;

namespace Dorravel.Workspace.StandIn;

public class StandInSpeech
{
    public const int MaxTextLength = 3000;
    private const int SampleRate = 16000;

    private static readonly (string Id, string Name, string Language)[] Voices =
    {
        ("en-US-Ava", "Ava", "en-US"), ("en-GB-Oliver", "Oliver", "en-GB"), ("de-DE-Lena", "Lena", "de-DE"),
    };

    public APIResult ListVoices(SpeechVoicesRequestModel model) => Done(
        Voices.Where(voice => string.IsNullOrWhiteSpace(model.Language) || voice.Language.StartsWith(model.Language.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(voice => new Dictionary<string, object?> { ["Id"] = voice.Id, ["Name"] = voice.Name, ["Language"] = voice.Language })
            .ToList(),
        "HWS_VOICES_LOADED");

    public APIResult Synthesize(SpeechSynthesizeRequestModel model)
    {
        var codes = ErrorCodes.Get().Speech();
        if (!Voices.Any(voice => string.Equals(voice.Id, model.Voice, StringComparison.OrdinalIgnoreCase))) return codes.VOICE_NOT_FOUND.GetAPIResult(model.Voice);
        var text = model.Text?.Trim() ?? "";
        if (text.Length == 0) return codes.TEXT_IS_EMPTY.GetAPIResult("");
        if (text.Length > MaxTextLength) return codes.TEXT_TOO_LONG.GetAPIResult($"at most {MaxTextLength} characters");
        // About 15 characters a second, and never under half a second.
        var seconds = Math.Round(Math.Max(0.5, text.Length / 15d), 3);
        return Done(new Dictionary<string, object?> { ["Audio"] = Convert.ToBase64String(Wav(seconds)), ["DurationSeconds"] = seconds, ["Format"] = "wav" },
            "HWS_SPEECH_SYNTHESIZED");
    }

    /// <summary>16-bit mono PCM: a quiet 220 Hz tone.</summary>
    private static byte[] Wav(double seconds)
    {
        var samples = (int)(seconds * SampleRate);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + samples * 2);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++) writer.Write((short)(3000 * Math.Sin(2 * Math.PI * 220 * i / SampleRate)));
        writer.Flush();
        return stream.ToArray();
    }
}
