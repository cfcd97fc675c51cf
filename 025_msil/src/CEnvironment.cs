/*
 * Builds the launcher's view of its runtime environment: it parses the command line, derives the
 * interactive, splash and wait-for-key flags, and works out the company and product names from
 * switches or resources. The constructor's order matters. ResourceValues is created first because
 * CommandLine reads the stuffed command line through it. Parse errors are queued and shown only
 * once Message exists. The instance also exposes the context handed over when a native launcher
 * transitions into managed code. Static and instance helpers locate the executing assembly and
 * recover a live splash window handle from app-domain data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using JetBrains.Launcher.Msil.BorrowFromShell;
using JetBrains.Util;

namespace JetBrains.Launcher.Msil
{
    internal class CEnvironment
    {
        /// <summary>
        /// Holds what a native launcher hands over when it transitions into managed code. The
        /// loader must be non-null, and the constructor throws ArgumentNullException otherwise.
        /// </summary>
        internal class NativeLauncherExternalContext
        {
            public static readonly uint WM_SET_EXPAND_PROGRESS_POS = 0x402;

            public readonly ILauncherManagedCoreLoader Loader;

            public readonly bool IsNoConsole;

            public NativeLauncherExternalContext(ILauncherManagedCoreLoader nativeloader, bool isNoConsole)
            {
                Loader = nativeloader ?? throw new ArgumentNullException(nameof(nativeloader));
                IsNoConsole = isNoConsole;
            }
        }

        /// <summary>
        /// True for any of the four Windows platform IDs. It is set by a field initializer, so it
        /// is ready before the constructor body passes it to ResourceValues.
        /// </summary>
        public readonly bool IsRunningUnderWindows = Environment.OSVersion.Platform == PlatformID.Win32NT
                                                     || Environment.OSVersion.Platform == PlatformID.Win32S
                                                     || Environment.OSVersion.Platform == PlatformID.Win32Windows
                                                     || Environment.OSVersion.Platform == PlatformID.WinCE;

        public readonly CommandLine CommandLine;
        public readonly string CompanyAndProductName;
        public readonly Message Message;
        public readonly ResourceValues ResourceValues;

        /// <summary>
        /// A null extctx means the run started as managed rather than being transitioned from
        /// native code.
        /// </summary>
        public CEnvironment(string[] realCommandLine, NativeLauncherExternalContext extctx)
        {
            this._extctx = extctx;

            ResourceValues = new ResourceValues(IsRunningUnderWindows);

            // The list is created lazily by the callback on the first error. If the command line
            // parsed cleanly it stays null, and the reporting loop at the end is skipped.
            List<string> errorsInCmdl = null;
            CommandLine = new CommandLine(realCommandLine, ResourceValues, s => (errorsInCmdl ?? (errorsInCmdl = new List<string>())).Add(s));

            // Starts from the process's interactivity. The non-interactive switch can then only
            // turn it off, never on.
            m_IsInteractive = Environment.UserInteractive;
            if (CommandLine.ContainsKey(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.NonInteractive)) // the non-interactive is not overridable - this is the test mode
                m_IsInteractive = false;

            m_IsNoSplash = CommandLine.ContainsKey(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.NoSplash);
            m_IsWaitForAnyKey = CommandLine.ContainsKey(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.WaitForAnyKey);

            this.CompanyAndProductName = CommandLine.FindValue(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.CompanyAndProductName);

            // Falls back to resource names, for example raw company "X" and product "Y" give "X
            // Y". If either resource is null, that part uses its built-in default string.
            if (string.IsNullOrEmpty(this.CompanyAndProductName)) // create it in the .NET way
                this.CompanyAndProductName = GetStuffedCompanyName() + " " + GetStuffedProductName();

            // Message is created only after the flags and name are set. Errors queued during
            // parsing are reported through it afterwards.
            Message = new Message(this);

            if (errorsInCmdl != null)
                foreach (string error in errorsInCmdl)
                    Message.ShowError(error, "Reading Command Line");
        }

        /// <summary>
        /// Each access constructs a new DomainsList instead of caching one.
        /// </summary>
        public AppDomainDataStore.DomainsList AppDomainData => new AppDomainDataStore.DomainsList();

        // --------------------
        // the context of the creation of managed launcher, in case the launcher is native and is called transitioned so it can create a managed core
        public bool IsNativeToManagedTransitioned => _extctx != null;
        readonly NativeLauncherExternalContext _extctx;
        /// <summary>
        /// Throws InvalidOperationException for managed-originated runs; check
        /// IsNativeToManagedTransitioned first.
        /// </summary>
        public NativeLauncherExternalContext NativeToManagedTransitionContext =>
            _extctx != null ? _extctx : throw new InvalidOperationException("The NativeToManagedTransitionContext is not available because the launcher execution has not been transitioned from the native context, but has originated as a managed run.");

        /// <summary>
        /// Converts the assembly's escaped code base URI to a local path and then to a full path.
        /// Empty results are turned into exceptions so that every failure is rethrown as a single
        /// Exception carrying the rendered message and the original as its inner exception.
        /// </summary>
        public static string GetOwnPath()
        {
            try
            {
                string localPath = new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase, UriKind.Absolute).LocalPath;
                if (string.IsNullOrEmpty(localPath))
                    throw new NullReferenceException();
                string fullPath = Path.GetFullPath(localPath);
                if (string.IsNullOrEmpty(fullPath))
                    throw new NullReferenceException();
                return fullPath;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not determine the file path to the entry point executable file. " + ExceptionRenderer.RenderException(ex).Message, ex);
            }
        }

        public string GetStuffedCompanyName() => this.ResourceValues.RawCompanyName ?? "JetBrains";

        public string GetStuffedProductName() => this.ResourceValues.RawProductName ?? "Launcher";

        public string GetStuffedProductSemVersion() =>
            this.ResourceValues.RawProductSemVersion
            // the resources may have lost build and revision, so let's look for the full version and then have a fallback to it
            ?? GetStuffedProductVersion().ToString(4);

        public Version GetStuffedProductVersion() =>
            this.ResourceValues.RawProductVersion
            // no resource? fallback
            ?? new Version(1, 0, 0, 0);

        public bool IsInteractive() => m_IsInteractive;

        /// <summary>
        /// Precedence: the transitioned context's flag wins. Otherwise non-Windows always has a
        /// console, and on Windows only the Console compile-time mode keeps it. With the current
        /// Windows mode this returns true.
        /// </summary>
        public bool IsNoConsole()
        {
            if (_extctx != null)
                return _extctx.IsNoConsole;

            if (!IsRunningUnderWindows) // no windows - we can always use the console
                return false;

            return CompileTimeLauncherMode.Value != CompileTimeLauncherMode.LauncherMode.Console;
        }

        public bool IsNoSplash() => m_IsNoSplash;

        /// <summary>
        /// Detects Mono by whether the Mono.Runtime type can be resolved.
        /// </summary>
        public bool IsRunningOnMono()
        {
            Type t = Type.GetType("Mono.Runtime");
            return t != null;
        }

        readonly bool m_IsInteractive;

        readonly bool m_IsNoSplash;
        readonly bool m_IsWaitForAnyKey;

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool ShouldWaitForAnyKeyAtExit() => m_IsWaitForAnyKey;

        /// <summary>
        /// Reads the handle as a hex string, for example "1A2B" parses to 0x1A2B. It returns it
        /// only if User32 confirms the window still exists. A missing key, a parse failure or any
        /// exception all yield null.
        /// </summary>
        public unsafe void* TryGetSplashHwnd()
        {
            try
            {
                // try to get the splash from the AppDomainData
                string splashHwndHex = AppDomainData.Current.Data[AppDomainDataStore.Key.SplashHwndHex];
                if (string.IsNullOrEmpty(splashHwndHex))
                    return null;

                ulong uint64From16Hex;
                if (!ulong.TryParse(splashHwndHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint64From16Hex))
                    return null;

                // cast to hwnd
                void* pHwnd = (void*)(UIntPtr)uint64From16Hex;

                // if no such window, do not use it
                if (User32Dll.IsWindow(pHwnd) == 0)
                    return null;

                return pHwnd; // is an actual window
            }
            catch
            {
                return null;
            }
        }
    }
}
