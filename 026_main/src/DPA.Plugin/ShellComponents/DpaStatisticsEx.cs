/*
 * Gives each tracked usage event a named method with a fixed activity id. Run and debug each have
 * an initiated event and a separate prepared-and-executed event.
 */
using DPA.Plugin.Interfaces;

namespace DPA.Plugin.ShellComponents;

public static class DpaStatisticsEx
{
    public static void RunInitiated(this IDpaStatistics @this)
    {
        @this.TrackActivity("Run initiated");
    }

    public static void RunExecuted(this IDpaStatistics @this)
    {
        @this.TrackActivity("Run prepared and executed");
    }

    public static void DebugInitiated(this IDpaStatistics @this)
    {
        @this.TrackActivity("Debug initiated");
    }

    public static void DebugExecuted(this IDpaStatistics @this)
    {
        @this.TrackActivity("Debug prepared and executed");
    }
}
