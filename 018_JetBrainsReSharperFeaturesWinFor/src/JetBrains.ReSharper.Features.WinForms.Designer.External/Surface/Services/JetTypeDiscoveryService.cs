/*
 * Lets the designer discover types by scanning the exported types of every assembly the loader
 * lists as searchable. It returns a new list of those assignable to the given base type, or all of
 * them when the base type is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using JetBrains.Annotations;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Loading;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class JetTypeDiscoveryService : ITypeDiscoveryService
  {
    [NotNull] private readonly JetTypeResolutionService myTypeResolutionService;

    public JetTypeDiscoveryService([NotNull] JetTypeResolutionService typeResolutionService)
    {
      myTypeResolutionService = typeResolutionService;
    }

    public ICollection GetTypes(Type baseType, bool excludeGlobalTypes)
    {
      var result = new List<Type>();
      var setOfAssemblies = myTypeResolutionService.Loader.SearchableAssemblies;

      foreach (var assembly in setOfAssemblies)
        foreach (var curClassType in assembly.ExportedTypes)
          if (baseType == null || baseType.IsAssignableFrom(curClassType))
            result.Add(curClassType);

      return result;
    }
  }
}
