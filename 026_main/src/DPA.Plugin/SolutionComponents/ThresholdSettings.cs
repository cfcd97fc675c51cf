/*
 * Keeps application-wide size thresholds per issue type as a live dictionary. Every IssueType
 * value gets an entry: the stored value if one exists, otherwise the default table, otherwise 0.
 * Changes to the thresholds entry are grouped for one second before a rebuild. SetThreshold stores
 * only values that differ from the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Implementation.Util;
using DPA.Plugin.Model;
using DPA.Plugin.Settings;
using JetBrains;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.Util;

namespace DPA.Plugin.SolutionComponents;

[SolutionComponent]
public class ThresholdSettings : IThresholdSettings
{
    private const int FallbackThreshold = 0;
    /// <summary>
    /// Defaults are in bytes: Closure and Loh are 50 MB and TopSoh is 100 MB, and any type missing
    /// here falls back to 0.
    /// </summary>
    private static readonly Dictionary<IssueType, long> ourDefaultThresholds = new()
    {
        {IssueType.Closure, SizeConverter.MBToBytes(50)},
        {IssueType.TopSoh, SizeConverter.MBToBytes(100)},
        {IssueType.Loh, SizeConverter.MBToBytes(50)},
    };

    private readonly IDataController<IReadOnlyDictionary<IssueType, long>> myController;
    private readonly IContextBoundSettingsStoreLive myBoundSettings;

    public ThresholdSettings(Lifetime lifetime, ISettingsStore settingsStore, IShellLocks shellLocks)
    {
        myController = DataProviders.Create<IReadOnlyDictionary<IssueType, long>>(null);
        myBoundSettings = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
        var thresholds = settingsStore.Schema.GetIndexedEntry(DpaSettings.ThresholdsExpr);
        // Groups bursts of settings changes, so several edits within a second cause one rebuild
        // rather than one rebuild per edit.
        var updateProvider = 
            shellLocks.GroupingEvents.CreateEvent(lifetime, "DpaThresholdsUpdatedGrouping", TimeSpan.FromSeconds(1),
                Rgc.Invariant, UpdateThresholds);
        myBoundSettings.Changed.Advise(lifetime, args =>
        {
            if (args.ChangedEntries.Contains(thresholds))
            {
                updateProvider.Incoming.Fire();
            }
        });
        // Fills the controller before Sink and DataProvider are exposed, so readers never see its
        // initial null.
        UpdateThresholds();
        // Sink is derived from the same controller that DataProvider exposes.
        Sink = myController.ToSink(lifetime);
        DataProvider = myController;
    }

    public IDataSink<IReadOnlyDictionary<IssueType, long>> Sink { get; }
    public IDataProvider<IReadOnlyDictionary<IssueType, long>> DataProvider { get; }

    private void UpdateThresholds()
    {
        var store = myBoundSettings.GetKey<DpaSettings>(SettingsOptimization.OptimizeDefault);
        var result = EnumEx.GetValues<IssueType>().ToDictionary(issueType => issueType,
            issueType => store.Thresholds.Get(issueType, GetDefaultThreshold(issueType)));
        myController.Value = result;
    }

    private static long GetDefaultThreshold(IssueType issueType)
    {
        return ourDefaultThresholds.GetValueSafe(issueType, FallbackThreshold);
    }

    public void SetThreshold(IssueType type, long valueInBytes)
    {
        // Storing the default removes the entry instead, so settings hold only overrides. For
        // example, SetThreshold(Loh, 50 MB) removes Loh's entry, and UpdateThresholds still yields
        // 50 MB from the default table.
        if (valueInBytes != GetDefaultThreshold(type))
            myBoundSettings.SetIndexedValue(DpaSettings.ThresholdsExpr, type, valueInBytes);
        else
            myBoundSettings.RemoveIndexedValue(DpaSettings.ThresholdsExpr, type);
    }
}
