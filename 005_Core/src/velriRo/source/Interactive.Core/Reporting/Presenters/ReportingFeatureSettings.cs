/*
 * Settings key holding one nullable entry, which the report build strategy reads and writes to
 * remember the last export directory.
 */
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Settings;

namespace JetBrains.velriRo.Interactive.Core.Reporting.Presenters
{
    [SettingsKey(typeof(Missing), "Reporting feature settings")]
    public class ReportingFeatureSettings
    {
        [SettingsEntry("", "InitialDirectory")]
        [CanBeNull] public readonly string InitialDirectory;
    }
}
