// Stand-in for the JetBrains build system's launchers: a launcher is the launcher program with the product's resources
// stuffed into it (its company, name, version, identity and the command line it runs), one per processor architecture.
// Resources are appended as a zip (entries Resources/#10/#<id>), the way the managed launcher reads them off Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Storage;

namespace JetBrains.Application.BuildScript
{
  /// <summary>The product's version, as the build defines it: that of the program that runs.</summary>
  public static class GlobalDefines
  {
    private static Version Version => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);

    public static JetSemanticVersion SemanticVersion => JetSemanticVersion.Parse($"{Version.Major}.{Version.Minor}.{Math.Max(Version.Build, 0)}");
    public static string FullMarketingVersionStringWithoutSpaces => $"{Version.Major}.{Version.Minor}";
  }
}

namespace JetBrains.Application.BuildScript.Application
{
  public sealed class ProductNameAndVersionArtifact
  {
    public ProductNameAndVersionArtifact(string companyName, string companyNameLegal, string productName, JetSemanticVersion version)
    {
      CompanyName = companyName;
      ProductName = productName;
      Version = version;
    }

    public string CompanyName { get; }
    public string ProductName { get; }
    public JetSemanticVersion Version { get; }
  }
}

namespace JetBrains.Application.BuildScript.Compile
{
  /// <summary>A file the build packs into a subplatform's package, as it is.</summary>
  public sealed class SubplatformFileForPackagingFast
  {
    public SubplatformFileForPackagingFast(SubplatformName subplatformName, ImmutableFileItem file)
    {
      SubplatformName = subplatformName;
      File = file;
    }

    public SubplatformName SubplatformName { get; }
    public ImmutableFileItem File { get; }
  }
}

namespace JetBrains.Application.BuildScript.Install.Launcher
{
  public enum LauncherSubsystem { Console }

  public sealed class LauncherConfig
  {
    public LauncherConfig(ProcessorArchitecture architecture, LauncherSubsystem subsystem = LauncherSubsystem.Console)
    {
      Architecture = architecture;
    }

    public ProcessorArchitecture Architecture { get; }

    /// <summary>What the launcher of this architecture adds to the product name: nothing for any CPU.</summary>
    public string GetDefaultExeFileSuffix() =>
      Architecture == ProcessorArchitecture.PROCESSOR_ARCHITECTURE_MSIL ? "" :
      Architecture == ProcessorArchitecture.PROCESSOR_ARCHITECTURE_INTEL ? ".x86" :
      Architecture == ProcessorArchitecture.PROCESSOR_ARCHITECTURE_AMD64 ? ".x64" : ".arm64";
  }

  public static class LauncherCommandLine
  {
    public enum Name { Mode, AssemblyName, ClassName, MethodName, NetVersion, NoBlockOnError, NoOutOnError }
  }

  /// <summary>The launcher's own arguments, each /Launcher::Name or /Launcher::Name:Value.</summary>
  public sealed class LauncherCommandLineBuilder
  {
    private readonly List<string> myArgs = new List<string>();

    public IReadOnlyList<string> Args => myArgs;

    public void AddArg(LauncherCommandLine.Name name) => myArgs.Add("/Launcher::" + name);
    public void AddArg(LauncherCommandLine.Name name, string value) => myArgs.Add("/Launcher::" + name + ":" + value);

    public void AddArgsForRunningManagedMethodByAssemblyName(string assemblyName, string className, string methodName)
    {
      AddArg(LauncherCommandLine.Name.Mode, "InvokeMethod");
      AddArg(LauncherCommandLine.Name.AssemblyName, assemblyName);
      AddArg(LauncherCommandLine.Name.ClassName, className);
      AddArg(LauncherCommandLine.Name.MethodName, methodName);
    }
  }

  public static class CoreImages
  {
    public const string GenericProductIcon = "GenericProductIcon";
  }

