/*
 * Publishes whether profiling may start as a boolean stream that is true only while no session is
 * registered in the session collection and the flag set through SetCanStart is true. The combined
 * provider is exposed to listeners. A sink, alive for the given lifetime, keeps its latest value
 * so CanStart can read it synchronously.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Profiling
{
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Common.Util.DataPipes;
  using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
  using JetBrains.Lifetimes;
  using JetBrains.Profiler.ProfilingSessions.Sessions;

  [ShellComponent]
  public class CanStartProfiling : ICanStartProfiling, ICanStartProfilingFacade
  {
    [NotNull]
    private readonly IDataSink<bool> myCanStartSink;
    [NotNull]
    private readonly IDataController<bool> myCanStartProfiling;

    public CanStartProfiling(
      Lifetime lifetime,
      [NotNull] ISessionCollection sessionCollection)
    {
      if (sessionCollection == null)
      {
        throw new System.ArgumentNullException(nameof(sessionCollection));
      }

      this.myCanStartProfiling = DataProviders.Create(true);

      // Example: with a registered session, true is inverted to false, so the result is false
      // whatever the flag holds.
      CanStartProvider = sessionCollection.HasRegisteredSession.ToDataProvider().Invert().Combine(
        this.myCanStartProfiling,
        (a1,
          a2) =>
          a1 && a2);

      this.myCanStartSink = CanStartProvider.ToSink(lifetime); 
    }

    public IDataProvider<bool> CanStartProvider { get; }

    public bool CanStart()
    {
      return this.myCanStartSink.Value;
    }

    public void SetCanStart(bool enabled)
    {
      this.myCanStartProfiling.Value = enabled;
    }
  }
}
