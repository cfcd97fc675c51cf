/*
 * Maps each application kind to its icons, a display label and a short application name for the
 * UI. GetSmallIcon and GetIcon choose between a local and a remote icon variant. GetName returns a
 * fixed label per kind, and GetAppName derives the name from the application options, mostly from
 * the Display entry's value. The icon methods return null for kinds they do not list, while both
 * name methods throw ApplicationException.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.UI.Icons;
using JetBrains.Util;
using Resources = JetBrains.Profiler.ProfilingSessions.Resources;

namespace JetBrains.Profiler.ProfilingSessions.Util
{
  public static class ApplicationKindHelper
  {
    /// <summary>
    /// Returns the small icon for a kind, and isRemote picks the Remote-prefixed variant. UnitTests
    /// and Obsolete ignore isRemote and have one icon each. Any kind without a case falls through
    /// to null, so callers must handle a missing icon.
    /// </summary>
    public static IconId GetSmallIcon(ApplicationKind applicationKind, bool isRemote)
    {
      switch (applicationKind) {
        case  ApplicationKind.AnyProcess:
          return !isRemote ? Resources.AppkindThemedIcons.AnyDotNetMin.Id : Resources.AppkindThemedIcons.RemoteAnyDotNetMin.Id;
        case  ApplicationKind.Attach:
          return !isRemote ? Resources.AppkindThemedIcons.AnyDotNetMin.Id : Resources.AppkindThemedIcons.RemoteAnyDotNetMin.Id;
        case  ApplicationKind.CoreClr:
          return !isRemote ? Resources.AppkindThemedIcons.CoreclrMin.Id : Resources.AppkindThemedIcons.RemoteCoreclrMin.Id;
        case  ApplicationKind.IISExpressApp:
          return !isRemote ? Resources.AppkindThemedIcons.IisExpressMin.Id : Resources.AppkindThemedIcons.RemoteIisExpressMin.Id;
        case  ApplicationKind.IISServer:
          return !isRemote ? Resources.AppkindThemedIcons.IisMin.Id : Resources.AppkindThemedIcons.RemoteIisMin.Id;
        case  ApplicationKind.MetroApp:
          return !isRemote ? Resources.AppkindThemedIcons.MetroMin.Id : Resources.AppkindThemedIcons.RemoteMetroMin.Id;
        case  ApplicationKind.StandaloneApp:
          return !isRemote ? Resources.AppkindThemedIcons.StandaloneMin.Id : Resources.AppkindThemedIcons.RemoteStandaloneMin.Id;
        case  ApplicationKind.WcfLibrary:
          return !isRemote ? Resources.AppkindThemedIcons.WcfMin.Id : Resources.AppkindThemedIcons.RemoteWcfMin.Id;
        case  ApplicationKind.WindowsService:
          return !isRemote ? Resources.AppkindThemedIcons.WindowsServiceMin.Id : Resources.AppkindThemedIcons.RemoteWindowsServiceMin.Id;
        case  ApplicationKind.Mono:
          return !isRemote ? Resources.AppkindThemedIcons.MonoAppMin.Id : Resources.AppkindThemedIcons.RemoteMonoAppMin.Id;
        case  ApplicationKind.Unity:
          return !isRemote ? Resources.AppkindThemedIcons.UnityAppMin.Id : Resources.AppkindThemedIcons.RemoteUnityAppMin.Id;
        case  ApplicationKind.UnitTests:
          return Resources.AppkindThemedIcons.UnitTestMin.Id;
        case ApplicationKind.Obsolete:
          return Resources.AppkindThemedIcons.ObsoleteMin.Id;
      }
      return null;
    }
    
    /// <summary>
    /// Full-size counterpart of GetSmallIcon with the same remote and null rules; here CoreClr
    /// shares the AnyDotNet icons with AnyProcess and Attach instead of having its own.
    /// </summary>
    public static IconId GetIcon(ApplicationKind applicationKind, bool isRemote)
    {
      switch (applicationKind) {
        case  ApplicationKind.AnyProcess:
          return !isRemote ? Resources.AppkindThemedIcons.AnyDotNet.Id : Resources.AppkindThemedIcons.RemoteAnyDotNet.Id;
        case  ApplicationKind.Attach:
          return !isRemote ? Resources.AppkindThemedIcons.AnyDotNet.Id : Resources.AppkindThemedIcons.RemoteAnyDotNet.Id;
        case  ApplicationKind.CoreClr:
          return !isRemote ? Resources.AppkindThemedIcons.AnyDotNet.Id : Resources.AppkindThemedIcons.RemoteAnyDotNet.Id;
  
        case  ApplicationKind.IISExpressApp:
          return !isRemote ? Resources.AppkindThemedIcons.IisExpress.Id : Resources.AppkindThemedIcons.RemoteIisExpress.Id;
        case  ApplicationKind.IISServer:
          return !isRemote ? Resources.AppkindThemedIcons.Iis.Id : Resources.AppkindThemedIcons.RemoteIis.Id;
        case  ApplicationKind.MetroApp:
          return !isRemote ? Resources.AppkindThemedIcons.MetroApp.Id : Resources.AppkindThemedIcons.RemoteMetroApp.Id;
        case  ApplicationKind.StandaloneApp:
          return !isRemote ? Resources.AppkindThemedIcons.StandaloneApp.Id : Resources.AppkindThemedIcons.RemoteStandaloneApp.Id;
        case  ApplicationKind.WcfLibrary:
          return !isRemote ? Resources.AppkindThemedIcons.WcfServiceApp.Id : Resources.AppkindThemedIcons.RemoteWcfServiceApp.Id;
        case  ApplicationKind.WindowsService:
          return !isRemote ? Resources.AppkindThemedIcons.WindowsService.Id : Resources.AppkindThemedIcons.RemoteWindowsService.Id;
        case  ApplicationKind.Mono:
          return !isRemote ? Resources.AppkindThemedIcons.MonoApp.Id : Resources.AppkindThemedIcons.RemoteMonoApp.Id;
        case  ApplicationKind.Unity:
          return !isRemote ? Resources.AppkindThemedIcons.UnityApp.Id : Resources.AppkindThemedIcons.RemoteUnityApp.Id;
        case  ApplicationKind.UnitTests:
          return Resources.AppkindThemedIcons.UnitTest.Id;
        case ApplicationKind.Obsolete:
          return Resources.AppkindThemedIcons.Obsolete.Id;
      }
      return null;
    }

    /// <summary>
    /// Gives a fixed, human-readable label per kind; unlike the icon methods, an unlisted kind
    /// throws ApplicationException rather than returning null.
    /// </summary>
    public static string GetName(ApplicationKind applicationKind)
    {
      switch (applicationKind) {
        case ApplicationKind.StandaloneApp:
          return "Standalone";
        case ApplicationKind.CoreClr:
          return ".NET Core";
        case ApplicationKind.AnyProcess:
          return ".NET process";
        case ApplicationKind.Attach:
          return "Attached process";
        case ApplicationKind.IISExpressApp:
          return "IIS Express";
        case ApplicationKind.IISServer:
          return "IIS Server";
        case ApplicationKind.MetroApp:
          return "Windows Store";
        case ApplicationKind.WcfLibrary:
          return "WCF Library";
        case ApplicationKind.WindowsService:
          return "Windows Service";
        case ApplicationKind.UnitTests:
          return "Unit tests";
        case ApplicationKind.Mono:
          return "Mono";
        case ApplicationKind.Unity:
          return "Unity";
        case ApplicationKind.Obsolete:
          return "No-longer-supported app types";
        default:
          throw new ApplicationException("Unknown app kind");
      }
    }

    /// <summary>
    /// Derives the name shown for one configured application; the kind decides which part of
    /// AppOptions is read and how it is shortened.
    /// </summary>
    public static string GetAppName(ApplicationKind applicationKind, ApplicationOptions AppOptions)
    {
      switch (applicationKind) {
        case ApplicationKind.StandaloneApp:
        case ApplicationKind.CoreClr:
        case ApplicationKind.WcfLibrary:
        case ApplicationKind.Mono:
        case ApplicationKind.Unity:
          // Path-based kinds show the file name without its directory and extension; for example,
          // a Display value of C:\apps\Tool.exe yields Tool.
          return Path.GetFileNameWithoutExtension(AppOptions.Display.Value);
        case ApplicationKind.IISExpressApp:
          // When the Display entry is named Site, its value is already a site name and is returned
          // whole. Otherwise the value is a folder path and only its last segment is used; for
          // example, C:\sites\Web1 gives Web1.
          return AppOptions.Display.Name == "Site" ? AppOptions.Display.Value : new DirectoryInfo(AppOptions.Display.Value).Name;
        case  ApplicationKind.Attach:
          // The first discriminant is taken as the attached process's executable path, and First()
          // throws InvalidOperationException when there are no discriminants. An empty parsed path
          // falls back to the Display value, which may be null.
          var executable = FileSystemPath.Parse(AppOptions.Discriminants.First().Value);
          if (!executable.IsEmpty)
            return executable.NameWithoutExtension;
          return AppOptions.Display?.Value;
        case ApplicationKind.MetroApp:
        case ApplicationKind.IISServer:
        case ApplicationKind.WindowsService:
        case ApplicationKind.AnyProcess:
          // These kinds show the Display value unchanged and yield null when Display is null.
          return AppOptions.Display?.Value;
        case ApplicationKind.UnitTests:  
          // A missing, empty or whitespace-only Display value falls back to a fixed label;
          // Obsolete below follows the same rule with its own label.
          if (!String.IsNullOrWhiteSpace(AppOptions.Display?.Value))
            return AppOptions.Display?.Value;
          return "Unit tests";
        case ApplicationKind.Obsolete:  
          if (!String.IsNullOrWhiteSpace(AppOptions.Display?.Value))
            return AppOptions.Display?.Value;
          return "Obsolete apps";    
        default:
          // Any kind without a case throws, with the kind's value in the message.
          throw new ApplicationException("Unknown application: " + applicationKind);
      }
    }
  }
}
