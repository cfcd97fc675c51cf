/*
 * Settings key under the environment settings with one flag, true by default, for showing the
 * document coverage indicator.
 */
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;

namespace JetBrains.velriRo.Ide.Core.DocumentSummary.Model.Interface
{
  [SettingsKey(typeof(EnvironmentSettings), "Document Coverage Indicator")]
  public class DocumentSummarySettings
  {
    [SettingsEntry(true, "ShowDocumentCoverageIndicator")]
    public readonly bool ShowDocumentCoverageIndicator;
  }
}
