/*
 * Declares a settings key with a namespace-flattening flag defaulting to false and an int-indexed
 * list of excluded target framework strings.
 */
using System.Reflection;
using JetBrains.Application.Settings;

namespace JetBrains.velriRo.Interactive.Core.PresentationState.Model
{
  [SettingsKey(typeof(Missing), "SnapshotPresentation")]
  public class SnapshotPresentationSettings
  {
    [SettingsEntry(false, "FlattenNamespaces")]
    public readonly bool FlattenNamespaces;

    [SettingsIndexedEntry("ExcludedTargetFrameworks")]
    public readonly IIndexedEntry<int, string> ExcludedTargetFrameworks;
  }
}
