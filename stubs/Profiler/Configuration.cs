// Stand-in for the dotTrace profiler's configuration model (JetBrains.Profiler.Configuration, JetBrains.Profiler.Windows.*):
// what to start or attach to (the argument), how to measure (the info), the core's options and the host to profile on,
// written to and read from the profiler's XML: an element per part, named after it, whose `type` attribute names the
// class and whose child elements hold its values.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using JetBrains.Application;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.Configuration.Info;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.Options;

namespace JetBrains.Profiler.Configuration.Info
{
  /// <summary>How to measure: <see cref="Windows.Info.PerformanceInfo"/> or <see cref="Windows.Info.TimelineInfo"/>.</summary>
  public interface IInfo { }
}

namespace JetBrains.Profiler.Configuration.Argument
{
  /// <summary>What to profile: an application to start, or a process to attach to.</summary>
  public interface IArgument { }
}

namespace JetBrains.Profiler.Configuration.Options
{
  public enum ReprofileDisableReason { None, UnitTest }
}

namespace JetBrains.Profiler.Configuration
{
  public interface IHostParameters { }

  public class ProfileConfiguration
  {
    public IArgument Argument { get; set; }
    public IInfo Info { get; set; }
    public CoreOptions CoreOptions { get; set; }
    public IHostParameters HostParameters { get; set; }

    public ProfileConfiguration Clone() => (ProfileConfiguration) MemberwiseClone();

    public bool IsAttach() => Argument is Windows.Argument.AttachArgument;

    /// <summary>Whether the application is a web one (on IIS or IIS Express).</summary>
    public bool IsWeb() => Argument is Windows.Argument.IISArgument || Argument is Windows.Argument.IISExpressArgument;

    /// <summary>The configuration to start elevated: on this machine the profiler runs as the user who starts it.</summary>
    public ProfileConfiguration PerformElevation() => this;
  }

  /// <summary>Creates the configuration's parts by the class names that the XML gives.</summary>
  public interface IHostXmlResurrector
  {
    /// <exception cref="FactoryNotFoundException">no class of that name</exception>
    object Create(string typeName);
  }

  public class FactoryNotFoundException : Exception
  {
    public FactoryNotFoundException(string typeName) : base("No factory for configuration type " + typeName) { }
  }

  /// <summary>The configuration classes of the profiler, found by name.</summary>
  [ShellComponent]
  public class HostXmlResurrector : IHostXmlResurrector
  {
    public object Create(string typeName)
    {
      var type = typeof(ProfileConfiguration).Assembly.GetTypes()
        .FirstOrDefault(t => t.Name == typeName && t.Namespace?.StartsWith("JetBrains.Profiler.") == true && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
      if (type == null) throw new FactoryNotFoundException(typeName);
      return Activator.CreateInstance(type);
    }
  }

  public static class HostXmlUtil
  {
    private const string TypeAttribute = "type";

    public static XmlDocument ToXmlDocument(object configuration)
    {
      var document = new XmlDocument();
      document.AppendChild(Write(document, "Configuration", configuration));
      return document;
    }

    public static string ToXmlString(object configuration) => configuration == null ? null : ToXmlDocument(configuration).OuterXml;

    public static ProfileConfiguration CreateProfileConfiguration(string xml, IHostXmlResurrector resurrector)
    {
      var document = new XmlDocument();
      document.LoadXml(xml);
      var configuration = new ProfileConfiguration();
      Read(document.DocumentElement, configuration, resurrector);
      return configuration;
    }

    private static XmlElement Write(XmlDocument document, string name, object value)
    {
      var element = document.CreateElement(name);
      element.SetAttribute(TypeAttribute, value.GetType().Name);
      foreach (var property in Properties(value.GetType()))
      {
        var propertyValue = property.GetValue(value);
        if (propertyValue == null) continue;
        if (IsSimple(property.PropertyType))
          element.AppendChild(document.CreateElement(property.Name)).InnerText = Convert.ToString(propertyValue, CultureInfo.InvariantCulture);
        else if (propertyValue is Array items)
        {
          var list = element.AppendChild(document.CreateElement(property.Name));
          foreach (var item in items) list.AppendChild(Write(document, "Item", item));
        }
        else
          element.AppendChild(Write(document, property.Name, propertyValue));
      }
      return element;
    }

