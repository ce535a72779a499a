/*
 * Runs version scripts in ascending version order, calling run for each one above currentVersion
 * and up to targetVersion. It stops at the first failed result and returns it; otherwise it
 * returns VERSION_UPDATED.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.VideoStudio;

internal static class UpdateScriptRange
{
    public static async Task<APIResult> RunAsync(
        string currentVersion,
        string targetVersion,
        IEnumerable<string> scriptVersions,
        Func<string, Task<APIResult>> run)
    {
        // An unparsable bound stays null and is then ignored by the filter below, so that side of
        // the range is left open.
        Version.TryParse(currentVersion, out Version? current);
        Version.TryParse(targetVersion, out Version? target);

        IEnumerable<string> inRange = scriptVersions
            .OrderBy(v => Version.Parse(v));

        foreach (string scriptVersion in inRange)
        {
            Version version = Version.Parse(scriptVersion);

            // Example: current 1.2, target 1.4 and scripts 1.5, 1.1, 1.4, 1.3 run 1.3 and then
            // 1.4.
            if (current != null && version <= current)
                continue;
            if (target != null && version > target)
                continue;

            APIResult result = await run(scriptVersion);
            if (!result.Success)
                return result;
        }

        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult(null, null, "");
    }
}
