/*
 * Implements IForegroundProgressPresenter with no-op methods, so neither showing operation
 * progress nor injecting a progress indicator has any effect.
 */
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Common.Util;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class RiderDotTraceForegroundDummyPresenter : IForegroundProgressPresenter
  {
    public void ShowOperationProgress(IAsyncOperation asyncOperation)
    {
      // Rider does not have Run Manager window 
    }

    public void InjectProgressIndicator(Lifetimes.Lifetime lifetime, IProgressIndicator progress)
    {
    }
  }
}