    private static void Read(XmlElement element, object target, IHostXmlResurrector resurrector)
    {
      foreach (var property in Properties(target.GetType()))
      {
        if (!(element[property.Name] is XmlElement child)) continue;
        var type = property.PropertyType;
        if (IsSimple(type))
        {
          property.SetValue(target, type.IsEnum ? Enum.Parse(type, child.InnerText) : type == typeof(Version) ? Version.Parse(child.InnerText) :
            Convert.ChangeType(child.InnerText, type, CultureInfo.InvariantCulture));
          continue;
        }
        if (type.IsArray)
        {
          var items = child.ChildNodes.OfType<XmlElement>().ToList();
          var array = Array.CreateInstance(type.GetElementType(), items.Count);
          for (var i = 0; i < items.Count; i++)
          {
            var item = resurrector.Create(items[i].GetAttribute(TypeAttribute));
            Read(items[i], item, resurrector);
            array.SetValue(item, i);
          }
          property.SetValue(target, array);
          continue;
        }
        var value = resurrector.Create(child.GetAttribute(TypeAttribute));
        Read(child, value, resurrector);
        property.SetValue(target, value);
      }
    }

    private static PropertyInfo[] Properties(Type type) =>
      type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray();

    private static bool IsSimple(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Version);
  }
}

namespace JetBrains.Profiler.Windows.Info
{
  using JetBrains.Profiler.Configuration.Info;

  /// <summary>The measure kinds under the names of the configuration files of each profiler version.</summary>
  public enum MeasureType
  {
    Sampling = 0, SAMPLING = Sampling, Scope = Sampling, Wall = Sampling,
    Tracing = 1, TRACING = Tracing, Time = Tracing,
    InstLineByLine = 2, LINE = InstLineByLine, LinesTime = InstLineByLine,
  }

  /// <summary>The meters of time or memory under the names of the configuration files of each profiler version.</summary>
  public enum MeterKind
  {
    None = 0, Precise = None,
    PC = 1, WallTime = PC,
    TT = 2, CpuTime = TT,
    TSC = 3, CpuCycleCount = TSC, LIKE_AMD64_WITH_ASYNC_STACKWALK = TSC,
    VTune = 4,
    TotalAllocatedMemory = 5,
  }

}

namespace JetBrains.Profiler
{
  /// <summary>The kind of profiling: performance (sampling, tracing, line-by-line) or timeline.</summary>
  public enum ProfilingType { Performance = 0, Timeline = 1 }
}

namespace JetBrains.Profiler.Windows
{
  using JetBrains.Profiler.Windows.Info;

  public static class MeasureTypeEx
  {
    public static string UiRepresentation(this MeasureType measureType)
    {
      switch (measureType)
      {
        case MeasureType.Sampling: return "Sampling";
        case MeasureType.Tracing: return "Tracing";
        default: return "Line-by-line";
      }
    }
  }
}

namespace JetBrains.Profiler.Windows.Info
{
  using JetBrains.Profiler.Configuration.Info;

  public class PerformanceInfo : IInfo
  {
    public MeasureType MeasureType { get; set; }
    public MeterKind MeterKind { get; set; }
    public bool EnableTpl { get; set; } = true;
    public bool StartImmediately { get; set; } = true;
    public bool EnableJitInlining { get; set; } = true;
    public bool PrecisionMode { get; set; }
    public bool UseStackWalkAsyncOnUnixBeforeNetCore31 { get; set; }
  }

  public class TimelineInfo : IInfo
  {
    public bool EnableTpl { get; set; } = true;
    public bool StartImmediately { get; set; } = true;
    public bool EnableNativeAllocations { get; set; }
    public bool EnableDebugOutput { get; set; } = true;
    public bool ProfileNative { get; set; }
    public bool LoadPdb { get; set; }
  }
}

namespace JetBrains.Profiler.Windows.Options
{
  /// <summary>Who starts and stops measuring: the user, or the profiled program through the profiling API.</summary>
  public enum ControlKind { User, ProfilingApi }

  /// <summary>An environment variable the profiled program is started with.</summary>
  public class KeyValueItem
  {
    public string Key { get; set; }
    public string Value { get; set; }
  }

  public class CoreOptions
  {
    public ControlKind ControlKind { get; set; }
    public CoreLogMask CoreLogMask { get; set; }
    public KeyValueItem[] AdditionalEnvironmentVariables { get; set; }
  }
}

namespace JetBrains.Profiler.Windows.HostParameters
{
  using JetBrains.Profiler.Configuration;

  public class LocalHostParameters : IHostParameters { }

  /// <summary>A remote agent's host, at `net.tcp://host:port/RemoteAgent`.</summary>
  public class RemoteHostParameters : IHostParameters
  {
    public string Url { get; set; }
  }
}

namespace JetBrains.Profiler.Windows.Argument
{
  using JetBrains.Profiler.Configuration.Argument;

  /// <summary>An application to start, with its arguments, in its working directory.</summary>
  public abstract class StartArgument : IArgument
  {
    public string FileName { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
    public bool ProfileChildProcesses { get; set; }
    public ClrEngine ClrEngine { get; set; }
    public bool CreateNoWindow { get; set; }
    public bool UseExternalConsole { get; set; }
  }

