/*
 * Shell component that reports a fixed reason string, which derived classes can override.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  using JetBrains.Application;

  [ShellComponent]
  public class IdeOpenReason
  {
    public virtual string Reason => "u";
  }
}
