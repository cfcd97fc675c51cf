/*
 * Lets a tree grid show an indefinite progress indicator driven by a boolean data provider.
 */
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model.UIAutomation;

namespace JetBrains.DPA.Ide.Core.BeControlsEx
{
  public static class BeTreeGridEx
  {
    public static BeTreeGrid WithIndefiniteProgress(this BeTreeGrid tree, Lifetime lifetime, [CanBeNull] IDataProvider<bool> inProgress)
    {
      // Without a provider, the grid is returned unchanged and gets no progress indicator.
      if (inProgress == null) return tree;
      
      IndefiniteProgress progress = BeControls.GetIndefiniteProgress();
      tree.Progress.Value = progress;
      
      // Keeps the indicator's InProgress value in step with the provider until the lifetime ends.
      FlowIntoRd.BindToRd<bool, bool>(inProgress, lifetime, progress.InProgress);
      
      return tree;
    }
  }
}
