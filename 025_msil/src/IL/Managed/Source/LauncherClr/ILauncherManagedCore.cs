using System;
using System.Runtime.InteropServices;

namespace JetBrains.Launcher.Msil;

/// <summary>The managed core of the launcher, as the <c>JetLauncher.exe</c> executable (or the managed launcher itself) calls it in the application domain of the user code.</summary>
[ComVisible(true)]
public interface ILauncherManagedCore
{
    int LauncherCoreMain(ILauncherManagedCoreLoader pUnkManagedCoreLoader, int isNoConsole, out int phrExitCode);

    int InvokeManagedMethod(string sAssemblyName, string sAssemblyFile, string sClassName, string sMethodName,
        out int phrExitCode, out string bsFailureMessageShort, out string bsFailureMessageLong);
}

/// <summary>The native launcher's service that loads the managed core into an application domain.</summary>
[ComVisible(true)]
public interface ILauncherManagedCoreLoader
{
    int LoadManagedCore(AppDomain appdomain, out ILauncherManagedCore lmc);
}
