// The application kinds' icons of the generated resources, without their images.
using JetBrains.UI.Icons;

namespace JetBrains.Profiler.ProfilingSessions.Resources
{
  /// <summary>
  /// A holder with no members of its own: each nested sealed class carries one static readonly
  /// IconId whose string is "Appkind." followed by that class's name, e.g. UnityAppMin holds
  /// "Appkind.UnityAppMin". Callers reach an icon as AppkindThemedIcons.X.Id. The nested classes
  /// are listed alphabetically, and nothing here checks that a class's string matches its name, so
  /// a new entry has to keep that match by hand.
  /// </summary>
  public sealed class AppkindThemedIcons
  {
    /// <summary>
    /// Most full-size icons have a small counterpart with the suffix Min, as AnyDotNet and
    /// AnyDotNetMin. Each Id is created once, when its nested class is first used, and the same
    /// object is returned to every reader after that.
    /// </summary>
    public sealed class AnyDotNet { public static readonly IconId Id = new IconId("Appkind.AnyDotNet"); }
    public sealed class AnyDotNetMin { public static readonly IconId Id = new IconId("Appkind.AnyDotNetMin"); }
    /// <summary>
    /// CoreclrMin exists only in the small form: there is no full-size Coreclr icon here or among
    /// the Remote ones.
    /// </summary>
    public sealed class CoreclrMin { public static readonly IconId Id = new IconId("Appkind.CoreclrMin"); }
    public sealed class Iis { public static readonly IconId Id = new IconId("Appkind.Iis"); }
    public sealed class IisExpress { public static readonly IconId Id = new IconId("Appkind.IisExpress"); }
    public sealed class IisExpressMin { public static readonly IconId Id = new IconId("Appkind.IisExpressMin"); }
    public sealed class IisMin { public static readonly IconId Id = new IconId("Appkind.IisMin"); }
    /// <summary>
    /// For some kinds the small form drops App from the name: MetroApp pairs with MetroMin, and
    /// likewise StandaloneApp with StandaloneMin and WcfServiceApp with WcfMin. MonoApp and
    /// UnityApp keep it (MonoAppMin, UnityAppMin), so a Min name cannot always be built by
    /// appending Min to the full name.
    /// </summary>
    public sealed class MetroApp { public static readonly IconId Id = new IconId("Appkind.MetroApp"); }
    public sealed class MetroMin { public static readonly IconId Id = new IconId("Appkind.MetroMin"); }
    public sealed class MonoApp { public static readonly IconId Id = new IconId("Appkind.MonoApp"); }
    public sealed class MonoAppMin { public static readonly IconId Id = new IconId("Appkind.MonoAppMin"); }
    /// <summary>
    /// Obsolete and ObsoleteMin have no Remote counterpart.
    /// </summary>
    public sealed class Obsolete { public static readonly IconId Id = new IconId("Appkind.Obsolete"); }
    public sealed class ObsoleteMin { public static readonly IconId Id = new IconId("Appkind.ObsoleteMin"); }
    /// <summary>
    /// Remote icons repeat the local names with the prefix Remote in both the class name and the
    /// string, e.g. RemoteIisMin holds "Appkind.RemoteIisMin". Because the list is alphabetical,
    /// the Remote entries sit together between ObsoleteMin and StandaloneApp.
    /// </summary>
    public sealed class RemoteAnyDotNet { public static readonly IconId Id = new IconId("Appkind.RemoteAnyDotNet"); }
    public sealed class RemoteAnyDotNetMin { public static readonly IconId Id = new IconId("Appkind.RemoteAnyDotNetMin"); }
    public sealed class RemoteCoreclrMin { public static readonly IconId Id = new IconId("Appkind.RemoteCoreclrMin"); }
    public sealed class RemoteIis { public static readonly IconId Id = new IconId("Appkind.RemoteIis"); }
    public sealed class RemoteIisExpress { public static readonly IconId Id = new IconId("Appkind.RemoteIisExpress"); }
    public sealed class RemoteIisExpressMin { public static readonly IconId Id = new IconId("Appkind.RemoteIisExpressMin"); }
    public sealed class RemoteIisMin { public static readonly IconId Id = new IconId("Appkind.RemoteIisMin"); }
    public sealed class RemoteMetroApp { public static readonly IconId Id = new IconId("Appkind.RemoteMetroApp"); }
    public sealed class RemoteMetroMin { public static readonly IconId Id = new IconId("Appkind.RemoteMetroMin"); }
    public sealed class RemoteMonoApp { public static readonly IconId Id = new IconId("Appkind.RemoteMonoApp"); }
    public sealed class RemoteMonoAppMin { public static readonly IconId Id = new IconId("Appkind.RemoteMonoAppMin"); }
    public sealed class RemoteStandaloneApp { public static readonly IconId Id = new IconId("Appkind.RemoteStandaloneApp"); }
    public sealed class RemoteStandaloneMin { public static readonly IconId Id = new IconId("Appkind.RemoteStandaloneMin"); }
    public sealed class RemoteUnityApp { public static readonly IconId Id = new IconId("Appkind.RemoteUnityApp"); }
    public sealed class RemoteUnityAppMin { public static readonly IconId Id = new IconId("Appkind.RemoteUnityAppMin"); }
    public sealed class RemoteWcfMin { public static readonly IconId Id = new IconId("Appkind.RemoteWcfMin"); }
    public sealed class RemoteWcfServiceApp { public static readonly IconId Id = new IconId("Appkind.RemoteWcfServiceApp"); }
    public sealed class RemoteWindowsService { public static readonly IconId Id = new IconId("Appkind.RemoteWindowsService"); }
    public sealed class RemoteWindowsServiceMin { public static readonly IconId Id = new IconId("Appkind.RemoteWindowsServiceMin"); }
    public sealed class StandaloneApp { public static readonly IconId Id = new IconId("Appkind.StandaloneApp"); }
    public sealed class StandaloneMin { public static readonly IconId Id = new IconId("Appkind.StandaloneMin"); }
    /// <summary>
    /// UnitTest, like Obsolete, has no Remote version. Every other local kind here has one with the
    /// same Min suffixes.
    /// </summary>
    public sealed class UnitTest { public static readonly IconId Id = new IconId("Appkind.UnitTest"); }
    public sealed class UnitTestMin { public static readonly IconId Id = new IconId("Appkind.UnitTestMin"); }
    public sealed class UnityApp { public static readonly IconId Id = new IconId("Appkind.UnityApp"); }
    public sealed class UnityAppMin { public static readonly IconId Id = new IconId("Appkind.UnityAppMin"); }
    public sealed class WcfMin { public static readonly IconId Id = new IconId("Appkind.WcfMin"); }
    public sealed class WcfServiceApp { public static readonly IconId Id = new IconId("Appkind.WcfServiceApp"); }
    public sealed class WindowsService { public static readonly IconId Id = new IconId("Appkind.WindowsService"); }
    public sealed class WindowsServiceMin { public static readonly IconId Id = new IconId("Appkind.WindowsServiceMin"); }
  }
}
