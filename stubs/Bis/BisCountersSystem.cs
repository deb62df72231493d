// Stand-in for the platform's performance counters (BisPerformanceCounters.Server), kept in
// memory: Windows performance counters are not on this machine.
namespace BisPerformanceCounters.Server
{
    public class BisCountersSystem
    {
        public int EventlogManagerDBUsage { get; set; }
        public int EventlogManagerEventsPerSecond { get; set; }
    }
}
