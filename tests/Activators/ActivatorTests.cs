using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Build.Validation;
using JetBrains.Application.BuildScript.PackageSpecification;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.Common.Ide.Core.DocumentsMarkup;
using JetBrains.Common.Ide.Core.SolutionComponents;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.Host;
using JetBrains.ReSharper.Host.Env;
using JetBrains.ReSharper.Host.Install;
using JetBrains.Util;
using Xunit;

namespace Tests.Activators
{
  /// <summary>
  /// Each host activates zones from the environment zone types given to its constructor, so every
  /// case below builds its own host.
  /// </summary>
  public class ActivatorTests
  {
    [Fact]
    public void HostStartedOnASolutionCreatesTheCommonIdeComponents()
    {
      using var solution = new TestSolution();
      // The host assembly runs as a program on the solution folder; its output is the only
      // evidence that these components were created and that the solution closed.
      var (exitCode, output) = ProgramRun.Run(typeof(HostEnvironment).Assembly, solution.Folder);

      Assert.Equal(0, exitCode);
      Assert.Contains("Created JetBrains.Common.Ide.Core.SolutionComponents.DocumentsMarkup.DocumentChecksumsCalculator", output);
      Assert.Contains("Created JetBrains.Common.Ide.Core.SolutionComponents.DocumentsMarkup.DocumentChecksumsCache", output);
      Assert.Contains("Closed solution", output);
    }

    [Fact]
    public void ComponentsOfAZoneAreCreatedOnlyWhenAnActivatorTurnsItOn()
    {
      // without the feature environment zone the DPA activator is out, and so is the zone it turns on
      using var solution = new TestSolution();
      var created = new List<Type>();
      // No environment zones are given. The callback records the concrete type of every component
      // created, so the absence of one can be asserted.
      using var host = new HostEnvironment(HostEnvironment.PluginAssemblies, Type.EmptyTypes, component => created.Add(component.GetType()));
      host.OpenSolution(solution.Folder);
      Assert.DoesNotContain(typeof(IDotCommonIdeZone), host.Zones.ActiveZones);
      // The list holds concrete types, so the check goes through IsAssignableFrom rather than
      // comparing with the interface.
      Assert.DoesNotContain(created, type => typeof(IDocumentChecksumsCache).IsAssignableFrom(type));

      // the dotTrace activator needs the product environment zone, the DPA one the feature environment zone
      using var featureHost = new HostEnvironment(HostEnvironment.PluginAssemblies, new[] { typeof(IRiderFeatureEnvironmentZone) });
      Assert.Contains(typeof(IDotCommonIdeZone), featureHost.Zones.ActiveZones);
      Assert.DoesNotContain(typeof(IDotTraceZone), featureHost.Zones.ActiveZones);
      Assert.NotNull(featureHost.OpenSolution(solution.Folder).GetComponent<IDocumentChecksumsCache>());

      // With no zone list the dotTrace zone is on as well.
      using var fullHost = new HostEnvironment(HostEnvironment.PluginAssemblies);
      Assert.Contains(typeof(IDotTraceZone), fullHost.Zones.ActiveZones);
    }

    [Fact]
    public void BuildStepsGiveTheArtifactsOfSubplatformsThatArePresent()
    {
      var dpa = new SubplatformName((RelativePath) "DPA/Ide/Rider");
      var dotTrace = new SubplatformName((RelativePath) "dotTrace/Ide/Rider/Activator");
      var present = new Dictionary<SubplatformName, string[]> { [dpa] = new[] { "Plugins" }, [dotTrace] = new[] { "Other" } };
      // Single throws unless exactly one plugin assembly is listed.
      var plugins = HostEnvironment.PluginAssemblies.Single();

      // Both sources get the same dictionary, so a subplatform is present on sources exactly when
      // it is present on everything.
      var artifacts = BuildStepRunner.Run(plugins, new AllAssembliesOnSources(present), new AllAssembliesOnEverything(present));
      var packaged = artifacts.OfType<SubplatformComponentForPackagingFast>().ToList();
      // Both sides are ordered by name, so the order in which the build steps emit artifacts does
      // not matter.
      Assert.Equal(new[] { dpa, dotTrace }.OrderBy(n => n.ToString()), packaged.Select(p => p.SubplatformName).OrderBy(n => n.ToString()));
      Assert.All(packaged, p => Assert.Equal("Rider", p.Metadata.Spec.ComplementedProductName));
      Assert.All(artifacts.OfType<ZonesValidationResult.PackageZoningInvalid>(), p => Assert.Equal(dpa, p.Package));
      // Together with the check above, this means exactly two zoning results, both for the DPA
      // package.
      Assert.Equal(2, artifacts.OfType<ZonesValidationResult.PackageZoningInvalid>().Count());
      var bundled = artifacts.OfType<RiderBundledProductArtifact>().ToDictionary(a => a.ProductTechnicalName);
      Assert.Equal(dpa, bundled["DpaRider"].SubplatformName);
      Assert.Equal("plugins/dpa/DotFiles", bundled["DpaRider"].DotFilesFolder.ToString());
      Assert.Equal(dotTrace, bundled["DotTraceRider"].SubplatformName);
      // This subplatform is not in the present set, yet its bundled product artifact is still
      // produced.
      Assert.Equal(new SubplatformName((RelativePath) "velriRo/Rider/Plugin"), bundled["velriRoRider"].SubplatformName);

      var absent = new Dictionary<SubplatformName, string[]>();
      // With nothing present there are no packaging artifacts and no zoning results.
      var none = BuildStepRunner.Run(plugins, new AllAssembliesOnSources(absent), new AllAssembliesOnEverything(absent));
      Assert.Empty(none.OfType<SubplatformComponentForPackagingFast>());
      Assert.Empty(none.OfType<ZonesValidationResult.PackageZoningInvalid>());
    }
  }
}
