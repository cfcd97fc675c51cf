/*
 * Names and renders launcher command-line switches of the form /Namespace::Name:Value, built from
 * the prefix, separators and enum names declared here. Enum values are written by their names.
 * Values are inserted verbatim with no quoting or escaping, so callers that need quoting must add
 * it themselves.
 */
namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  internal static class LauncherCommandLine
  {
    internal static class Prefix
    {
      public static readonly char Dash = '-';

      public static readonly char Slash = '/';
    }

    internal static class Separator
    {
      public static readonly string NamespaceToName = "::";
      public static readonly string NameToValue = ":";
    }

    internal enum Name
    {
      AssemblyFile,
      AppDomainLoaderOptimization,
      AssemblyName,
      ClassName,
      DebugForceClr2,
      MethodName,
      Mode,
      NetfxClientProfile,
      NetfxRequiredVersion,
      NoStuffedCmdline,
      NonInteractive,
      NoSplash,
      Target,
      WaitForAnyKey,
      AppDomainBaseDir,
      TargetFrameworkName,
      ExpandProductContent,
      CompanyAndProductName,
      SafeLibraryLoad,
      DisableSelfProtection,
      JetSecurityLog,
      GcServer
    }

    internal enum Namespace
    {
      Launcher
    }

    internal static class Value
    {
      internal enum Mode
      {
        InvokeMethod
      }

      internal enum Target
      {
        NativeDynamicLibrary,
        NativeExecutable,
        NativeStaticLibrary,
        Assembly
      }
    }

    /// <summary>
    /// For example, RenderUnescaped(Value.Mode.InvokeMethod) gives "/Launcher::Mode:InvokeMethod".
    /// </summary>
    public static string RenderUnescaped(Value.Mode value) => string.Format("{0}{1}{2}{3}{4}{5}", Prefix.Slash, Namespace.Launcher, Separator.NamespaceToName, Name.Mode, Separator.NameToValue, value);

    public static string RenderUnescaped(Value.Target value) => string.Format("{0}{1}{2}{3}{4}{5}", Prefix.Slash, Namespace.Launcher, Separator.NamespaceToName, Name.Target, Separator.NameToValue, value);

    /// <summary>
    /// Flag form without a value, for example "/Launcher::NoSplash".
    /// </summary>
    public static string RenderUnescaped(Name name) => string.Format("{0}{1}{2}{3}", Prefix.Slash, Namespace.Launcher, Separator.NamespaceToName, name);

    public static string RenderUnescaped(Name name, string value) => string.Format("{0}{1}{2}{3}{4}{5}", Prefix.Slash, Namespace.Launcher, Separator.NamespaceToName, name, Separator.NameToValue, value);

    /// <summary>
    /// Namespace and name are taken as raw strings, for switches outside the Name and Namespace
    /// enums.
    /// </summary>
    public static string RenderUnescaped(string ns, string name, string value) => string.Format("{0}{1}{2}{3}{4}{5}", Prefix.Slash, ns, Separator.NamespaceToName, name, Separator.NameToValue, value);
  }
}
