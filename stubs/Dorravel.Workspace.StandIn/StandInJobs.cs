// Stand-in for the workspace host's background jobs: recurring jobs that run their action at
// every minute their five-field cron (UTC) names.
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.BackgroundJobs;
using Microsoft.Extensions.Logging;
using static Dorravel.Workspace.StandIn.Answers;

namespace Dorravel.Workspace.StandIn;

public class StandInJobs
{
    private readonly object _gate = new();
    private readonly Dictionary<string, RunReccuringBackgoundJobModel> _jobs = new(StringComparer.Ordinal);
    private readonly Func<DorravelWorkspaceComponentActionRequest, Task<APIResult>> _run;
    private readonly ILogger _logger;
    private bool _started;

    public StandInJobs(Func<DorravelWorkspaceComponentActionRequest, Task<APIResult>> run, ILogger logger)
    {
        _run = run;
        _logger = logger;
    }

    public IReadOnlyDictionary<string, string> Registered
    {
        get { lock (_gate) return _jobs.ToDictionary(pair => pair.Key, pair => pair.Value.Cron); }
    }

    public APIResult Register(RunReccuringBackgoundJobModel job)
    {
        if (job.Cron.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length != 5)
            return Refused("CRON_NOT_VALID", job.Cron);
        lock (_gate)
        {
            _jobs[job.JobName] = job;
            if (!_started)
            {
                _started = true;
                // The loop belongs to no request, so it must not carry the registering caller's context.
                using (ExecutionContext.SuppressFlow()) _ = Task.Run(Loop);
            }
        }
        _logger.LogInformation("[Host] Job {Job} registered: {Action} at '{Cron}' (UTC)", job.JobName, job.ActionRequest.Action, job.Cron);
        return Done(job.JobName, "HWS_JOB_REGISTERED");
    }

    /// <summary>Runs every job whose cron names this minute.</summary>
    private async Task RunDue(DateTime utc)
    {
        List<RunReccuringBackgoundJobModel> due;
        lock (_gate) due = _jobs.Values.Where(job => Matches(job.Cron, utc)).ToList();
        foreach (var job in due)
        {
            try
            {
                var result = await _run(job.ActionRequest);
                _logger.LogInformation("[Host] Job {Job} ran: {Outcome} {Message}", job.JobName, result.Success ? "ok" : "failed", result.Message);
            }
            catch (Exception exception)
            {
                _logger.LogWarning("[Host] Job {Job} threw: {Message}", job.JobName, exception.Message);
            }
        }
    }

    private async Task Loop()
    {
        while (true)
        {
            var now = DateTime.UtcNow;
            var next = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc).AddMinutes(1);
            await Task.Delay(next - now);
            await RunDue(next);
        }
    }

    /// <summary>Minute, hour, day of month, month, day of week; each '*', '*/n', a number or a list of them.</summary>
    private static bool Matches(string cron, DateTime utc)
    {
        var fields = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var values = new[] { utc.Minute, utc.Hour, utc.Day, utc.Month, (int)utc.DayOfWeek };
        return fields.Length == 5 && fields.Select((field, i) => field.Split(',').Any(part => part == "*"
            || (part.StartsWith("*/") && int.TryParse(part[2..], out var step) && step > 0 && values[i] % step == 0)
            || (int.TryParse(part, out var exact) && exact == values[i]))).All(match => match);
    }
}
