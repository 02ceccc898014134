using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace CoreEntities.Common
{
    public static class MiscellaneousC
    {
        /// <summary>Logs the time a job has taken up to one of its steps.</summary>
        public static Task TimeCounter(ILogger logger, string job, int step, Stopwatch timer, string caseId)
        {
            logger.LogDebug("{Job} step {Step}: {Elapsed} ms (case {CaseId})", job, step, timer.ElapsedMilliseconds, caseId);
            return Task.CompletedTask;
        }
    }
}
