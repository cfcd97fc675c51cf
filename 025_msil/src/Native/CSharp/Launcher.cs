/*
 * Launches a product by validating the launcher command line, optionally expanding packed files,
 * building a fresh application domain and invoking a user-named managed method inside it. Main
 * calls Run, which checks parameters and then goes through RunClr to RunClr_LoadAndRun. That
 * method picks a base directory and sets up the domain with loader optimization, host evidence and
 * target framework name. It then calls RunClr_LoadAndRun_Invoke, which loads the core object into
 * the domain through LoadManagedCoreIntoAppDomain and forwards the call. Results travel back as
 * uint HRESULT-style codes. Most failures are reported through env.Message and turned into a code
 * instead of being rethrown.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Policy;
using System.Security.Principal;
using System.Text;
using JetBrains.Util;
using System.Runtime.Versioning;
using JetBrains.Launcher.Msil.BorrowFromShell;
using static JetBrains.Launcher.Msil.Constants;

#pragma warning disable CS0162

namespace JetBrains.Launcher.Msil;

internal static class Launcher
{
  /// <summary>
  /// Process entry point. Run's uint result is cast to int as the exit code, and null is passed as
  /// the external context. Only an exception that escapes Run reaches the catch, which writes the
  /// rendered message to standard error and returns E_FAIL.
  /// </summary>
  [STAThread]
  [HandleProcessCorruptedStateExceptions]
  [LoaderOptimization(LoaderOptimization.MultiDomain)]
  public static int Main(string[] args)
  {
    try
    {
      var code = Run(args, null);
      return (int)code;
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine(
        "The entry point could not be run." +
        "\n" +
        "\n" + ExceptionRenderer.RenderException(ex).Message);

      return (int)E_FAIL;
    }
  }

  /// <summary>
  /// Picks the loader optimization for the new domain. A command-line value wins when Enum.TryParse
  /// accepts it; an unparsable value is reported and the method falls through to the other rules.
  /// An attached debugger forces SingleDomain. Otherwise COMPLUS_ZapDisable decides: "1" or "true"
  /// gives SingleDomain, while "0", "false", any other text or an unset variable gives MultiDomain.
  /// </summary>
  private static LoaderOptimization ChooseLoaderOptimization(CEnvironment env)
  {
    var clOpt = env.CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.AppDomainLoaderOptimization);
    if (clOpt.IsNullOrWhitespace() == false)
    {
      if (Enum.TryParse(clOpt, out LoaderOptimization value))
        return value;

      env.Message.ShowError($"Could not parse the loader optimization value {clOpt.QuoteIfNeeded()} of the command line parameter named {LauncherCommandLine.Name.AppDomainLoaderOptimization} in namespace {LauncherCommandLine.Namespace.Launcher}. Expecting members of the {nameof(LoaderOptimization)} enumeration.", "Loading");
    }

    if (Debugger.IsAttached)
      return LoaderOptimization.SingleDomain;

    string sZap = Environment.GetEnvironmentVariable("COMPLUS_ZapDisable");
    return int.TryParse(sZap, out int zapAsNumber) && zapAsNumber != 0 || bool.TryParse(sZap, out bool zapAsBool) && zapAsBool
      ? LoaderOptimization.SingleDomain
      : LoaderOptimization.MultiDomain;
  }

  /// <summary>
  /// Obtains the ILauncherManagedCore living in the target domain. When control came over from
  /// native code, the native loader in the transition context does the loading and a failed HRESULT
  /// becomes a LauncherException. Otherwise the object is created from this launcher's own
  /// assembly, either through a raw COM pointer or, on Mono, through a remoting proxy.
  /// </summary>
  private static unsafe ILauncherManagedCore LoadManagedCoreIntoAppDomain(AppDomain appdomain, CEnvironment env)
  {
    ILauncherManagedCore lmc;
    if (env.IsNativeToManagedTransitioned)
    {
      var unknown = env.NativeToManagedTransitionContext.Loader;
      int hr = unknown.LoadManagedCore(appdomain, out lmc);
      if (hr.FAILED())
      {
        throw new LauncherException("The application domain for running the user code did not load the Launcher bootstrapper code.", Marshal.GetExceptionForHR(hr));
      }
    }
    else
    {
      try
      {
        if (env.IsRunningOnMono() == false)
        {
          // A pointer cannot be placed in an object[], so the address of this local is passed to
          // the constructor as a ulong. Afterwards appdm is read back as an IUnknown pointer.
          IntPtr appdm = IntPtr.Zero;
          void* ppUnk = &appdm;
          appdomain.CreateInstanceFrom(
            assemblyFile: CEnvironment.GetOwnPath(),
            typeName: typeof (LauncherManagedCore).FullName,
            ignoreCase: false,
            bindingAttr: BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance | BindingFlags.ExactBinding,
            binder: null,
            args: new object[] {(ulong)ppUnk},
            culture: CultureInfo.InvariantCulture,
            activationAttributes: null);

          IntPtr iptr = appdm;
          // The runtime wrapper is built from the raw pointer first, and only then does Release
          // drop the reference carried by appdm.
          lmc = (ILauncherManagedCore)Marshal.GetObjectForIUnknown(iptr);
          Marshal.Release(iptr);
        }
        else
        {
          // On Mono, MbroStub is created in the target domain and the unwrapped proxy is cast
          // straight to the interface.
          lmc = (ILauncherManagedCore)appdomain.CreateInstanceFromAndUnwrap(
            assemblyFile: CEnvironment.GetOwnPath(),
            typeName: typeof (MbroStub).FullName,
            ignoreCase: false,
            bindingAttr: BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance | BindingFlags.ExactBinding,
            binder: null,
            args: new object[] { },
            culture: CultureInfo.InvariantCulture,
            activationAttributes: null);
        }
      }
      catch (Exception ex)
      {
        // Any failure while creating the object is wrapped so that callers see one
        // launcher-specific exception type.
        throw new LauncherException("The application domain for running the user code did not load the Launcher bootstrapper code.", ex);
      }
    }

    return lmc;
  }

  /// <summary>
  /// The core method to run an application exposed via the managed launcher class.
  /// The method can also be called from outside the launcher C++ startup code, but this is not how it is normally used.
  /// </summary>
  [HandleProcessCorruptedStateExceptions]
  internal static uint Run(string[] args, CEnvironment.NativeLauncherExternalContext extctx)
  {
    CEnvironment env = new CEnvironment(args, extctx);
    try
    {
      // A validation failure returns its code before any expansion or domain creation takes place.
      uint hrParamsOk = VerifyCommandLineParameters(env);
      if (hrParamsOk.FAILED())
      {
        return hrParamsOk;
      }

      uint ret = RunClr(env);
      // The console pause applies only to a standalone managed launch that asks for it, and it
      // gives up after three minutes.
      if (env.IsNativeToManagedTransitioned == false && env.ShouldWaitForAnyKeyAtExit())
        env.Message.ConsoleWaitForAnyKey(TimeSpan.FromMinutes(3), "Press any key to exit…");

      return ret;
    }
    catch (Exception ex)
    {
      // Any exception thrown from here on is reported and converted into a return code instead of
      // propagating to Main.
      return env.Message.CannotRunTheProduct(ex);
    }
  }

  /// <summary>
  /// Thin wrapper that returns RunClr_LoadAndRun's code unchanged.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [HandleProcessCorruptedStateExceptions]
  private static uint RunClr(CEnvironment env)
  {
    var code = RunClr_LoadAndRun(env);
    return code;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [HandleProcessCorruptedStateExceptions]
  private static uint RunClr_LoadAndRun(CEnvironment env)
  {
    // A default result exists before the call, so the catch can still record the error on it if
    // ExpandIfNeeded throws.
    var expandResult = new Expander.ExpandResult();
    try
    {
      expandResult = Expander.ExpandIfNeeded(env);
    }
    catch (Exception ex)
    {
      expandResult.Error = ex;
    }

    // A failed expansion is only shown to the user, and the launch continues with whatever files
    // are present.
    if (expandResult.Error != null)
    {
      env.Message.ShowError(
        expandResult.Error,
        "Could not complete the product installation for files inside the packed executable." +
        env.Message.LineSeparator +
        "The product might run incorrectly.",
        "Completing Installation");
    }

    // Determine the base directory for the application domain
    string? baseDir = expandResult.ExpandedIntoDirectory?.FullName;
    // A non-blank AppDomainBaseDir on the command line overrides the expansion directory. For
    // example, if files were expanded into directory A and the command line names B, then B is
    // used. A whitespace-only value is ignored.
    string? appDomainBaseDir = env.CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.AppDomainBaseDir);
    if (!string.IsNullOrWhiteSpace(appDomainBaseDir))
    {
      baseDir = appDomainBaseDir;
    }

    // If the expansion directory is still not set, initialize to directory of the executable with the user code in it.
    if (string.IsNullOrEmpty(baseDir))
    {
      string? assemblyFilePath = env.CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.AssemblyFile);
      if (!string.IsNullOrEmpty(assemblyFilePath))
      {
        // FileInfo.Directory can be null, for example for a root path, so in that case baseDir
        // stays empty.
        DirectoryInfo? dir = new FileInfo(assemblyFilePath).Directory;
        if (dir != null)
        {
          baseDir = dir.FullName;
        }
      }
    }

    try
    {
      // The directory is created when it is missing, and a creation failure aborts the launch with
      // a code. When baseDir is null this step is skipped.
      if (baseDir != null && !Directory.Exists(baseDir))
        Directory.CreateDirectory(baseDir);
    }
    catch (Exception ex)
    {
      return env.Message.CannotRunTheProduct(
        ex,
        "The base directory for the application domain could not be created at “" + baseDir + "”.");
    }

    // Create an appdomain
    var adsetup = new AppDomainSetup
    {
      ApplicationName = env.CompanyAndProductName,
      LoaderOptimization = ChooseLoaderOptimization(env)
    };
    // With no base directory found, ApplicationBase is left at the AppDomainSetup default.
    if (baseDir != null)
    {
      adsetup.ApplicationBase = baseDir;
    }

    // The new domain's evidence carries the MyComputer zone as host evidence.
    var evidence = new Evidence();
    RunClr_LoadAndRun_AddHostEvidence(env, evidence, new Zone(SecurityZone.MyComputer));
    RunClr_LoadAndRun_ApplyTargetFrameworkName(env, adsetup);
    AppDomain? appdomain;
    try
    {
      // The domain is named "Entryway". A creation failure is reported and returned as a code.
      appdomain = AppDomain.CreateDomain("Entryway", evidence, adsetup);
    }
    catch (Exception ex)
    {
      return env.Message.CannotRunTheProduct(
        ex,
        "The application domain for running the product could not be initialized.");
    }

    return RunClr_LoadAndRun_Invoke(env, appdomain);
  }

  /// <summary>
  /// Adds host evidence through reflection so that it works with either Evidence API shape. It
  /// first tries a generic one-parameter AddHostEvidence, closed over the evidence's runtime type,
  /// and then a non-generic one-parameter AddHost. If neither exists, or if the invoke throws, an
  /// error is shown but the launch is not stopped.
  /// </summary>
  private static void RunClr_LoadAndRun_AddHostEvidence(CEnvironment env, Evidence evidence, EvidenceBase hostevidence)
  {
    try
    {
      {
        MethodInfo? genadd = evidence
          .GetType()
          .GetMethods(BindingFlags.Public | BindingFlags.Instance)
          .FirstOrDefault(method => method.Name == "AddHostEvidence" &&
                                    method.IsGenericMethodDefinition &&
                                    method.GetParameters().Length == 1 &&
                                    method.GetGenericArguments().Length == 1);

        if (genadd != null)
        {
          genadd = genadd.MakeGenericMethod(hostevidence.GetType());
          genadd.Invoke(evidence, new object[] { hostevidence });
          return;
        }
      }

      {
        MethodInfo? add = evidence
          .GetType()
          .GetMethods(BindingFlags.Public | BindingFlags.Instance)
          .FirstOrDefault(method => method.Name == "AddHost" &&
                                    !method.IsGenericMethodDefinition &&
                                    method.GetParameters().Length == 1);

        if (add != null)
        {
          add.Invoke(evidence, new object[] { hostevidence });
          return;
        }
      }

      env.Message.ShowError(
        "Could not set the Host Evidence for the new appdomain.",
        "Loading");
    }
    catch (Exception ex)
    {
      env.Message.ShowError(
        "Could not set the Host Evidence for the new appdomain. " +
        ExceptionRenderer.RenderException(ex).Message,
        "Loading");
    }
  }

  private static void RunClr_LoadAndRun_ApplyTargetFrameworkName(CEnvironment env, AppDomainSetup adsetup)
  {
    // This placeholder text ends up in the error message if reading the command-line value itself
    // throws.
    var sTargetFrameworkName = "<cannot read value>";
    try
    {
      sTargetFrameworkName = env.CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.TargetFrameworkName);
      PropertyInfo? prop = adsetup.GetType().GetProperty(nameof(AppDomainSetup.TargetFrameworkName));
      // On a runtime without the TargetFrameworkName property, only a 4.0 framework name is
      // accepted, and it is then silently not applied. For example, a name with Version=v4.5
      // throws, which the catch reports. A malformed name makes the FrameworkName constructor
      // throw, and that is reported the same way.
      if (prop == null && sTargetFrameworkName.IsNullOrWhitespace() == false)
      {
        FrameworkName fxname = new FrameworkName(sTargetFrameworkName);
        if (fxname.Version.Major != 4 || fxname.Version.Minor != 0)
          throw new MissingMemberException($"Could not find the {nameof(AppDomainSetup.TargetFrameworkName)} property on the application domain setup object.");
      }

      if (prop != null)
      {
        // When the property exists it is always set, falling back to DefaultTargetFrameworkName
        // when the command line gives nothing.
        string sValue = sTargetFrameworkName.IsNullOrWhitespace() ? DefaultTargetFrameworkName : sTargetFrameworkName;
        prop.SetValue(adsetup, sValue);
      }
    }
    catch (Exception ex)
    {
      env.Message.ShowError(
        ex,
        $"Could not apply the custom Target Framework Name “{sTargetFrameworkName}”, as specified on the command line.",
        "Setting Up Application Domain");
    }
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [HandleProcessCorruptedStateExceptions]
  private static uint RunClr_LoadAndRun_Invoke(CEnvironment env, AppDomain appdomain)
  {
    // A missing target becomes "" so that the Equals calls below cannot hit null. An empty target
    // is treated the same as Assembly.
    string? target = env.CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.Target) ?? "";
    var errors = new System.Text.StringBuilder();
    if (target.Equals(LauncherCommandLine.Value.Target.Assembly.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
        string.IsNullOrWhiteSpace(target))
    {
      string? sAssemblyName = env.CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.AssemblyName);
      string? sAssemblyFile = env.CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.AssemblyFile);
      string? sClassName = env.CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.ClassName);
      string? sMethodName = env.CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.MethodName);
      if (string.IsNullOrWhiteSpace(sAssemblyName) && string.IsNullOrWhiteSpace(sAssemblyFile))
        errors.AppendLine("Either assembly name or assembly file path must be specified.");

      if (!string.IsNullOrWhiteSpace(sAssemblyName) && !string.IsNullOrWhiteSpace(sAssemblyFile))
        errors.AppendLine("Both assembly name and assembly file path cannot be specified at the same time.");

      if (string.IsNullOrWhiteSpace(sClassName))
        errors.AppendLine("The class name must be specified.");

      if (string.IsNullOrWhiteSpace(sMethodName))
        errors.AppendLine("The method name must be specified.");


      return RunClr_LoadAndRun_Invoke_Managed(sAssemblyName, sAssemblyFile, sClassName, sMethodName, appdomain, env);
    }

    // Native targets and unknown targets cannot be run here. Both end in a reported message and
    // E_INVALIDARG.
    if (target.Equals(LauncherCommandLine.Value.Target.NativeExecutable.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
        target.Equals(LauncherCommandLine.Value.Target.NativeDynamicLibrary.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
        target.Equals(LauncherCommandLine.Value.Target.NativeStaticLibrary.ToString(), StringComparison.InvariantCultureIgnoreCase))
    {
      errors.AppendLine("The managed launcher does not support the " + target + " execution target because it is a native target.");
    }
    else
    {
      errors.AppendLine("The managed launcher does not support the " + target + " execution target because it is not a known target.");
    }


    env.Message.CannotRunTheProduct($"Cannot run the launcher in the {LauncherCommandLine.Value.Mode.InvokeMethod} mode.{env.Message.EmptyLineSeparator}{errors}");
    return E_INVALIDARG;
  }

  /// <summary>
  /// Runs the requested method through the core object in the target domain. On a failed HRESULT
  /// with at least one description string, the missing string is copied from the other one (ade
  /// from se, trimmed to 512 characters by DropMiddleIfLong), reported, and hr is returned. With no
  /// strings, the thrown LauncherException is caught below and becomes a code. On success the
  /// method's int result is returned as uint, so -1 becomes 0xFFFFFFFF.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [HandleProcessCorruptedStateExceptions]
  private static uint RunClr_LoadAndRun_Invoke_Managed(string? sAssemblyName, string? sAssemblyFile, string? sClassName, string? sMethodName, AppDomain appdomain, CEnvironment env)
  {
    try
    {
      ILauncherManagedCore? lmc = LoadManagedCoreIntoAppDomain(appdomain, env);
      var hr = lmc!.InvokeManagedMethod(sAssemblyName, sAssemblyFile, sClassName, sMethodName, out int va, out string? ade, out string? se);

      if (hr.FAILED())
      {
        if (!string.IsNullOrEmpty(ade) || !string.IsNullOrEmpty(se))
        {
          if (string.IsNullOrEmpty(ade))
            ade = se.DropMiddleIfLong(512);
          if (string.IsNullOrEmpty(se))
            se = ade;
          env.Message.CannotRunTheProduct(ade, se);
          return (uint)hr;
        }

        throw new LauncherException(
          "The application domain for running the user code failed to run the call.",
          Marshal.GetExceptionForHR(hr));
      }
      return (uint)va;
    }
    catch (Exception ex)
    {
      return env.Message.CannotRunTheProduct(ex);
    }
  }

  /// <summary>
  /// Checks the command line before anything is loaded, and returns S_OK or E_INVALIDARG after
  /// reporting the problem. A mode is required, and only InvokeMethod is accepted. Problems are
  /// collected so that all of them are shown in one message.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static uint VerifyCommandLineParameters(CEnvironment env)
  {
    var cl = env.CommandLine;
    {
      // validate mode parameter
      string? mode = cl.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.Mode);
      if (string.IsNullOrWhiteSpace(mode))
      {
        env.Message.CannotRunTheProduct("The launcher has not been programed to execute any activity.");
        return E_INVALIDARG;
      }

      // split validation based on the launcher's mode
      if (mode.Equals(LauncherCommandLine.Value.Mode.InvokeMethod.ToString(), StringComparison.InvariantCultureIgnoreCase))
      {
        string? target = cl.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.Target);
        string errors = "";
        // A blank target counts as Assembly. That target needs exactly one of assembly name or
        // assembly file, plus both a class name and a method name.
        if (string.Equals(target, LauncherCommandLine.Value.Target.Assembly.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
            string.IsNullOrWhiteSpace(target))
        {
          string? sAssemblyName = cl.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.AssemblyName);
          string? sAssemblyFile = cl.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.AssemblyFile);
          string? sClassName = cl.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.ClassName);
          string? sMethodName = cl.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.MethodName);
          if (string.IsNullOrWhiteSpace(sAssemblyName) && string.IsNullOrWhiteSpace(sAssemblyFile))
            errors += env.Message.LineSeparator + "Either assembly name or assembly file path must be specified. ";

          if (!string.IsNullOrWhiteSpace(sAssemblyName) && !string.IsNullOrWhiteSpace(sAssemblyFile))
            errors += env.Message.LineSeparator + "Both assembly name and assembly file path cannot be specified at the same time. ";

          if (string.IsNullOrWhiteSpace(sClassName))
            errors += env.Message.LineSeparator + "The class name must be specified. ";

          if (string.IsNullOrWhiteSpace(sMethodName))
            errors += env.Message.LineSeparator + "The method name must be specified. ";
        }
        else if (target.Equals(LauncherCommandLine.Value.Target.NativeExecutable.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
                 target.Equals(LauncherCommandLine.Value.Target.NativeDynamicLibrary.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
                 target.Equals(LauncherCommandLine.Value.Target.NativeStaticLibrary.ToString(), StringComparison.InvariantCultureIgnoreCase))
        {
          errors += env.Message.LineSeparator + "This launcher does not support the “" + target + "” execution target because it is a native target and this is a managed-only launcher and can only handle managed execution targets. When running as a part of a native launcher, these targets must have been handled by the native part. ";
        }
        else
        {
          errors += env.Message.LineSeparator + "The launcher does not support the “" + target + "” execution target because it is not a known target. ";
        }


        if (!string.IsNullOrEmpty(errors))
        {
          env.Message.CannotRunTheProduct("The application could not be started by the launcher." + errors);
          return E_INVALIDARG;
        }
      }
      else
      {
        env.Message.CannotRunTheProduct("Unsupported launcher mode “" + mode + "”.");
        return E_INVALIDARG;
      }
    }

    return S_OK;
  }
}
