/*
 * Wraps a LauncherManagedCore in a MarshalByRefObject, so it can be used by reference from another
 * application domain. Only InvokeManagedMethod is forwarded.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Launcher.Msil.BorrowFromShell;

namespace JetBrains.Launcher.Msil;

internal class MbroStub : MarshalByRefObject, ILauncherManagedCore
{
    private readonly ILauncherManagedCore _instance;

    public unsafe MbroStub()
    {
        IntPtr pIUnknown = IntPtr.Zero;
        _instance = new LauncherManagedCore((ulong)&pIUnknown);
        // Releases the COM reference that the LauncherManagedCore constructor wrote into
        // pIUnknown; the stub keeps only the managed reference.
        Marshal.Release(pIUnknown);
    }

    int ILauncherManagedCore.LauncherCoreMain(ILauncherManagedCoreLoader pUnkManagedCoreLoader, int isNoConsole, out int phrExitCode)
    {
        throw new NotSupportedException("Not expected to be called thru this stub.");
    }

    int ILauncherManagedCore.InvokeManagedMethod(string sAssemblyName, string sAssemblyFile, string sClassName, string sMethodName, out int phrExitCode,
        out string bsFailureMessageShort, out string bsFailureMessageLong)
    {
        return _instance.InvokeManagedMethod(sAssemblyName, sAssemblyFile, sClassName, sMethodName, out phrExitCode, out bsFailureMessageShort, out bsFailureMessageLong);
    }
}
