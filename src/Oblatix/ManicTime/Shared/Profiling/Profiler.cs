using System.Collections.Concurrent;
using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times named tasks; ProfilerController writes what was timed to the log.
/// </summary>
public static class Profiler
{
    /// <summary>
    /// Count and total time per name, kept for the whole process.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Tasks = new();

    /// <summary>
    /// Measures from creation to Dispose; a task never disposed is not counted.
    /// </summary>
    public static IDisposable NewTask(string name) => new ProfilerTask(name);

    private sealed class ProfilerTask(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose()
        {
            TimeSpan elapsed = _stopwatch.Elapsed;
            // Under contention the update function can run more than once, so it only computes
            // from its arguments.
            Tasks.AddOrUpdate(name, (1, elapsed), (_, task) => (task.Count + 1, task.Total + elapsed));
        }
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        // Sorted by name to keep the log order stable.
        foreach (var (name, task) in Profiler.Tasks.OrderBy(t => t.Key))
        {
            ApplicationLog.WriteInfo("Profiler: {0} ran {1} time(s), {2:0} ms in total", name, task.Count, task.Total.TotalMilliseconds);
        }

        ApplicationLog.WriteInfo("Profiler: application time {0}", getAppTime());
    }
}