  /// <summary>The runtime an application runs on.</summary>
  public enum ClrEngine { Net, Core, Mono, NetStandard }

  public class StandaloneArgument : StartArgument { }

  /// <summary>A .NET Core application, run by the dotnet given (a .dll), maybe opening a browser at the start.</summary>
  public class CoreClrArgument : StartArgument
  {
    public string DotNetExecutable { get; set; }
    public bool RunBrowser { get; set; }
    public string RunBrowserArgument { get; set; }
  }

  public class MonoArgument : StartArgument
  {
    public string MonoRuntimePath { get; set; }
  }

  public class UnityArgument : StartArgument
  {
    public string MonoRuntimePath { get; set; }
  }

  public class AttachArgument : IArgument
  {
    public int ProcessId { get; set; }
    public string DisplayName { get; set; }
    public JetBrains.Profiler.Host.RuntimeType RuntimeType { get; set; }
    public Version RuntimeVersion { get; set; }
  }

  public class EverythingArgument : IArgument { }
  public class IISArgument : IArgument { }
  public class SilverlightArgument : IArgument { }

  public enum IISExpressLaunchType { Site, ApplicationPath }

  public class IISExpressArgument : IArgument
  {
    public IISExpressLaunchType LaunchType { get; set; }
    public string Site { get; set; }
    public string ApplicationPath { get; set; }
  }

  public class MetroArgument : IArgument
  {
    public string DisplayName { get; set; }
    public string PackageFullName { get; set; }
    public string AppUserModelId { get; set; }
  }

  public class WcfHostArgument : IArgument
  {
    public string LibraryPath { get; set; }
  }

  public class WindowsServiceArgument : IArgument
  {
    public string DisplayServiceName { get; set; }
  }
}

namespace JetBrains.Profiler.Windows.Argument.Utils
{
  using System.Collections.Generic;
  using JetBrains.Profiler.Configuration.Argument;

  /// <summary>IIS Express runs: its command line read back into the site's application path and configuration.</summary>
  public static class IISConfigurationBuilderUtil
  {
    /// <summary>The browser's argument: the URL to open.</summary>
    public static string GetBrowserArgument(string url) => url;

    /// <summary>Reads `/path:` (the application's folder) and `/config:` (the applicationhost.config IIS Express runs the
    /// site with) from IIS Express's command line; null for one that is missing.</summary>
    public static void ParseCommandLine_IISExpress(string arguments, out string applicationPath, out string workerPath)
    {
      var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (System.Text.RegularExpressions.Match option in System.Text.RegularExpressions.Regex.Matches(arguments ?? "", "/(\\w+):(\"[^\"]*\"|\\S+)"))
        options[option.Groups[1].Value] = option.Groups[2].Value.Trim('"');
      options.TryGetValue("path", out applicationPath);
      options.TryGetValue("config", out workerPath);
    }

    public static IArgument MakeIISExpressArgument(string exePath, string applicationPath, string workerPath, string url, bool runBrowser) =>
      new IISExpressArgument { LaunchType = applicationPath != null ? IISExpressLaunchType.ApplicationPath : IISExpressLaunchType.Site, ApplicationPath = applicationPath, Site = url };
  }
}

namespace JetBrains.Profiler.Windows.Argument.Presenter
{
  /// <summary>The names the profiler's UI gives the options of an application to start.</summary>
  public static class StandaloneArgumentPresenter
  {
    public static string GetProfileChildProcessesName() => "Profile child processes";
  }
}

namespace JetBrains.Profiler.Windows.Info.Presenter
{
  using JetBrains.Profiler.Windows.Info;

  /// <summary>The names the profiler's UI gives the options of measuring.</summary>
  public static class PerformanceInfoPresenter
  {
    public static string GetEnableJitInliningName() => "Enable inlining";
    public static string GetPrecisionModeName() => "High accuracy";
    public static string GetStartImmediatelyName() => "Collect profiling data from start";

    public static string GetMeterKindName(MeterKind kind)
    {
      switch (kind)
      {
        case MeterKind.WallTime: return "Wall time (performance counter)";
        case MeterKind.CpuTime: return "Thread time";
        case MeterKind.CpuCycleCount: return "Wall time (CPU instruction)";
        default: return kind.ToString();
      }
    }
  }

  public static class TimelineInfoPresenter
  {
    public static string GetProfileNativeName() => "Collect native allocations' call stacks";
    public static string GetLoadPdbName() => "Load native symbols";
    public static string GetEnableTplName() => "Analyze async calls";
    public static string GetEnableDebugOutputName() => "Collect debug output";
    public static string GetEnableNativeAllocationsName() => "Collect native allocations";
  }
}
