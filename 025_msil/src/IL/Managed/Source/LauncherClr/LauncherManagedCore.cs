/*
 * COM-visible object that native code creates to run managed code in the CLR. The constructor
 * writes the object's own IUnknown pointer to an address the caller supplies. InvokeManagedMethod
 * loads an assembly by name or file, invokes a static method by reflection, and turns any
 * exception into an HRESULT plus short and long message text. LauncherCoreMain hands the process
 * command line to Launcher.Run and passes its result back as the exit code.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using JetBrains.Launcher.Msil.BorrowFromShell;
using JetBrains.Util;

namespace JetBrains.Launcher.Msil;

/// <summary>The unmanaged-to-managed boundary the <c>JetLauncher.exe</c> executable assumes when initializing itself in a CLR.</summary>
[ComVisible(true)]
public unsafe class LauncherManagedCore : ILauncherManagedCore
{
    /// <summary>
    /// ppUnknown is the address of a pointer-sized slot. GetIUnknownForObject adds a COM reference,
    /// which whoever reads the slot must Release, as MbroStub does.
    /// </summary>
    public LauncherManagedCore(ulong ppUnknown)
    {
        var pUnknown = Marshal.GetIUnknownForObject(this);
        if (pUnknown == IntPtr.Zero)
            throw new NullReferenceException("The IUnknown interface pointer is zero.");

        *((IntPtr*)ppUnknown) = pUnknown;
    }

    [HandleProcessCorruptedStateExceptions]
    unsafe int ILauncherManagedCore.InvokeManagedMethod(string sAssemblyName, string sAssemblyFile, string sClassName, string sMethodName,
        out int phrExitCode, out string bsFailureMessageShort, out string bsFailureMessageLong)
    {
        try
        {
            var asm = !string.IsNullOrWhiteSpace(sAssemblyName)
                ? CRunClrUtil.LoadAssembly(AppDomain.CurrentDomain, sAssemblyName)
                : CRunClrUtil.LoadAssemblyFromFile(AppDomain.CurrentDomain, sAssemblyFile);
            var type = CRunClrUtil.GetType(asm, sClassName);
            MethodInfo method = CRunClrUtil.GetStaticMethod(type, sMethodName);
            // A parameterless method is called with no arguments; any other method gets a single
            // boxed ulong 0.
            var methodInvokeParams = method.GetParameters().Length == 0 ? [] : new object[] { (ulong)0 };
            object res = method.Invoke(null, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, methodInvokeParams, CultureInfo.InvariantCulture);
            // A null or Missing result maps to S_OK. A uint is reinterpreted bit for bit, so
            // 0x80004005 becomes -2147467259; other types go through Convert.ToInt32.
            if (res is null || res == Missing.Value)
                phrExitCode = (int)Constants.S_OK;
            else if (res is uint ures)
                phrExitCode = unchecked((int)ures);
            else if (res is int sres)
                phrExitCode = sres;
            else
                phrExitCode = Convert.ToInt32(res);
            bsFailureMessageShort = bsFailureMessageLong = null;
            return (int)Constants.S_OK;
        }
        catch (Exception ex)
        {
            // Reflection wraps the target's exception; unwrapping it makes the HRESULT and
            // messages describe the target's own failure.
            if (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            phrExitCode = (int)Message.TryGetHResultFromException(ex);
            ExceptionText exText = ExceptionRenderer.RenderException(ex, null);
            bsFailureMessageShort = exText.Message;
            bsFailureMessageLong = exText.FullText;
            // The failure HRESULT is both the out exit code and the return value.
            return phrExitCode;
        }
    }

    [HandleProcessCorruptedStateExceptions]
    int ILauncherManagedCore.LauncherCoreMain(ILauncherManagedCoreLoader pUnkManagedCoreLoader, int isNoConsole, out int phrExitCode)
    {
        string[] vsArg = Environment.GetCommandLineArgs();
        // The call itself reports S_OK; the run's result travels in phrExitCode, and a nonzero
        // isNoConsole becomes true.
        phrExitCode = (int)Launcher.Run(vsArg, new CEnvironment.NativeLauncherExternalContext(pUnkManagedCoreLoader, isNoConsole != 0));
        return (int)Constants.S_OK;
    }
}
