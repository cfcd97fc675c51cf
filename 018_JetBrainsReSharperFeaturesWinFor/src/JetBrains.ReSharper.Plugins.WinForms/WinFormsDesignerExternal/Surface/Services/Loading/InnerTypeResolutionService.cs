/*
 * Exposes the designer's ITypeResolutionService contract over a shared JetTypeResolutionService.
 * Construction feeds the given type-to-assembly entries into that service's lookup table. Assembly
 * lookups go to its loader. Type lookups run through HandleResolutionExceptions, which returns
 * null on failure unless throwing was requested, and reports unreadable assembly images through
 * the shared core-exception property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Loading
{
  public class InnerTypeResolutionService : ITypeResolutionService
  {
    [NotNull] private readonly JetTypeResolutionService myCommonTypeResolutionService;
    /// <summary>
    /// Viewable property that is set when an assembly image cannot be read; observers receive the
    /// reported ExternalException.
    /// </summary>
    [NotNull] private readonly IViewableProperty<ExternalException> myCoreException;

    public InnerTypeResolutionService(
      [NotNull] JetTypeResolutionService commonTypeResolutionService,
      [NotNull] IEnumerable<string> typeToAssemblyCache,
      [NotNull] IViewableProperty<ExternalException> coreException)
    {
      myCommonTypeResolutionService = commonTypeResolutionService;
      myCoreException = coreException;
      commonTypeResolutionService.UpdateTypeToAssemblyCache(typeToAssemblyCache);
    }

    public Assembly GetAssembly(AssemblyName name)
    {
      return GetAssembly(name, false);
    }

    public Assembly GetAssembly(AssemblyName name, bool throwOnError)
    {
      // Looks the assembly up by its full display name; null means the loader could not resolve
      // it.
      var result = myCommonTypeResolutionService.Loader.SafeGetAssemblyByName(name.FullName);
      if (result != null) return result;

      if (throwOnError)
        throw new TypeLoadException($"Failed to load assembly {name}");

      return null;
    }

    public Type GetType(string name)
    {
      return HandleResolutionExceptions(() => myCommonTypeResolutionService.GetType(name, false));
    }

    public Type GetType(string name, bool throwOnError)
    {
      return HandleResolutionExceptions(() => myCommonTypeResolutionService.GetType(name, false), throwOnError);
    }

    public Type GetType(string name, bool throwOnError, bool ignoreCase)
    {
      return HandleResolutionExceptions(() => myCommonTypeResolutionService.GetType(name, throwOnError), throwOnError);
    }

    public void ReferenceAssembly(AssemblyName name)
    {
      myCommonTypeResolutionService.ReferenceAssembly(name);
    }

    public string GetPathOfAssembly(AssemblyName name)
    {
      return myCommonTypeResolutionService.GetPathOfAssembly(name);
    }

    /// <summary>
    /// Catches any exception from the lookup. A BadImageFormatException is also published with the
    /// id "Core3BadImageFormatException" and Silent presentation. The exception is rethrown only
    /// when throwOnError is true.
    /// </summary>
    private Type HandleResolutionExceptions(Func<Type> action, bool throwOnError = false)
    {
      try
      {
        return action.Invoke();
      }
      catch (Exception e)
      {
        if (e is BadImageFormatException)
        {
          myCoreException.Value = new ExternalException(
            "Core3" + e.GetType().Name, e.Message, ExceptionPresentation.Silent);
        }
        if (throwOnError)
        {
          throw;
        }
        return null;
      }
    }
  }
}
