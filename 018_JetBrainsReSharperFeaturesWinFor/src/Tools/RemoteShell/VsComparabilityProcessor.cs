/*
 * Decides whether load failures come from Visual Studio assemblies. HasVsRelatedErrors returns
 * true at the first FileNotFoundException whose message names a listed assembly.
 */
using System.Collections.Generic;
using System.IO;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External
{
  public class VsComparabilityProcessor
  {
    private static readonly List<string> vsCorrespondedAssemblies = new List<string> { "envdte" };

    public static string ComparabilityProblemMessage => "Unable to load Windows Forms Designer because one or more controls are using Visual Studio related assemblies";

    public static bool HasVsRelatedErrors(IEnumerable<System.Exception> exceptions)
    {
      foreach (var ex in exceptions)
      {
        if (ex is FileNotFoundException)
        {
          foreach (var correspondedAssembly in vsCorrespondedAssemblies)
          {
            // Lowercasing makes the match case-insensitive, so every entry in the list must be
            // lowercase.
            if (ex.Message.ToLower().Contains(correspondedAssembly))
              return true;
          }
        }
      }

      return false;
    }
  }
}
