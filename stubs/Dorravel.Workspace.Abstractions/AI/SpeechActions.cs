// Stand-in for the workspace host's library: the speech provider's action names.
namespace Dorravel.Workspace.Abstractions.AI;

public class SpeechActions
{
    public string ListVoices => "HWS_PROVIDER_SPEECH_LIST_VOICES";
    public string Synthesize => "HWS_PROVIDER_SPEECH_SYNTHESIZE";
}
