// Stand-in for the workspace host: the plain answers its providers give.
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.StandIn;

internal static class Answers
{
    public static APIResult Done(object? data, string message = "HWS_DONE") => new() { Success = true, Message = message, Data = data };

    public static APIResult Refused(string code, string detail = "") =>
        new() { Success = false, ErrorCode = code, Message = "HWS_" + code, AdditionalErrorInformation = detail };
}
