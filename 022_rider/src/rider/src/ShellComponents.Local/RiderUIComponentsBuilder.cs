/*
 * Builds the UI components for profiling sessions, creating a new Rider host UI on each call.
 */
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents {
  [ShellComponent]
  public class RiderUIComponentsBuilder : UIComponentsBuilderBase {
    private readonly IThreading myThreading;

    public RiderUIComponentsBuilder(IThreading threading) {
      myThreading = threading;
    }

    public override UIComponents Build() {
      var riderHostUi = new RiderHostUI(myThreading);
      // The same RiderHostUI instance fills both UIComponents arguments.
      return new UIComponents(riderHostUi, riderHostUi);
    }
  }
}
