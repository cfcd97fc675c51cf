/*
 * Declares the settings block for profiling configurations, plus the built-in templates and
 * defaults it falls back on. Only a few things are persisted: configurations the user touched,
 * order indices that changed, removed defaults and per-runtime selections. The static Default maps
 * supply everything else. Templates feed CreateConfigurationFromTemplate, and its results are
 * serialized into DefaultConfigurations. The static fields must keep their declaration order,
 * because each default map reads the fields above it during type initialization and would find
 * them null if moved above them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Info;
using JetBrains.Profiler.Configuration.Resources.Configurations.ThemedIcons;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Rider.Model;
using JetBrains.UI.Icons;
using JetBrains.Util;
using static JetBrains.Profiler.Configuration.Resources.Configurations.ThemedIcons.ConfigurationsThemedIcons;

namespace JetBrains.Profiler.Configurations
{
  [SettingsKey(typeof(CommonSettings), "Profiling Configurations")]
  public class ConfigurationsStore
  {
    /// <summary>
    /// Each value is a configuration string in the format written by
    /// ConfigurationConverter.Serialize, keyed by configuration id.
    /// </summary>
    [SettingsIndexedEntry("Configurations touched or created by user")]
    public IIndexedEntry<Guid, string> Configurations;

    [SettingsIndexedEntry("Configuration order indices that are different from default ones")]
    public IIndexedEntry<Guid, int> ConfigurationsOrdering;

    [SettingsIndexedEntry("Set of removed default configurations")]
    public IIndexedEntry<Guid, bool> RemovedDefaultConfigurations;

    [SettingsIndexedEntry("Map of selected configurations for start profile action")]
    public IIndexedEntry<Runtime, Guid> SelectedProfileConfigurationId;

    [SettingsIndexedEntry("Map of selected configurations for attach profile action")]
    public IIndexedEntry<Runtime, Guid> SelectedAttachConfigurationId;

    private const string SamplingGuid = "770F9402-ABB1-4DDD-A7B6-85FC4C0F4E9E";
    private const string ExperimentalSamplingGuid = "E480FF80-CAB3-464C-976D-EED82F8970AC";
    private const string MonoTimelineGuid = "A05C7CE7-E5DE-4156-BE0A-37A49BB0D48F";
    private const string UnityTimelineGuid = "B9E401EF-23DA-4AB1-97E6-B512765AF8D1";

    /// <summary>
    /// These expressions are passed to settings calls such as SetIndexedValue and
    /// RemoveIndexedValue, for example through SelectedConfigurations.Build, to pick which indexed
    /// entry they change.
    /// </summary>
    public static readonly Expression<Func<ConfigurationsStore, IIndexedEntry<Guid, string>>> ConfigurationsExpr =
      pc => pc.Configurations;

    public static readonly Expression<Func<ConfigurationsStore, IIndexedEntry<Guid, int>>>
      ConfigurationsOrderingExpr =
        pc => pc.ConfigurationsOrdering;

    public static readonly Expression<Func<ConfigurationsStore, IIndexedEntry<Guid, bool>>>
      RemovedDefaultConfigurationsExpr =
        pc => pc.RemovedDefaultConfigurations;

    public static readonly Expression<Func<ConfigurationsStore, IIndexedEntry<Runtime, Guid>>>
      SelectedProfileConfigurationIdExpr =
        pc => pc.SelectedProfileConfigurationId;

    public static readonly Expression<Func<ConfigurationsStore, IIndexedEntry<Runtime, Guid>>>
      SelectedAttachConfigurationIdExpr =
        pc => pc.SelectedAttachConfigurationId;

    /// <summary>
    /// Builds a fresh configuration from a template. The template's InfoBuilder runs once per call,
    /// so each entry gets its own info object. The argument, core options and host parameters start
    /// as new standalone, local defaults. The caller chooses the configuration id, and
    /// DefaultConfigurations passes the template id itself.
    /// </summary>
    public static ConfigurationEntry CreateConfigurationFromTemplate(TemplateEntry t, Guid configurationGuid)
    {
      var profileConfiguration = new ProfileConfiguration
      {
        Info = t.InfoBuilder(),
        Argument = new StandaloneArgument(),
        CoreOptions = new CoreOptions(),
        HostParameters = new LocalHostParameters()
      };

      return new ConfigurationEntry(t.Id.Id, configurationGuid, t.Name, profileConfiguration);
    }

    #region Templates

    /// <summary>
    /// Templates listed here get no built-in default configuration.
    /// </summary>
    private static readonly HashSet<Guid> ourTemplatesWithoutDefaultConfigurations = new HashSet<Guid>()
    {
      new Guid(ExperimentalSamplingGuid)
    };

    /// <summary>
    /// Two pairs share the display names Sampling and Tracing but differ in id and node type, and
    /// the second of each uses the async stack-walk MeterKind. Ids must be unique, since
    /// DefaultConfigurations keys on them.
    /// </summary>
    public static List<TemplateEntry> Templates = new List<TemplateEntry>
    {
      new TemplateEntry(SamplingGuid, "Sampling", ProfileSampling.Id, typeof(Sampling), () => new PerformanceInfo
      {
        MeasureType = MeasureType.SAMPLING
      }),
      new TemplateEntry("2704F639-7A6D-4DC0-8931-351A3F933333", "Sampling", ProfileSampling.Id, typeof(SamplingLinux), () => new PerformanceInfo
      {
        MeasureType = MeasureType.SAMPLING, MeterKind = MeterKind.LIKE_AMD64_WITH_ASYNC_STACKWALK
      }),
      new TemplateEntry(ExperimentalSamplingGuid, "Sampling (.NET Core 3.0 and earlier)", ProfileSamplingNet3.Id,
        typeof(SamplingLinuxExperimental), () => new PerformanceInfo
        {
          MeasureType = MeasureType.SAMPLING,
          MeterKind = MeterKind.LIKE_AMD64_WITH_ASYNC_STACKWALK,
          UseStackWalkAsyncOnUnixBeforeNetCore31 = true
        }),
      new TemplateEntry("D60DD726-46AB-4804-A161-E74B649DF024", "Tracing", ProfileTracing.Id, typeof(Tracing), () => new PerformanceInfo
      {
        MeasureType = MeasureType.TRACING
      }),
      new TemplateEntry("9BEED0A0-4B7B-4B40-9BB8-C56F30BD8561", "Tracing", ProfileTracing.Id, typeof(TracingLinux), () => new PerformanceInfo
      {
        MeasureType = MeasureType.TRACING, MeterKind = MeterKind.LIKE_AMD64_WITH_ASYNC_STACKWALK
      }),
      new TemplateEntry("B1B41636-C7CB-4F93-8EDC-47F6755E6702", "Line-by-line", ProfileLineByLine.Id, typeof(LineByLine), () => new PerformanceInfo
      {
        MeasureType = MeasureType.LINE
      }),
      new TemplateEntry("0B184518-A231-4D7F-A90D-DAC092205D2B", "Timeline", ProfileTimeline.Id, typeof(Timeline), () => new TimelineInfo()),
      new TemplateEntry(MonoTimelineGuid, "Timeline (Mono)", ConfigurationsThemedIcons.MonoTimeline.Id, typeof(MonoTimeline), () => new TimelineInfo()),
      new TemplateEntry(UnityTimelineGuid, "Timeline (Unity)", ConfigurationsThemedIcons.UnityTimeline.Id, typeof(UnityTimeline), () => new TimelineInfo())
    };

    /// <summary>
    /// Eight of the nine templates pass the filter. Each becomes a configuration whose id equals
    /// its template id, serialized to a string, so the Sampling guid names both the template and
    /// its default configuration.
    /// </summary>
    public static readonly Dictionary<Guid, string> DefaultConfigurations = Templates.Where((TemplateEntry t) =>
        !ourTemplatesWithoutDefaultConfigurations.Contains(t.Id.Id))
      .Select(t => CreateConfigurationFromTemplate(t, t.Id.Id))
      .ToDictionary(e => e.ConfigurationId.Id, ConfigurationConverter.Serialize);

    /// <summary>
    /// Select(Pair.Of) pairs each key with its position, so the eight defaults get indices 0 to 7
    /// in the key order of DefaultConfigurations.
    /// </summary>
    public static readonly Dictionary<Guid, int> DefaultConfigurationsOrdering = DefaultConfigurations.Keys
      .Select(Pair.Of)
      .ToDictionary(p => p.First, p => p.Second);

    /// <summary>
    /// A runtime missing from this map has no default, and SelectedConfigurations.Get returns null
    /// for it until something is stored.
    /// </summary>
    public static readonly Dictionary<Runtime, Guid> DefaultSelectedProfileConfigurationId =
      new Dictionary<Runtime, Guid>()
      {
        {Runtime.DotNetFramework, Guid.Parse(SamplingGuid)},
        {Runtime.DotNetCore, Guid.Parse(SamplingGuid)},
        {Runtime.Mono, Guid.Parse(MonoTimelineGuid)},
        {Runtime.Unity, Guid.Parse(UnityTimelineGuid)},
        {Runtime.Node, Guid.Parse(SamplingGuid)},
      };

    /// <summary>
    /// Only Node has a default for attaching.
    /// </summary>
    public static readonly Dictionary<Runtime, Guid> DefaultSelectedAttachConfigurationId =
      new Dictionary<Runtime, Guid>() {{Runtime.Node, Guid.Parse(SamplingGuid)}};

    #endregion
  }
}
