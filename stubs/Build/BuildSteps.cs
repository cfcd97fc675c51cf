// Stand-in for the JetBrains build system: build steps, the subplatforms of the source tree and their packaging records.
// BuildStepRunner plays the build's part: it calls each [BuildStep] with the inputs it asks for and gathers what it gives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;

namespace JetBrains.Build
{
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class BuildStepAttribute : Attribute { }

  public static class BuildStepRunner
  {
    public static List<object> Run(Assembly assembly, params object[] inputs)
    {
      var artifacts = new List<object>();
      var steps = assembly.GetTypes()
        .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
        .Where(method => method.IsDefined(typeof(BuildStepAttribute)));
      foreach (var step in steps)
      {
        var parameters = step.GetParameters();
        var arguments = parameters.Select(p => p.IsOut ? null : inputs.FirstOrDefault(p.ParameterType.IsInstanceOfType)).ToArray();
        if (parameters.Any(p => !p.IsOut && arguments[p.Position] == null)) continue;
        var result = step.Invoke(null, arguments);
        if (result is Task task) result = task.GetType().GetProperty("Result")?.GetValue(task);
        foreach (var output in parameters.Where(p => p.IsOut).Select(p => arguments[p.Position]).Prepend(result))
        {
          if (output is IEnumerable many) artifacts.AddRange(many.Cast<object>());
          else if (output != null) artifacts.Add(output);
        }
      }
      return artifacts;
    }
  }
}

namespace JetBrains.Application.BuildScript.Solution
{
  public sealed class SubplatformName : IEquatable<SubplatformName>
  {
    public SubplatformName(RelativePath relativePath) { RelativePath = relativePath; }

    public RelativePath RelativePath { get; }

    public bool Equals(SubplatformName other) => other != null && RelativePath.Equals(other.RelativePath);
    public override bool Equals(object obj) => Equals(obj as SubplatformName);
    public override int GetHashCode() => RelativePath.GetHashCode();
    public override string ToString() => RelativePath.ToString();
  }

  /// <summary>The subplatforms found by the build, each with the names of its assemblies.</summary>
  public abstract class AllAssemblies
  {
    private readonly IDictionary<SubplatformName, string[]> myAssemblies;

    protected AllAssemblies(IDictionary<SubplatformName, string[]> assemblies) { myAssemblies = assemblies; }

    public bool Has(SubplatformName subplatform) => myAssemblies.ContainsKey(subplatform);

    public SubplatformName TryGetSubplatformOfAssembly(string assemblyName) =>
      myAssemblies.Where(pair => pair.Value.Contains(assemblyName, StringComparer.OrdinalIgnoreCase)).Select(pair => pair.Key).FirstOrDefault();
  }

  /// <summary>The subplatforms of the product's own source tree.</summary>
  public sealed class AllAssembliesOnSources : AllAssemblies
  {
    public AllAssembliesOnSources(IDictionary<SubplatformName, string[]> assemblies) : base(assemblies) { }
  }

  /// <summary>The subplatforms of the sources and of every package they reference.</summary>
  public sealed class AllAssembliesOnEverything : AllAssemblies
  {
    public AllAssembliesOnEverything(IDictionary<SubplatformName, string[]> assemblies) : base(assemblies) { }
  }
}

namespace JetBrains.Application.BuildScript.Compile
{
  public class JetSubplatformSpec
  {
    public string ComplementedProductName { get; set; }
  }

  public class JetPackageMetadata
  {
    public JetSubplatformSpec Spec { get; set; }
  }
}

namespace JetBrains.Application.BuildScript.PackageSpecification
{
  /// <summary>Packaging record of a subplatform: the package built from it and its metadata.</summary>
  public sealed class SubplatformComponentForPackagingFast
  {
    public SubplatformComponentForPackagingFast(SubplatformName subplatformName, JetPackageMetadata metadata)
    {
      SubplatformName = subplatformName;
      Metadata = metadata;
    }

    public SubplatformName SubplatformName { get; }
    public JetPackageMetadata Metadata { get; }
  }
}

namespace JetBrains.Application.Build.Validation
{
  public abstract class ZonesValidationResult
  {
    /// <summary>Exempts the package that holds an assembly from the zoning validation.</summary>
    public sealed class PackageZoningInvalid : ZonesValidationResult
    {
      private PackageZoningInvalid(SubplatformName package) { Package = package; }

      public SubplatformName Package { get; }

      /// <returns>null when no subplatform holds the assembly</returns>
      public static PackageZoningInvalid CreateForPackageOfAssembly(Assembly assembly, AllAssembliesOnEverything allAssemblies)
      {
        var package = allAssemblies.TryGetSubplatformOfAssembly(assembly.GetName().Name);
        return package == null ? null : new PackageZoningInvalid(package);
      }
    }

    /// <summary>Exempts the assemblies that use a zone's types from declaring that they require it.</summary>
    public sealed class SuppressMissingRequirementValidation : ZonesValidationResult
    {
      private SuppressMissingRequirementValidation(Type zone) { Zone = zone; }

      public Type Zone { get; }

      public static SuppressMissingRequirementValidation Create<TZone>() => new SuppressMissingRequirementValidation(typeof(TZone));
    }
  }
}

namespace JetBrains.Application.BuildScript
{
  /// <summary>The folder the product is built in.</summary>
  public sealed class ProductHomeDirArtifact
  {
    public ProductHomeDirArtifact(FileSystemPath productHomeDir) { ProductHomeDir = productHomeDir; }

    public FileSystemPath ProductHomeDir { get; }
  }
}

namespace JetBrains.Application.BuildScript.DepsJson
{
  /// <summary>Asks for a .deps.json to be generated for the host assembly of a subplatform.</summary>
  public sealed class DepsJsonFile
  {
    public string Host { get; set; }
    public SubplatformName Subplatform { get; set; }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript
{
  /// <summary>Asks for a file to be copied into the output of a subplatform.</summary>
  public sealed class CopyFileToOutputRequest
  {
    public CopyFileToOutputRequest(JetBrains.Util.Storage.ImmutableFileItem file, SubplatformName subplatform)
    {
      File = file;
      Subplatform = subplatform;
    }

    public JetBrains.Util.Storage.ImmutableFileItem File { get; }
    public SubplatformName Subplatform { get; }
  }
}
