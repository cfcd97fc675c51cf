/*
 * Wraps CLR hosting steps for the launcher: it obtains a domain setup and evidence from the
 * runtime host, creates the "Entryway" domain, loads assemblies, and resolves types and static
 * methods. Host calls report HRESULT failure as null out values rather than exceptions. Lookup and
 * load failures are rethrown as LauncherException with names quoted in the message, and the
 * assembly location is attached when it can be read.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using JetBrains.Launcher.Msil.BorrowFromShell;

namespace JetBrains.Launcher.Msil
{
    internal static class CRunClrUtil
    {
        /// <summary>
        /// Each output is nulled independently when its host call fails. The evidence is taken from
        /// the host's default domain.
        /// </summary>
        public static void CreateAppDomainSetup(out AppDomainSetup adsetup, out Evidence evidence)
        {
            ICorRuntimeHost host = CorRuntimeHosts.Current;

            object oAdSetup;
            if (Constants.FAILED(host.CreateDomainSetup(out oAdSetup))) adsetup = null;
            else adsetup = (AppDomainSetup)oAdSetup;

            object oDomain;
            if (Constants.FAILED(host.GetDefaultDomain(out oDomain))) evidence = null;
            else evidence = ((AppDomain)oDomain).Evidence;
        }

        /// <summary>
        /// A failed HRESULT yields a null domain, not an exception, so callers must check it.
        /// </summary>
        public static void CreateDomainEx(AppDomainSetup adsetup, Evidence evidence, out AppDomain appdomain)
        {
            object oNewDomain;
            if (Constants.FAILED(CorRuntimeHosts.Current.CreateDomainEx("Entryway", adsetup, evidence, out oNewDomain))) appdomain = null;
            else appdomain = (AppDomain)oNewDomain;
        }

        /// <summary>
        /// Searches public and non-public static methods. A null result and a thrown exception,
        /// such as AmbiguousMatchException for overloads, both end in LauncherException. Only the
        /// thrown case sets the inner exception.
        /// </summary>
        public static MethodInfo GetStaticMethod(Type oType, string sMethodName)
        {
            Exception inner = null;

            LauncherException result;
            try
            {
                MethodInfo staticMethod = oType.GetMethod(sMethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (staticMethod != null)
                    return staticMethod;
            }
            catch (Exception ex)
            {
                inner = ex;
            }

            result = new LauncherException(
                "The static method " + StringUtil.QuoteIfNeeded(sMethodName)
                + " could not be found in the type " + StringUtil.QuoteIfNeeded(oType.FullName)
                + " in the assembly " + StringUtil.QuoteIfNeeded(oType.Assembly.FullName) + ".",
                inner);

            // Attaching the location is best-effort; any failure while reading it leaves Data
            // unchanged and still throws the original result.
            try
            {
                string location = oType.Assembly.Location;
                result.Data["AssemblyLocation"] = string.IsNullOrEmpty(location) ? "<assembly location unavailable>" : location;
            }
            catch { /* Ignore */ }
            throw result;
        }

        /// <summary>
        /// The lookup is case-insensitive. With throwOnError set, a missing type throws, and that
        /// exception becomes the inner exception of the LauncherException.
        /// </summary>
        public static Type GetType(Assembly oAssembly, string sClassName)
        {
            Exception inner = null;

            try
            {
                Type result = oAssembly.GetType(sClassName, throwOnError: true, ignoreCase: true);
                if (result == null)
                    throw new NullReferenceException("Found the type successfully, but the object is NULL.");
                return result;
            }
            catch (Exception ex)
            {
                inner = ex;
            }

            LauncherException exe = new LauncherException("The type " + StringUtil.QuoteIfNeeded(sClassName) + " could not be found in the assembly " + StringUtil.QuoteIfNeeded(oAssembly.FullName) + ".", inner);
            try
            {
                string location = oAssembly.Location;
                exe.Data["AssemblyLocation"] = string.IsNullOrEmpty(location) ? "<assembly location unavailable>" : location;
            }
            catch { /* Ignore */ }
            throw exe;
        }

        /// <summary>
        /// Loads by display name into the given domain; any failure, including a null result, is
        /// wrapped in LauncherException.
        /// </summary>
        public static Assembly LoadAssembly(AppDomain oAppDomain, string sAssemblyName)
        {
            try
            {
                Assembly loaded = oAppDomain.Load(new AssemblyName(sAssemblyName));
                if (loaded == null)
                    throw new NullReferenceException("The loaded assembly is NULL.");
                return loaded;
            }
            catch (Exception ex)
            {
                throw new LauncherException("The assembly " + StringUtil.QuoteIfNeeded(sAssemblyName) + " could not be loaded by its name.", ex);
            }
        }

        /// <summary>
        /// Only the current domain is accepted. Any other domain raises NotSupportedException,
        /// which is wrapped in LauncherException like every other failure.
        /// </summary>
        public static Assembly LoadAssemblyFromFile(AppDomain oAppDomain, string sAssemblyFile)
        {
            try
            {
                if (oAppDomain != AppDomain.CurrentDomain)
                    throw new NotSupportedException("Loading into another appdoman not implemented yet.");
                Assembly loaded = Assembly.LoadFrom(sAssemblyFile);
                if (loaded == null)
                    throw new NullReferenceException("The loaded assembly is NULL.");
                return loaded;
            }
            catch (Exception ex)
            {
                throw new LauncherException("The assembly " + StringUtil.QuoteIfNeeded(sAssemblyFile) + " could not be loaded by its file path.", ex);
            }
        }
    }
}
