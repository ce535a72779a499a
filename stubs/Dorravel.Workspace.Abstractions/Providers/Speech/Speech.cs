// Stand-in for the workspace host's library: the speech provider's models and codes.
using Dorravel.Workspace.Abstractions.AI;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Abstractions.Providers.Speech;

public static class SpeechActionsExtension
{
    public static SpeechActions Speech(this ProviderActions actions) => new();
}

public class SpeechVoicesRequestModel
{
    public string? Language { get; set; }
}

public class SpeechSynthesizeRequestModel
{
    public string Text { get; set; } = "";
    public string Voice { get; set; } = "";
    public string Format { get; set; } = "wav";
}

public class SpeechErrorCodes
{
    public readonly ErrorCode VOICE_NOT_FOUND = ErrorCodes.Code("VOICE_NOT_FOUND");
    public readonly ErrorCode INVALID_REQUEST = ErrorCodes.Code("INVALID_REQUEST");
    public readonly ErrorCode TEXT_IS_EMPTY = ErrorCodes.Code("TEXT_IS_EMPTY");
    public readonly ErrorCode TEXT_TOO_LONG = ErrorCodes.Code("TEXT_TOO_LONG");
}

public static class SpeechErrorCodesExtension
{
    public static SpeechErrorCodes Speech(this ErrorCodes codes) => new();
}
