/*
 * Linux disable monitor: IsDpaDisabled keeps its default false, and the signal is created but
 * never fired here.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Implementation
{
  [UsedImplicitly]
  public class LinuxDisableMonitor : IDisableMonitor
  {
#pragma warning disable CS0067
    public bool IsDpaDisabled { get; }
    public ISimpleSignal DpaDisableRequested { get; }

    public LinuxDisableMonitor(Lifetime lifetime)
    {
      DpaDisableRequested = new SimpleSignal(lifetime, nameof(LinuxDisableMonitor));
    }
#pragma warning restore CS0067
  }
}