  /// <summary>Makes the launchers of the subplatforms the build has, from the launcher program it is given.</summary>
  public sealed class LauncherInstallHelper
  {
    private readonly AllAssembliesOnSources myAllAssemblies;
    private readonly FileSystemPath myLauncherExe;

    public LauncherInstallHelper(AllAssembliesOnSources allAssemblies, FileSystemPath launcherExe)
    {
      myAllAssemblies = allAssemblies;
      myLauncherExe = launcherExe;
    }

    public sealed class StuffingParams
    {
      public SubplatformName Subplatform { get; private set; }
      public LauncherConfig[] Configurations { get; private set; } = new LauncherConfig[0];
      public LauncherCommandLineBuilder CommandLine { get; private set; } = new LauncherCommandLineBuilder();
      public ProductNameAndVersionArtifact Product { get; private set; }

      public StuffingParams WithSubplatform(SubplatformName subplatform) => With(p => p.Subplatform = subplatform);
      public StuffingParams WithConfigurations(params LauncherConfig[] configurations) => With(p => p.Configurations = configurations);
      /// <summary>Shown by Windows only: the appended resources carry no icon.</summary>
      public StuffingParams WithAppIcon(string icon) => this;
      public StuffingParams WithCommandLine(LauncherCommandLineBuilder commandLine) => With(p => p.CommandLine = commandLine);
      public StuffingParams WithProduct(ProductNameAndVersionArtifact product) => With(p => p.Product = product);

      private StuffingParams With(Action<StuffingParams> change)
      {
        var copy = (StuffingParams) MemberwiseClone();
        change(copy);
        return copy;
      }
    }

    /// <summary>A launcher per configuration, named after the product, when the build has the subplatform; else none.</summary>
    public Task<IReadOnlyCollection<SubplatformFileForPackagingFast>> EmbedInSubplatformAsync(Lifetime lifetime, StuffingParams stuffing, ILogger logger)
    {
      lifetime.ThrowIfNotAlive();
      if (!myAllAssemblies.Has(stuffing.Subplatform))
      {
        logger.Warn($"No launchers of {stuffing.Product.ProductName}: the build has no subplatform {stuffing.Subplatform}");
        return Task.FromResult<IReadOnlyCollection<SubplatformFileForPackagingFast>>(new SubplatformFileForPackagingFast[0]);
      }
      var launcher = Stuff(File.ReadAllBytes(myLauncherExe.FullPath), stuffing);
      return Task.FromResult<IReadOnlyCollection<SubplatformFileForPackagingFast>>(stuffing.Configurations.Select(config =>
        new SubplatformFileForPackagingFast(stuffing.Subplatform, new ImmutableFileItem(
          (RelativePath) (stuffing.Product.ProductName + config.GetDefaultExeFileSuffix() + ".exe"), launcher))).ToList());
    }

    private static byte[] Stuff(byte[] launcher, StuffingParams stuffing)
    {
      var product = stuffing.Product;
      var version = product.Version.Version;
      var commandLine = Encoding.Unicode.GetBytes(string.Concat(stuffing.CommandLine.Args.Select(arg => arg + "\0")));
      var resources = new Dictionary<int, byte[]>
      {
        [8767] = Encoding.Unicode.GetBytes(product.CompanyName),
        [8766] = Encoding.Unicode.GetBytes(product.ProductName),
        [8765] = Encoding.Unicode.GetBytes($"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}.{Math.Max(version.Revision, 0)}"),
        [8768] = commandLine,
      };
      using (var sha = SHA256.Create())
        resources[8770] = sha.ComputeHash(resources.Values.SelectMany(bytes => bytes).ToArray()).Take(8).ToArray();
      var exe = new MemoryStream();
      exe.Write(launcher, 0, launcher.Length);
      using (var archive = new ZipArchive(exe, ZipArchiveMode.Create, true))
        foreach (var resource in resources)
          using (var entry = archive.CreateEntry("Resources/#10/#" + resource.Key, CompressionLevel.NoCompression).Open())
            entry.Write(resource.Value, 0, resource.Value.Length);
      return exe.ToArray();
    }
  }
}
