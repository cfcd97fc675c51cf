/*
 * Registers an empty IIdeIndicator implementation as a shell component, with no members of its
 * own.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  using JetBrains.Application;
  using JetBrains.Common.Util.Shell.ViewerHelpers;

  [ShellComponent]
  public class IdeIndicator : IIdeIndicator
  {
  }
}
