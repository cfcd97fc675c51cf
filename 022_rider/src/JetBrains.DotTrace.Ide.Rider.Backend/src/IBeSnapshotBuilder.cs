/*
 * Exposes a single BeControl through the read-only Data property.
 */
using JetBrains.Rider.Model.UIAutomation;

namespace JetBrains.DotTrace.Ide.Rider
{
  public interface IBeSnapshotBuilder
  {
    BeControl Data { get; }
  }
}
