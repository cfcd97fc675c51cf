using System;
using System.Linq;
using JetBrains.Application.Settings;
using JetBrains.Collections;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configurations;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Rider.Model;
using Xunit;

namespace Tests.DotTrace
{
  public class ConfigurationsTests
  {
    [Fact]
    public void TheCatalogueTellsWhichProfilingTypesEachOsActionAndRuntimeHave()
    {
      var windowsRun = Os.Windows.GetActionRoot(ProfilingAction.Run);
      // On Windows, Run offers line-by-line only for .NET Core and the Mono timeline only for
      // Mono.
      Assert.Equal(new[] { Runtime.DotNetCore }, Requests.GetRuntimes(windowsRun, typeof(LineByLine)));
      Assert.Equal(new[] { Runtime.Mono }, Requests.GetRuntimes(windowsRun, typeof(MonoTimeline)));
      Assert.Equal(new[] { Runtime.DotNetCore }, Requests.GetRuntimes(Os.Linux.GetActionRoot(ProfilingAction.Attach), typeof(SamplingLinuxExperimental)));
      // macOS has no Tracing for Run, yet a TracingLinux node exists under its OS root.
      Assert.Empty(Requests.GetRuntimes(Os.MacOs.GetActionRoot(ProfilingAction.Run), typeof(Tracing)));
      Assert.NotNull(Os.MacOs.GetOsRoot().FirstNodeOfType(typeof(TracingLinux)));

      // every option node binds to a property of the configuration part it names
      foreach (var node in Requests.GetRoot().TraverseTree(n => n.Children).OfType<ValueNodeBase>())
      foreach (var (type, name) in node.BindTo.Select(b => (b.Key, b.Value)).Concat(node.PropertyBindings?.Values ?? Enumerable.Empty<(Type, string)>()))
        Assert.True(type.GetProperty(name) != null, $"{node.GetType().Name} binds to {type.Name}.{name}");
    }

    [Fact]
    public void AConfigurationFromEachTemplateSurvivesTheSettingsString()
    {
      // Adding or removing a template changes this count.
      Assert.Equal(9, Templates.All.Count());
      foreach (var template in Templates.All)
      {
        var entry = ConfigurationsStore.CreateConfigurationFromTemplate(template, Guid.NewGuid());
        ((StandaloneArgument) entry.Configuration.Argument).FileName = "/apps/App.dll";
        // A round trip: the entry goes to the settings string and is read back with the
        // resurrector.
        var back = new ConfigurationConverter(new HostXmlResurrector()).From(ConfigurationConverter.Serialize(entry));

        Assert.Equal(template.Id, back.TemplateId);
        Assert.Equal(entry.ConfigurationId, back.ConfigurationId);
        Assert.Equal(template.Name, back.Name.Value);
        Assert.Equal("/apps/App.dll", ((StandaloneArgument) back.Configuration.Argument).FileName);
        // The whole configuration is compared through its XML, not just the fields checked above.
        Assert.Equal(HostXmlUtil.ToXmlString(entry.Configuration), HostXmlUtil.ToXmlString(back.Configuration));
      }
      var linux = Templates.First(new TemplateId(Guid.Parse("2704F639-7A6D-4DC0-8931-351A3F933333")));
      Assert.Equal(MeterKind.LIKE_AMD64_WITH_ASYNC_STACKWALK, ((PerformanceInfo) linux.InfoBuilder()).MeterKind);
      // A settings string is two GUIDs, a name and the configuration XML, joined by "~|~". An Info
      // type with no factory throws.
      Assert.Throws<FactoryNotFoundException>(() => ConfigurationConverter.Deserialize(
        $"{Guid.NewGuid()}~|~{Guid.NewGuid()}~|~x~|~<Configuration><Info type=\"NoSuchInfo\" /></Configuration>", new HostXmlResurrector()));
    }

    [Fact]
    public void TheSelectedConfigurationOfARuntimeFallsBackToItsDefault()
    {
      using var host = new DotTraceHost();
      var settings = host.Get<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide);
      var selected = SelectedConfigurations.Build(settings, null, ConfigurationsStore.SelectedProfileConfigurationIdExpr,
        settings.GetKey<ConfigurationsStore>(SettingsOptimization.OptimizeDefault).SelectedProfileConfigurationId,
        ConfigurationsStore.DefaultSelectedProfileConfigurationId);
      var sampling = new ConfigurationId(Guid.Parse("770F9402-ABB1-4DDD-A7B6-85FC4C0F4E9E"));
      var mine = new ConfigurationId(Guid.NewGuid());

      // With nothing stored, each runtime but Undefined gets the default configuration.
      Assert.Equal(sampling, selected.Get(Runtime.DotNetCore));
      Assert.Null(selected.Get(Runtime.Undefined));
      selected.Set(Runtime.DotNetCore, mine);
      Assert.Equal(mine, selected.Get(Runtime.DotNetCore));
      // Setting one runtime leaves the others at the default.
      Assert.Equal(sampling, selected.Get(Runtime.DotNetFramework));
      // Setting a runtime back to the default removes its stored value, leaving no indexed
      // entries.
      selected.Set(Runtime.DotNetCore, sampling);
      Assert.Empty(settings.EnumIndexedValues(ConfigurationsStore.SelectedProfileConfigurationIdExpr));
      Assert.Equal(sampling, selected.Get(Runtime.DotNetCore));
    }
  }
}
