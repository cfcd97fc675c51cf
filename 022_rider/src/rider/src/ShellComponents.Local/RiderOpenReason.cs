/*
 * Gives IdeOpenReason a fixed reason string, "r", through the Reason override.
 */
using JetBrains.Application;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class RiderOpenReason : IdeOpenReason
  {
    public override string Reason => "r";
  }
}
