// The application kinds' icons of the generated resources, without their images.
using JetBrains.Application.Icons.CompiledIconsCs;
using JetBrains.UI.Icons;

namespace JetBrains.Profiler.ProfilingSessions.Resources
{
  public sealed class AppkindThemedIcons
  {
    public sealed class AnyDotNet { public static IconId Id = new CompiledIconCsId(typeof(AnyDotNet)); }
    public sealed class AnyDotNetMin { public static IconId Id = new CompiledIconCsId(typeof(AnyDotNetMin)); }
    public sealed class CoreclrMin { public static IconId Id = new CompiledIconCsId(typeof(CoreclrMin)); }
    public sealed class Iis { public static IconId Id = new CompiledIconCsId(typeof(Iis)); }
    public sealed class IisExpress { public static IconId Id = new CompiledIconCsId(typeof(IisExpress)); }
    public sealed class IisExpressMin { public static IconId Id = new CompiledIconCsId(typeof(IisExpressMin)); }
    public sealed class IisMin { public static IconId Id = new CompiledIconCsId(typeof(IisMin)); }
    public sealed class MetroApp { public static IconId Id = new CompiledIconCsId(typeof(MetroApp)); }
    public sealed class MetroMin { public static IconId Id = new CompiledIconCsId(typeof(MetroMin)); }
    public sealed class MonoApp { public static IconId Id = new CompiledIconCsId(typeof(MonoApp)); }
    public sealed class MonoAppMin { public static IconId Id = new CompiledIconCsId(typeof(MonoAppMin)); }
    public sealed class Obsolete { public static IconId Id = new CompiledIconCsId(typeof(Obsolete)); }
    public sealed class ObsoleteMin { public static IconId Id = new CompiledIconCsId(typeof(ObsoleteMin)); }
    public sealed class RemoteAnyDotNet { public static IconId Id = new CompiledIconCsId(typeof(RemoteAnyDotNet)); }
    public sealed class RemoteAnyDotNetMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteAnyDotNetMin)); }
    public sealed class RemoteCoreclrMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteCoreclrMin)); }
    public sealed class RemoteIis { public static IconId Id = new CompiledIconCsId(typeof(RemoteIis)); }
    public sealed class RemoteIisExpress { public static IconId Id = new CompiledIconCsId(typeof(RemoteIisExpress)); }
    public sealed class RemoteIisExpressMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteIisExpressMin)); }
    public sealed class RemoteIisMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteIisMin)); }
    public sealed class RemoteMetroApp { public static IconId Id = new CompiledIconCsId(typeof(RemoteMetroApp)); }
    public sealed class RemoteMetroMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteMetroMin)); }
    public sealed class RemoteMonoApp { public static IconId Id = new CompiledIconCsId(typeof(RemoteMonoApp)); }
    public sealed class RemoteMonoAppMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteMonoAppMin)); }
    public sealed class RemoteStandaloneApp { public static IconId Id = new CompiledIconCsId(typeof(RemoteStandaloneApp)); }
    public sealed class RemoteStandaloneMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteStandaloneMin)); }
    public sealed class RemoteUnityApp { public static IconId Id = new CompiledIconCsId(typeof(RemoteUnityApp)); }
    public sealed class RemoteUnityAppMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteUnityAppMin)); }
    public sealed class RemoteWcfMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteWcfMin)); }
    public sealed class RemoteWcfServiceApp { public static IconId Id = new CompiledIconCsId(typeof(RemoteWcfServiceApp)); }
    public sealed class RemoteWindowsService { public static IconId Id = new CompiledIconCsId(typeof(RemoteWindowsService)); }
    public sealed class RemoteWindowsServiceMin { public static IconId Id = new CompiledIconCsId(typeof(RemoteWindowsServiceMin)); }
    public sealed class StandaloneApp { public static IconId Id = new CompiledIconCsId(typeof(StandaloneApp)); }
    public sealed class StandaloneMin { public static IconId Id = new CompiledIconCsId(typeof(StandaloneMin)); }
    public sealed class UnitTest { public static IconId Id = new CompiledIconCsId(typeof(UnitTest)); }
    public sealed class UnitTestMin { public static IconId Id = new CompiledIconCsId(typeof(UnitTestMin)); }
    public sealed class UnityApp { public static IconId Id = new CompiledIconCsId(typeof(UnityApp)); }
    public sealed class UnityAppMin { public static IconId Id = new CompiledIconCsId(typeof(UnityAppMin)); }
    public sealed class WcfMin { public static IconId Id = new CompiledIconCsId(typeof(WcfMin)); }
    public sealed class WcfServiceApp { public static IconId Id = new CompiledIconCsId(typeof(WcfServiceApp)); }
    public sealed class WindowsService { public static IconId Id = new CompiledIconCsId(typeof(WindowsService)); }
    public sealed class WindowsServiceMin { public static IconId Id = new CompiledIconCsId(typeof(WindowsServiceMin)); }
  }
}
