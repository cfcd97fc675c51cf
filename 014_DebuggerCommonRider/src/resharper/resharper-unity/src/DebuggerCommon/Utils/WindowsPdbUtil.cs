/*
 * Splits a PDB namespace string into a version token and a name that starts with 'T' for a type or
 * 'U' for a namespace. Input with fewer than two tokens, or with any other prefix, is kept whole
 * as a namespace with no version.
 */
using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;

namespace Debugger.Common.Utils
{
  public static class WindowsPdbUtil
  {
    /// <summary>
    /// Parses winmd namespace in form "USystem TUnityEngine"
    /// </summary>
    /// <param name="namespace">Namespace to parse</param>
    public static IManagedImport ParseNamespace([NotNull] string @namespace)
    {
      var namespaceSplit = @namespace.Split(new[] {' '}, System.StringSplitOptions.RemoveEmptyEntries);
      if (namespaceSplit.Length < 2)
        return new ManagedImport(null, @namespace, null, MetadataToken.Nil);

      var version = namespaceSplit[0];
      var rawTypeOrNamespace = namespaceSplit[1];
      // Tokens after the second are ignored. For "USystem TUnityEngine", the version is "USystem"
      // and the 'T' branch gives the type "UnityEngine".
      switch (rawTypeOrNamespace[0])
      {
        case 'T':
          var type = rawTypeOrNamespace.Substring(1);
          return new ManagedImport(version, null, type, MetadataToken.Nil);
        case 'U':
          var ns = rawTypeOrNamespace.Substring(1);
          return new ManagedImport(version, ns, null, MetadataToken.Nil);
        default:
          return new ManagedImport(null, @namespace, null, MetadataToken.Nil);
      }
    }
  }
}
