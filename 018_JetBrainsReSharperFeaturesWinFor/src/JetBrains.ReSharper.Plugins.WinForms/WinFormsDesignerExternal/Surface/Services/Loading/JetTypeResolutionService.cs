/*
 * Resolves type names for the designer against three sources. The first is a type cache, filled at
 * construction with the types of the assemblies already loaded in the current AppDomain. The
 * second is a table from bare type names to assembly names, supplied through
 * UpdateTypeToAssemblyCache. The third is the Loader, which searches the reference-assembly
 * directories. Types loaded by assembly-qualified name are added to the cache, so repeating the
 * same string skips the loader.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Metadata.Utils;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Loading
{
  public class JetTypeResolutionService
  {
    [NotNull] private readonly ISignal<FilePath> myAddProjectAssembly;
    /// <summary>
    /// Keyed both by plain full names from the AppDomain scan and by the exact strings passed to
    /// GetTypeInternal or GetType(name, assembly).
    /// </summary>
    [NotNull] private readonly Dictionary<string, Type> myTypeCache;
    [NotNull] private readonly Dictionary<string, string> myTypeNameToAssemblyCache = new Dictionary<string, string>();

    public JetTypeResolutionService(
      [NotNull] IEnumerable<FileSystemPath> referenceAssemblies,
      [NotNull] ISignal<FilePath> addProjectAssembly,
      [NotNull] ILogger logger)
    {
      myAddProjectAssembly = addProjectAssembly;
      myTypeCache = new Dictionary<string, Type>();

      var currentDomainAssemblies = AppDomain.CurrentDomain.GetAssemblies();
      foreach (var assembly in currentDomainAssemblies)
      {
        // An assembly whose GetTypes throws contributes no types at all; the scan moves on to the
        // next one.
        try
        {
          foreach (var type in assembly.GetTypes())
          {
            if (type.FullName != null) 
              myTypeCache[type.FullName] = type;
          }
        }
        catch (Exception)
        {
        }
      }
    
      // The directory that holds the EnvDTE assembly is searched as well as those of the reference
      // assemblies; Distinct drops repeats.
      var extraParentDirectory = FileSystemPath.Parse(typeof(EnvDTE.Document).Assembly.Location, FileSystemPathInternStrategy.INTERN).Directory;
      var directories = referenceAssemblies.Select(asm => asm.Directory).ToList();
      directories.Add(extraParentDirectory);
      Loader = new WinFormsDesignerAssemblyLoader(logger, directories.Distinct().ToArray());
    }

    public WinFormsDesignerAssemblyLoader Loader { get; }
    
    public Assembly GetAssembly(string fullAssemblyName)
    {

      return Loader.SafeGetAssemblyByName(fullAssemblyName);
    }

    public Assembly GetAssembly(AssemblyName name, bool throwOnError)
    {
      var result = Loader.SafeGetAssemblyByName(name.FullName);
      if (result != null) return result;

      if (throwOnError)
        throw new TypeLoadException($"Failed to load assembly {name}");
      return null;
    }

    /// <summary>
    /// A name containing "[" or "`" is parsed by CodeTypeReference into a base name and type
    /// arguments; any other name is used unchanged. The base and each argument are tried first
    /// through the type-to-assembly table, then directly. A resolved base is closed over the
    /// argument types.
    /// </summary>
    public Type GetType(string name, bool throwOnError)
    {
      var typeReference = new CodeTypeReference(name);
      var baseName = name.Contains("[") || name.Contains("`") ? typeReference.BaseType : name;
      var type = TryGetFromPredefinedTypeCache(baseName, out var t) ? t : GetTypeInternal(baseName);
      if (typeReference.TypeArguments.Count != 0 && type != null)
      {
        var types = new List<Type>();
        foreach (CodeTypeReference argument in typeReference.TypeArguments)
        {
          types.Add(TryGetFromPredefinedTypeCache(argument.BaseType, out var tp) ? tp : GetTypeInternal(argument.BaseType));
        }

        type = type.MakeGenericType(types.ToArray());
      }

      return type;
    }
    private Type GetTypeInternal(string name)
    {
      if (myTypeCache.TryGetValue(name, out var t))
        return t;
      var indexOfComma = name.IndexOf(",", StringComparison.Ordinal);
      if (indexOfComma <= 0)
      {
        return null;
      }

      var typeName = name;
      var assemblyTypeName = typeName.Substring(0, indexOfComma);
      var assemblyName = typeName.Substring(indexOfComma + 1, name.Length - indexOfComma - 1).Trim();
      try
      {
        var assembly = Loader.SafeGetAssemblyByName(assemblyName);
        var type = Loader.SafeGetType(assemblyTypeName, assembly);
        if (type == null) return null;
        myTypeCache[typeName] = type;
        return type;
      }
      catch (BadImageFormatException)
      {
        // Retries with the bare type name, which has no comma, so it succeeds only if that name is
        // already in the cache.
        return GetTypeInternal(assemblyTypeName);
      }
    }
    /// <summary>
    /// The cache is checked by name alone, so a cached type is returned whatever assembly is
    /// passed.
    /// </summary>
    public Type GetType([NotNull] string name, [NotNull] Assembly assembly)
    {
      if (myTypeCache.TryGetValue(name, out var t))
        return t;

      var type = Loader.SafeGetType(name, assembly);
      if (type != null)
      {
        myTypeCache[name] = type;
      }

      return type;
    }

    public void ReferenceAssembly(AssemblyNameInfo name)
    {
      var loadedAssemblyPath = Loader.GetLoadedAssemblyPath(name.FullName);
      if (loadedAssemblyPath != null)
      {
        myAddProjectAssembly.Fire(new FilePath(loadedAssemblyPath.FullPath, false));
      }
    }

    public void AddSearchableDirectory(FileSystemPath directoryPath)
    {
      Loader.AddDirectory(directoryPath);
    }

    public void ReferenceAssembly(AssemblyName name)
    {
      var assemblyPath = GetPathOfAssembly(name);
      if (assemblyPath != null)
        myAddProjectAssembly.Fire(new FilePath(assemblyPath, false));
    }

    [CanBeNull]
    public string GetPathOfAssembly(AssemblyName name)
    {
      return Loader.GetLoadedAssemblyPath(name.FullName)?.FullPath;
    }

    private bool TryGetFromPredefinedTypeCache(string name, out Type type)
    {
      type = null;
      if (!myTypeNameToAssemblyCache.ContainsKey(name))
        return false;
      var fullName = name + ", " + myTypeNameToAssemblyCache[name];
      type = GetTypeInternal(fullName);
      return type != null;
    }

    /// <summary>
    /// Each entry has the form "type|assembly", e.g. "Ns.Foo|MyAsm" maps Ns.Foo to MyAsm. Only the
    /// first and last segments are used. An entry without '|' maps a name to itself, and later
    /// entries overwrite earlier ones.
    /// </summary>
    public void UpdateTypeToAssemblyCache(IEnumerable<string> typeToAssemblyCache)
    {
      foreach (var strings in typeToAssemblyCache)
      {
        var typeName = strings.Split('|').First();
        var assemblyName = strings.Split('|').Last();
        myTypeNameToAssemblyCache[typeName] = assemblyName;
      }
    }
  }
}
