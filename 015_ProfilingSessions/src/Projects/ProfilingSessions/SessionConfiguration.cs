/*
 * Builds a fixed description of a profiling session from a parsed session index. The constructor
 * reads the profiler options, application kind, host, application options and arguments from
 * SessionXmlParser. It then derives an identifier, a display name and a display path, and caches a
 * hash code. Equality and hashing treat Attach sessions differently from other kinds: for Attach
 * they compare only the option discriminants, so two attach configurations with the same
 * discriminants match even when their other application options differ. The extension helpers read
 * a session's configuration, artifacts and end time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Profiler.Windows;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class SessionConfiguration : IEquatable<SessionConfiguration>
  {
    private readonly int myHashCode;

    public SessionConfiguration(SessionXmlParser parser)
    {
      ProfilingOptions = parser.ExtractProfilerOptions();
      ApplicationKind = parser.ExtractApplicationKind();
      HostType = parser.ExtractHostType();
      HostName = parser.ExtractHostName();
      AppOptions = parser.ExtractApplicationOptions();

      // Only the discriminant text is lowercased; the kind name from ApplicationKinds.GetName
      // keeps its case. Each discriminant adds its name, a colon, a space and its value.
      AppIdentifier = ApplicationKinds.GetName(ApplicationKind) + AppOptions.Discriminants.AggregateString((builder, option) => builder.Append(option.Name).Append(": ").Append(option.Value)).ToLower();
      PresentableAppName = ApplicationKindHelper.GetAppName(ApplicationKind, AppOptions);
      // This runs after ApplicationKind and AppOptions are set, because GetAppPath reads both.
      PresentablePath = GetAppPath();
      Arguments = parser.ExtractArguments();
      // The hash is computed once and must match Equals: Attach hashes only the discriminants
      // list, and other kinds hash the whole AppOptions. Changing one side without the other would
      // break hashed lookups.
      myHashCode = ApplicationKind != ApplicationKind.Attach ? new EquatableList<object>(new List<object> { ApplicationKind, HostType, AppOptions, ProfilingOptions }).GetHashCode() 
                                                             : new EquatableList<object>(new List<object> { ApplicationKind, HostType, new EquatableList<Option>(AppOptions.Discriminants), ProfilingOptions }).GetHashCode();
    }

    public HostType HostType { get; }

    public string HostName { get; }

    public ApplicationKind ApplicationKind { get; }

    public ApplicationOptions AppOptions { get; }

    public string AppIdentifier { get; }

    public string PresentableAppName { get; }

    public string PresentablePath { get; }

    public string Arguments { get; }

    public ProfilingOptions ProfilingOptions { get; }

    public bool IsElevateable => HostType == HostType.Local;

    /// <summary>
    /// This is true only for local hosts whose kind is IISServer, AnyProcess or WindowsService.
    /// </summary>
    public bool NeedElevation => IsElevateable && RequireElevation(ApplicationKind);
    
    private string GetAppPath()
    {
      // A missing display option gives an empty string.
      var uiValue = AppOptions.Display?.Value ?? string.Empty;
      switch (ApplicationKind)
      {
          case ApplicationKind.StandaloneApp:
          case ApplicationKind.CoreClr:
          case ApplicationKind.WcfLibrary:
          case ApplicationKind.Mono:
          case ApplicationKind.Unity:
            // A relative value is resolved against the process's current directory.
            return System.IO.Path.GetFullPath(uiValue);
        case ApplicationKind.IISExpressApp:
          // A display option named Site holds a site name and is returned as it is; any other
          // value is treated as a folder and expanded to its full path.
          return AppOptions.Display.Name == "Site" ? uiValue : new System.IO.DirectoryInfo(uiValue).FullName;
        case ApplicationKind.Attach:
          // For attach sessions the first discriminant holds the process id; when it is empty, the
          // display value is shown instead.
          var pid = AppOptions.Discriminants.First().Value;
          return string.IsNullOrEmpty(pid) ? uiValue : pid;
        default:
          return ApplicationKindHelper.GetAppName(ApplicationKind, AppOptions);
      }
    }

    public bool Equals(SessionConfiguration other)
    {
      return
         this.ApplicationKind.Equals(other.ApplicationKind)
        && this.HostType.Equals(other.HostType)
        && ((this.ApplicationKind != ApplicationKind.Attach && this.AppOptions.Equals(other.AppOptions)) ||
            (this.ApplicationKind == ApplicationKind.Attach && this.AppOptions.Discriminants.SequenceEqual(other.AppOptions.Discriminants)))
        && this.ProfilingOptions.Equals(other.ProfilingOptions);
    }

    public override bool Equals(object obj)
    {
      var config = obj as SessionConfiguration;
      return config != null && Equals(config);
    }

    public override int GetHashCode()
    {
      return myHashCode;
    }

    private static bool RequireElevation(ApplicationKind kind)
    {
      switch (kind)
      {
        case ApplicationKind.IISServer:
        case ApplicationKind.AnyProcess:
        case ApplicationKind.WindowsService:
          return true;
      }
      return false;
    }
  }

  public static class SessionDataExtension
  {
    public static bool IsTimeline(this ISessionData session) => session.Configuration.ProfilingOptions.ProfilingType == ProfilingType.Timeline;

    public static bool IsEmpty(this ISessionData session) => session.Artifacts.Count == 0;

    public static string GetProfilingTypeString(this ISessionData session)
    {
      var options = session.Configuration.ProfilingOptions;
      // Any non-default profiling type is reported as Timeline; the default type falls back to the
      // measure type's UI text.
      if (options.ProfilingType != default(ProfilingType))
        return "Timeline";
      return options.MeasureType.UiRepresentation();
    }

    /// <summary>
    /// Sessions are grouped by the current value of their end-time property.
    /// </summary>
    public static DateTime DateTimeForGrouping(this ISessionData data) => data.EndSessionTime.Value;
  }
}
