/*
 * Reads a profiling session index document and turns the Session element's attributes and children
 * into values: the session id, timings, artefact paths and details, realtime data paths, profiling
 * options, application kind and options, host type and name, and module paths. The constructor
 * finds the Session element once, and every extractor queries from that node. Queries that start
 * with "/Session" resolve from the document root instead of the stored node. When an element is
 * absent, most extractors return a default instead of throwing: DateTime.MinValue, an empty
 * string, FileSystemPath.Empty, a null option or ApplicationOptions.Empty. Application options are
 * built by finding the application kind first and then reading that kind's layout under
 * Configuration/Argument into display, discriminant and other option lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class SessionXmlParser
  {
    /// <summary>
    /// The Session element found by the constructor; every relative query in the class runs against
    /// it.
    /// </summary>
    private readonly XmlNode mySessionStart;

    public SessionXmlParser([NotNull] XmlNode document)
    {
      // The lookup is relative, so the argument must be the parent of Session, normally the
      // XmlDocument itself; passing the Session element gives null here unless it has a nested
      // Session child, and the constructor then throws.
      mySessionStart = document.SelectSingleNode("Session");
      if (mySessionStart == null)
        throw new ApplicationException("Session description file has illegal format (no tag SESSION discovered)");
    }

    /// <summary>
    /// Extracts session GUID.
    /// </summary>
    /// <returns>Session GUID or null if no GUDI was found in the session file.</returns>
    public Guid? ExtractId()
    {
      // The absolute path resolves from the document root whatever the context node is; a missing
      // Id attribute leaves signatureStr null, TryParse fails on it and the method returns null.
      var sessionSignatureXml = mySessionStart.SelectSingleNode("/Session");
      var signatureStr = sessionSignatureXml?.Attributes?["Id"]?.Value;
      if (!Guid.TryParse(signatureStr, out var result))
        return null;

      return result;
    }

    /// <summary>
    /// True only when the named artefact has an IsRecentSnapshotConverted child whose text parses
    /// as true; a missing child gives null and so false, and an unknown snapshot name throws from
    /// ExtractSnapshotNode.
    /// </summary>
    public bool ExtractIsRecentSnapshotConverted(string snapshotName) =>
      bool.TryParse(ExtractSnapshotNode(snapshotName, "IsRecentSnapshotConverted"), out var result) && result;

    /// <summary>
    /// Extracts session time: Start and End.
    /// </summary>
    public Tuple<DateTime, DateTime> ExtractSessionTiming()
    {
      // With no SessionTiming element, ParseTimings leaves both values at DateTime.MinValue.
      ParseTimings(mySessionStart.SelectSingleNode("SessionTiming"), out var start, out var end);
      return new Tuple<DateTime, DateTime>(start, end);
    }

    [NotNull]
    public IEnumerable<FileSystemPath> ExtractArtifactPaths([NotNull] FileSystemPath sessionFolder)
    {
      // This is an iterator method, so the null check and all XML reads run only when enumeration
      // starts, not at call time.
      if (sessionFolder == null)
        throw new ArgumentNullException(nameof(sessionFolder));
      // Artefacts without a Name child are skipped; each name is taken as relative to the session
      // folder.
      foreach (var artifact in mySessionStart.SelectElements("Artefact"))
      {
        var nameNode = artifact.SelectSingleElement("Name");
        if (nameNode != null)
          yield return sessionFolder.Combine(nameNode.InnerText);
      }
    }

    /// <summary>
    /// Extracts session <see cref="FileSystemPath">artifact paths</see> and their timings.
    /// </summary>
    /// <param name="sessionFolder">Session folder.</param>
    [NotNull]
    public IEnumerable<Artefact> ExtractArtifacts(
      [NotNull] FileSystemPath sessionFolder,
      [CanBeNull]SessionData parentSession)
    {
      // Unlike ExtractArtifactPaths this is not an iterator, so a null folder throws at call time
      // and the whole list is built at once.
      if (sessionFolder == null)
        throw new ArgumentNullException(nameof(sessionFolder));
      var artefacts = mySessionStart.SelectElements("Artefact");
      var result = new List<Artefact>();
      foreach (var artifact in artefacts)
      {
        var nameNode = artifact.SelectSingleElement("Name");
        if (nameNode != null)
        {
          // A missing Timing element gives MinValue for start and end, and a missing Annotation,
          // ProcessName or CommandLine becomes an empty string.
          var timingNode = artifact.SelectSingleElement("Timing");
          var annoNode = artifact.SelectSingleElement("Annotation");
          var snapshotAnnotationValue = annoNode?.InnerText ?? string.Empty;

          var processNameNode = artifact.SelectSingleElement("ProcessName");
          var processNameValue = processNameNode?.InnerText ?? string.Empty;
          var commandLineNode = artifact.SelectSingleElement("CommandLine");
          var commandLineValue = commandLineNode?.InnerText ?? string.Empty;

          ParseTimings(timingNode, out var start, out var end);
          var commandPath = sessionFolder.Combine(nameNode.InnerText);
          // parentSession may be null and is handed to each Artefact as it is.
          var artefact = new Artefact(
            parentSession,
            commandPath,
            processNameValue,
            commandLineValue,
            start,
            end,
            snapshotAnnotationValue);
          result.Add(artefact);
        }
      }
      return result;
    }

    public IEnumerable<SnapshotAnnotation> GetSnapshotsAnnotations()
    {
      var artefacts = mySessionStart.SelectElements("Artefact");
      // Select is lazy, so the artefact nodes are re-read each time the result is enumerated.
      return artefacts.Select(artifact =>
      {
        var nameNode = artifact.SelectSingleElement("Name");
        var annoNode = artifact.SelectSingleElement("Annotation");
        var snapshotAnnotationValue = annoNode?.InnerText ?? string.Empty;
        return new SnapshotAnnotation { Name = nameNode.InnerText, Annotation = snapshotAnnotationValue };
      });
    }

    /// <summary>
    /// Extracts path for realtime performance session data.
    /// </summary>
    public FileSystemPath ExtractRealtimeDataPath([NotNull] FileSystemPath sessionFolder)
    {
      if (sessionFolder == null)
        throw new ArgumentNullException(nameof(sessionFolder));
      // When SessionPerformanceData is absent the result is FileSystemPath.Empty, not null, so
      // callers test for Empty.
      var node = mySessionStart.SelectSingleElement("SessionPerformanceData");
      if (node != null)
        return sessionFolder.Combine(node.InnerText);
      return FileSystemPath.Empty;
    }

    /// <summary>
    /// Extracts path for realtime snapshots data file. 
    /// </summary>
    public FileSystemPath ExtractRealtimeSnapshotsDataPath([NotNull] FileSystemPath sessionFolder)
    {
      if (sessionFolder == null)
        throw new ArgumentNullException(nameof(sessionFolder));
      var node = mySessionStart.SelectSingleElement("SessionRealtimeSnapshotsData");
      if (node != null)
        return sessionFolder.Combine(node.InnerText);
      return FileSystemPath.Empty;
    }

    /// <summary>
    /// Extracts profiler options.
    /// </summary>
    public ProfilingOptions ExtractProfilerOptions()
    {
      // Callers get the constructor defaults of ProfilingOptions when Info or its type attribute
      // is missing.
      var result = new ProfilingOptions();

      var info = mySessionStart.SelectSingleNode("/Session/Configuration/Info");
      if (info == null || info.Attributes == null)
        return result;

      var profilingType = info.Attributes["type"];
      if (profilingType == null)
        return result;

      try
      {
        // Any type other than PerformanceInfo becomes Timeline, but only TimelineInfo reads the
        // timeline flags below, so an unknown type keeps their defaults.
        result.ProfilingType = profilingType.Value == "PerformanceInfo"
          ? ProfilingType.Performance
          : ProfilingType.Timeline;
        if (profilingType.Value == "PerformanceInfo")
        {
          // The child elements are named after the enum types, so renaming MeasureType or
          // MeterKind changes the tag that is looked up.
          var measureTypeName = typeof (MeasureType).Name;
          var meterKindName = typeof (MeterKind).Name;

          var measureType = info.SelectSingleNode(measureTypeName);
          var meterKind = info.SelectSingleNode(meterKindName);
          // Absent elements default to Wall and Precise; if ToEnum gives no value, reading .Value
          // throws and the catch below handles it.
          result.MeasureType = measureType != null
            ? measureType.InnerText.ToEnum<MeasureType>().Value
            : MeasureType.Wall;
          result.MeterKind = meterKind != null ? meterKind.InnerText.ToEnum<MeterKind>().Value : MeterKind.Precise;

          var enableInlining = info.SelectSingleNode("EnableJitInlining");
          // The "== null ||" form defaults a flag to true when its element is absent, while "!=
          // null &&" defaults it to false; bool.Parse throws on any text other than true or false.
          result.EnableInlining = enableInlining == null || bool.Parse(enableInlining.InnerText);

          var highAccuracy = info.SelectSingleNode("PrecisionMode");
          result.HighAccuracy = highAccuracy != null && bool.Parse(highAccuracy.InnerText);
        }
        else if (profilingType.Value == "TimelineInfo")
        {
          var nativeProfilingNode = info.SelectSingleNode("ProfileNative");
          // Native profiling and native allocations default to off, while TPL and debug output
          // default to on.
          result.EnableNativeProfile = nativeProfilingNode != null && bool.Parse(nativeProfilingNode.InnerText);

          var nativeAllocationsNode = info.SelectSingleNode("EnableNativeAllocations");
          result.EnableNativeAllocations = nativeAllocationsNode != null && bool.Parse(nativeAllocationsNode.InnerText);

          var tplNode = info.SelectSingleNode("EnableTpl");
          result.EnableTpl = tplNode == null || bool.Parse(tplNode.InnerText);

          var debugOutput = info.SelectSingleNode("EnableDebugOutput");
          result.EnableDebugOutput = debugOutput == null || bool.Parse(debugOutput.InnerText);
        }

        // StartImmediately is read for every profiling type and defaults to true.
        var startImmediately = info.SelectSingleNode("StartImmediately");
        result.StartImmediately = startImmediately == null || bool.Parse(startImmediately.InnerText);
      }
      catch (Exception ex)
      {
        // A parse failure is logged and the partly filled result is still returned: fields set
        // before the failing element keep their parsed values, and the rest, StartImmediately
        // included, keep their constructor defaults.
        Logger.LogException(ex);
      }

      return result;
    }

    public ApplicationKind ExtractApplicationKind()
    {
      // Unit-test detection takes precedence over the Argument element's type.
      if (IsUnitTests())
        return ApplicationKind.UnitTests;

      var mainConfiguration = mySessionStart.SelectSingleNode("/Session/Configuration/Argument");
      if (mainConfiguration == null || mainConfiguration.Attributes == null)
        return ApplicationKind.AnyProcess;
      // The type attribute names the argument's configuration class, and GuessKind maps that name
      // to a kind.
      return ApplicationKinds.GuessKind(mainConfiguration.Attributes["type"].InnerText);
    }

    public HostType ExtractHostType()
    {
      var hostType = mySessionStart.SelectSingleNode("/Session/Configuration/HostParameters");
      // Only a type of exactly RemoteHostParameters means remote; an absent element or attribute,
      // or any other value, means local.
      if (hostType?.Attributes?["type"] == null)
        return HostType.Local;
      if (hostType.Attributes["type"].InnerText == "RemoteHostParameters")
        return HostType.Remote;
      return HostType.Local;
    }

    /// <summary>
    /// A relative lookup from Session; the result is null when Configuration is missing or is not
    /// an element.
    /// </summary>
    public XmlElement ExtractConfiguration() => mySessionStart.SelectSingleNode("Configuration") as XmlElement;

    public string ExtractArguments() =>
      mySessionStart.SelectSingleNode("/Session/Configuration/Argument/Arguments")?.InnerText ?? string.Empty;
    
    public string ExtractHostName()
    {
      // GetElementsByTagName searches every descendant of Configuration, and only the first Url
      // found is used.
      var hostNames = ExtractConfiguration().GetElementsByTagName("Url");
      return hostNames.Count > 0 && !string.IsNullOrEmpty(hostNames[0].InnerText)
        ? ExtractHostNameFromAddress(hostNames[0].InnerText)
        : string.Empty;
    }

    /// <summary>
    /// Matched case-insensitively at the start of the address and stripped for display.
    /// </summary>
    public const string NetProtocolPrefix = "net.tcp://";
    public const string RemoteAgentSuffix = "/RemoteAgent";
    // Receives url like net.tcp://127.0.0.1:34127/RemoteAgent or 127.0.0.1:34127/RemoteAgent
    // Returns representation of string for displaying it in the ui
    private static string ExtractHostNameFromAddress(string hostAddress)
    {
      if(string.IsNullOrEmpty(hostAddress))
        return hostAddress;

      var trimmedHostAddress = hostAddress;
      if (trimmedHostAddress.StartsWith(NetProtocolPrefix, true, CultureInfo.InvariantCulture))
        trimmedHostAddress = trimmedHostAddress.Substring(NetProtocolPrefix.Length);
      if (trimmedHostAddress.EndsWith(RemoteAgentSuffix, true, CultureInfo.InvariantCulture))
        trimmedHostAddress = trimmedHostAddress.Substring(0, trimmedHostAddress.Length - RemoteAgentSuffix.Length);

      // An address with no colon left is returned as it is after trimming.
      var i = trimmedHostAddress.LastIndexOf(':');
      if (i != -1)
        trimmedHostAddress = trimmedHostAddress.Substring(0, i);

      return trimmedHostAddress;
    }

    public IEnumerable<FileSystemPath> LazyExtractModulePaths()
    {
      // The query expression is deferred, so the Module nodes are read again on each enumeration,
      // giving one path per Module child in document order.
      var modulesNode = mySessionStart.SelectSingleNode("Modules");
      var nodes = modulesNode?.SelectNodes("Module");
      if (nodes == null)
        return Enumerable.Empty<FileSystemPath>();

      return from XmlNode node in nodes
             select node.InnerText
             into s
             select FileSystemPath.TryParse(s);
    }

    private string ExtractSnapshotNode(string snapshotName, string nodeName)
    {
      // Throws when no artefact matches the name; returns null when the artefact exists but lacks
      // the requested child element.
      var node = GetSnapshotNode(snapshotName);
      if (node == null)
        throw new ApplicationException($"Artefact with name {snapshotName} was not found in session index.");
      var result = node.SelectSingleNode(nodeName) as XmlElement;
      return result?.InnerText;
    }

    /// <summary>
    /// Returns the first /Session/Artefact that has any Name child whose text equals snapshotName
    /// exactly, using ordinal and case-sensitive comparison.
    /// </summary>
    private XmlNode GetSnapshotNode(string snapshotName) =>
      mySessionStart.SelectNodes("/Session/Artefact")?
        .Cast<XmlNode>()
        .FirstOrDefault(node => node.SelectNodes("Name")?.Cast<XmlNode>().Any(name => name.InnerText == snapshotName) == true);

    private bool IsUnitTests()
    {
      // A session counts as unit tests only when ReprofileDisableReason parses to UnitTest; a
      // missing or unparsable reason gives false.
      var reprofilingInfo = mySessionStart.SelectSingleNode("/Session/Configuration/HostOptions/ReprofileDisableReason");
      if (reprofilingInfo == null)
        return false;
      var disableReason = reprofilingInfo.InnerText.ToEnum<ReprofileDisableReason>();
      return disableReason != null && disableReason.Value == ReprofileDisableReason.UnitTest;
    }

    public ApplicationOptions ExtractApplicationOptions()
    {
      // The kind picks which layout of the Argument element is read; UnitTests and any kind not
      // listed yield ApplicationOptions.Empty.
      var kind = ExtractApplicationKind();
      var mainConfiguration = mySessionStart.SelectSingleNode("/Session/Configuration/Argument");
      switch (kind)
      {
        case ApplicationKind.StandaloneApp:
          return ExtractStandaloneOptions(mainConfiguration);
        case ApplicationKind.CoreClr:
          return ExtractCoreClrOptions(mainConfiguration);
        case ApplicationKind.IISServer:
          return ExtractIISOptions(mainConfiguration);
        case ApplicationKind.WcfLibrary:
          return ExtractWcfOptions(mainConfiguration);
        case ApplicationKind.IISExpressApp:
          return ExtractIisExpressOptions(mainConfiguration);
        case ApplicationKind.WindowsService:
          return ExtractWindowsServiceOptions(mainConfiguration);
        case ApplicationKind.MetroApp:
          return ExtractMetroOptions(mainConfiguration);
        case ApplicationKind.Attach:
          // Attach also gets the Session node, so a session-level ProcessName takes priority over
          // the argument's DisplayName.
          return ExtractAttachOptions(mySessionStart, mainConfiguration);
        case ApplicationKind.AnyProcess:
          return ExtractEverythingModeOptions(mainConfiguration);
        case ApplicationKind.UnitTests:
          return ApplicationOptions.Empty;
        case ApplicationKind.Mono:
          return ExtractMonoOptions(mainConfiguration);
        // Unity sessions share the Mono layout.
        case ApplicationKind.Unity:
          return ExtractMonoOptions(mainConfiguration);
      }
      return ApplicationOptions.Empty;
    }

    private static ApplicationOptions ExtractStandaloneOptions(XmlNode appOptionsXml)
    {
      // The FileName option is both the display item and the only discriminant; each option here
      // may be null when its element is absent or blank.
      var discriminator = TryFindOption(appOptionsXml, "FileName", "Path");
      var arguments = TryFindOption(appOptionsXml, "Arguments", "Arguments");
      var workingDir = TryFindOption(appOptionsXml, "WorkingDirectory", "Working Directory");
      var children = TryFindOption(appOptionsXml, "ProfileChildProcesses", "Profile Child Processes");

      var excluding = TryFindScopeOption(appOptionsXml, "Excluding");
      children = CombineTwoOptionsIfPresent(excluding, children);

      return new ApplicationOptions(
        discriminator,
        new[] {discriminator},
        new[] {arguments, workingDir, children});
    }

    /// <summary>
    /// Reads the same elements as the standalone layout, working directory included.
    /// </summary>
    private static ApplicationOptions ExtractMonoOptions(XmlNode appOptionsXml)
    {
      var discriminator = TryFindOption(appOptionsXml, "FileName", "Path");
      var arguments = TryFindOption(appOptionsXml, "Arguments", "Arguments");
      var workingDir = TryFindOption(appOptionsXml, "WorkingDirectory", "Working Directory");
      var children = TryFindOption(appOptionsXml, "ProfileChildProcesses", "Profile Child Processes");

      var excluding = TryFindScopeOption(appOptionsXml, "Excluding");
      children = CombineTwoOptionsIfPresent(excluding, children);

      return new ApplicationOptions(
        discriminator,
        new[] {discriminator},
        new[] {arguments, workingDir, children});
    }

    /// <summary>
    /// When a scope filter exists and the children value starts with "true", the children option is
    /// replaced by a "Profile child processes: True, excluding" option whose value is the filter
    /// list. For example, children "True" with filters "a.exe, b.exe" gives that label with the
    /// value "a.exe, b.exe". Otherwise children is returned unchanged, including null.
    /// </summary>
    private static Option CombineTwoOptionsIfPresent(Option scope, Option children)
    {
      if (scope != null
        && children != null
        && children.Value.StartsWith("true", StringComparison.CurrentCultureIgnoreCase))
      {
        children = new Option("Profile child processes: True, excluding", scope.Value);
      }
      return children;
    }

    private static ApplicationOptions ExtractEverythingModeOptions(XmlNode appOptionsXml)
    {
      const string optName = "Profile only specified .Net processes";
      var otherOptions = EmptyList<Option>.Instance.ToArray();
      // The display item is always a fixed "Scope Filtering" option with an empty value, and there
      // are no discriminants; the other options hold the scope filter only when process filter
      // items exist.
      var scopeOption = TryFindScopeOption(appOptionsXml, optName);
      return new ApplicationOptions(
        new Option("Scope Filtering", string.Empty),
        otherOptions,
        scopeOption != null
          ? new List<Option> { scopeOption }.ToArray()
          : otherOptions);
    }

    private static ApplicationOptions ExtractAttachOptions(XmlNode sessionXml, XmlNode appOptionsXml)
    {
      // Uses ProcessName from the session first, then DisplayName from the argument; if neither
      // exists, the process id becomes the display item and discriminant.
      var discriminator = TryFindOption(sessionXml, "ProcessName", "Process Name") ??
        TryFindOption(appOptionsXml, "DisplayName", "Process Name");
      var processId = TryFindOption(appOptionsXml, "ProcessId", "Process ID");
      var runtimeVersion = TryFindOption(appOptionsXml, "RuntimeVersion", "Runtime Version");

      return discriminator != null
               ? new ApplicationOptions(
                 discriminator,
                 new List<Option> {discriminator},
                 new List<Option> {runtimeVersion})
               : new ApplicationOptions(
                 processId,
                 new[] {processId},
                 new List<Option> {runtimeVersion});
    }

    private static ApplicationOptions ExtractMetroOptions(XmlNode appOptionsXml)
    {
      // DisplayName's presence marks the older layout, which discriminates by DisplayName;
      // otherwise AppUserModelId is used, while the display item is always looked up as
      // DisplayName.
      var existsOldModel = appOptionsXml.SelectSingleNode("DisplayName") != null;
      var mainDiscriminatorId = existsOldModel
        ? new Tuple<string, string>("DisplayName", "Name")
        : new Tuple<string, string>("AppUserModelId", "App User Model Id");

      return ExtractArgumentOptions(
        appOptionsXml,
        new Tuple<string, string>("DisplayName", "Name"),
        new[] {mainDiscriminatorId},
        EmptyList<Tuple<string, string>>.Instance);
    }

    private static ApplicationOptions ExtractWindowsServiceOptions(XmlNode appOptionsXml)
    {
      // The short DisplayServiceName is shown, and the full ServiceName serves as the
      // discriminant.
      return ExtractArgumentOptions(
        appOptionsXml,
        new Tuple<string, string>("DisplayServiceName", "Service name"),
        new[]
        {
          new Tuple<string, string>("ServiceName", "Full Service Name")
        },
        new[]
        {
          new Tuple<string, string>("Arguments", "Arguments"),
          new Tuple<string, string>("StartDependentServices", "Start dependent services")
        });
    }

    private static ApplicationOptions ExtractIisExpressOptions(XmlNode appOptionsXml)
    {
      var applicationType = new Tuple<string, string>("ApplicationPath", "Application path");
      var result = ExtractArgumentOptions(
        appOptionsXml,
        applicationType,
        new[] {applicationType},
        new[]
        {
          new Tuple<string, string>("IISExpress", "Server"),
          new Tuple<string, string>("RunBrowserArgument/Url", "Url"),
          new Tuple<string, string>("RunBrowserArgument/DisplayBrowser", "Browser")
        });
      // An empty discriminant list means ApplicationPath was absent or blank, so the Site-based
      // layout is read instead, adding ConfigPath; paths such as RunBrowserArgument/Url are XPath
      // child steps.
      if (result.Discriminants.Any())
      {
        return result;
      }
      // Legacy version
      var siteType = new Tuple<string, string>("Site", "Site");
      var finalResult = ExtractArgumentOptions(
        appOptionsXml,
        siteType,
        new[] { siteType },
        new[]
        {
          new Tuple<string, string>("IISExpress", "Server"),
          new Tuple<string, string>("ConfigPath", "Config path"),
          new Tuple<string, string>("RunBrowserArgument/Url", "Url"),
          new Tuple<string, string>("RunBrowserArgument/DisplayBrowser", "Browser")
        });
      return finalResult;
    }

    private static ApplicationOptions ExtractWcfOptions(XmlNode appOptionsXml)
    {
      var applicationType = new Tuple<string, string>("LibraryPath", "Library path");
      return ExtractArgumentOptions(
        appOptionsXml,
        applicationType,
        new[] {applicationType},
        new[]
        {
          new Tuple<string, string>("ClientArguments", "Client arguments"),
          new Tuple<string, string>("ClientPath", "Client path"),
          new Tuple<string, string>("ConfigPath", "Config path"),
          new Tuple<string, string>("WcfHost", "WCF host")
        });
    }

    private static ApplicationOptions ExtractCoreClrOptions(XmlNode appOptionsXml)
    {
      var discriminator = TryFindOption(appOptionsXml, "FileName", "Path");
      var arguments = TryFindOption(appOptionsXml, "Arguments", "Arguments");
      var children = TryFindOption(appOptionsXml, "ProfileChildProcesses", "Profile Child Processes");

      var excluding = TryFindScopeOption(appOptionsXml, "Excluding");
      children = CombineTwoOptionsIfPresent(excluding, children);

      return new ApplicationOptions(
        discriminator,
        new[] { discriminator },
        new[] { arguments, children });
    }

    private static ApplicationOptions ExtractIISOptions(XmlNode appOptionsXml)
    {
      // Empty names make TryFindOption return null, so IIS options have a null display item and no
      // discriminants, and only the browser options can be filled.
      var applicationType = new Tuple<string, string>("", "");
      return ExtractArgumentOptions(
        appOptionsXml,
        applicationType,
        new[] {applicationType},
        new[]
        {
          new Tuple<string, string>("RunBrowserArgument/Url", "Url"),
          new Tuple<string, string>("RunBrowserArgument/DisplayBrowser", "Browser")
        });
    }

    private static void ParseTimings([CanBeNull] XmlNode timing, out DateTime startDateTime, out DateTime endDateTime)
    {
      // Both values start at MinValue, and each attribute is parsed on its own, so a node with
      // only StartTime leaves the end time at MinValue.
      startDateTime = endDateTime = DateTime.MinValue;
      if (timing?.Attributes == null)
        return;
      var start = timing.Attributes["StartTime"];
      var end = timing.Attributes["EndTime"];
      if (start != null)
        startDateTime = DateTimeUtil.StringToDate(start.InnerText);
      if (end != null)
        endDateTime = DateTimeUtil.StringToDate(end.InnerText);
    }

    private static ApplicationOptions ExtractArgumentOptions(
      XmlNode appOptionsXml,
      Tuple<string, string> displayOption,
      IEnumerable<Tuple<string, string>> discrOptionsIds,
      IEnumerable<Tuple<string, string>> otherOptionsIds)
    {
      // Each tuple pairs an XPath relative to appOptionsXml with a display label; the display item
      // may be null, but absent options are left out of both lists.
      var displayItem = TryFindOption(appOptionsXml, displayOption.Item1, displayOption.Item2);

      var discrOptsList = new List<Option>();
      discrOptionsIds.ForEach(
        id =>
          {
            var opt = TryFindOption(appOptionsXml, id.Item1, id.Item2);
            if (opt != null)
              discrOptsList.Add(opt);
          });

      var otherOptsList = new List<Option>();
      otherOptionsIds.ForEach(
        id =>
          {
            var opt = TryFindOption(appOptionsXml, id.Item1, id.Item2);
            if (opt != null)
              otherOptsList.Add(opt);
          });

      return new ApplicationOptions(displayItem, discrOptsList, otherOptsList);
    }

    [CanBeNull]
    private static Option TryFindOption(XmlNode root, string optionName, string optionRepresentationName)
    {
      // Blank names return null without running a query.
      if (optionName.IsNullOrWhitespace())
        return null;
      var node = root.SelectSingleNode(optionName);
      // Whitespace-only text counts as absent, and a found option keeps the raw, untrimmed text.
      return node != null && !node.InnerText.IsNullOrWhitespace()
               ? new Option(optionRepresentationName, node.InnerText)
               : null;
    }

    [CanBeNull]
    private static Option TryFindScopeOption(XmlNode root, string tagName)
    {
      // Filters come from Scope/ProcessFilters/Item; tagName only labels the resulting option.
      var scope = root.SelectSingleNode("Scope")?.SelectSingleNode("ProcessFilters");
      var nodes = scope?.SelectNodes("Item");
      if (nodes != null && nodes.Count > 0)
      {
        var outVal = string.Empty;
        // A ", " separator follows every item except the last once some text has built up, so
        // leading empty filters are dropped: items "", "a", "b" give "a, b".
        for (int nameNodeIndex = 0; nameNodeIndex < nodes.Count; nameNodeIndex++)
        {
          var n = nodes[nameNodeIndex].SelectSingleNode("ProcessNameFilter");
          var data = n?.InnerText;
          if (!data.IsNullOrEmpty())
            outVal += data;
          if (nameNodeIndex != nodes.Count - 1 && outVal.Length > 0)
            outVal += ", ";
        }

        // An option is returned even when every filter is empty, with the value ""; the result is
        // null only when no Item elements exist.
        return new Option(tagName, outVal);
      }

      return null;
    }
  }
}
