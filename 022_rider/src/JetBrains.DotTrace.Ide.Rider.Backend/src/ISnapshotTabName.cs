/*
 * Hands an implementer the current title and a callback through which to set a replacement.
 */
using System;

namespace JetBrains.DotTrace.Ide.Rider
{
  public interface ISnapshotTabName
  {
    void AlterTitle(string currentTitle, Action<string> modifyTitle);
  }
}
