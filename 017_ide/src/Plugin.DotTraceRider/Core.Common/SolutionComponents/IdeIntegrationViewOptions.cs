/*
 * A settings key with one flag, FilterSnapshotsBySolution, which is true by default.
 */
using System.Reflection;
using JetBrains.Application.Settings;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents
{
  [SettingsKey(typeof(Missing), "dotTrace IDE integration view settings")]
  public class IdeIntegrationViewOptions
  {
    [SettingsEntry(true, "Show only the snapshots of the current solution")]
    public bool FilterSnapshotsBySolution;
  }
}
