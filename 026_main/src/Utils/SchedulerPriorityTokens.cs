/*
 * Named tokens that select the low, high or urgent task scheduler when a component is registered
 * or built.
 */
using Armature.Core;

namespace DPA.Plugin.Assembler
{
  public static class SchedulerPriorityTokens
  {
    public static Token SchedulerLowPriorityToken { get; } = new Token("SchedulerLowPriorityToken");
    public static Token SchedulerHighPriorityToken { get; } = new Token("SchedulerHighPriorityToken");
    public static Token SchedulerUrgentPriorityToken { get; } = new Token("SchedulerUrgentPriorityToken");
  }
}
