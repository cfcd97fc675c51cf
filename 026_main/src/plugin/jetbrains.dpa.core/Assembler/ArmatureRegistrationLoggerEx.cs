/*
 * Writes Armature scope diagnostics to the verbose log: the types a scope actually instantiated,
 * and its registrations marked by whether they were used. Registrations are found by running a
 * regex over the text of each top-level matcher. They are compared by simple type name with the
 * requested types gathered by the scope's RegistrationLogger.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Armature.Core;
using Armature.Core.UnitSequenceMatcher;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Assembler
{
  public static class ArmatureRegistrationLoggerEx
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(ArmatureRegistrationLoggerEx));
    /// <summary>
    /// Group 1 greedily captures the text between "UnitInfoMatcher" plus any one character and
    /// ":null" plus any one character.
    /// </summary>
    private static readonly Regex ourInfoMatcher = new Regex(@".*UnitInfoMatcher.(.*):null.", RegexOptions.Compiled);

    private static IEnumerable<string> GetAllRegisteredTypes(StandardScope scope)
    {
      // ReSharper disable once PossibleNullReferenceException
      foreach (var unitSequenceMatcher in scope.Builder.Children)
      {
        // Only the direct children of the scope's builder are examined, and a child whose text
        // does not match is skipped.
        var match = ourInfoMatcher.Match(unitSequenceMatcher.ToString());
        if (match.Success)
          yield return match.Groups[1].Value;
      }
    }

    private static void Print(this IUnitSequenceMatcher matcher, string prefix = "")
    {
      // Each nested level is indented four more spaces, and descent stops at
      // LastUnitSequenceMatcher nodes. A matcher's own line is logged once per child before that
      // child is printed.
      var newPrefix = prefix + "    ";
      if (matcher is LastUnitSequenceMatcher)
        return;

      foreach (var unitSequenceMatcher in matcher.Children)
      {
        ourLogger.Verbose($"{prefix}{matcher}");
        Print(unitSequenceMatcher, newPrefix);
      }
    }

    public static void PrintInstantiations(this StandardScope scope)
    {
      int num = 0;
      ourLogger.Verbose("Instantiations in " + scope.GetType().Name);
      ourLogger.Verbose("------------------------------------");
      foreach (var instantiatedType in scope.RegistrationLogger.InstantiatedTypes)
        ourLogger.Verbose($"{++num}# {instantiatedType.Key} ({string.Join(",", instantiatedType.Value)})");
      ourLogger.Verbose("------------------------------------");
    }

    public static void PrintRegistrations(this StandardScope scope)
    {
      // Requested types are reduced to their simple Name so they can be compared with the names
      // captured from matcher text. Types with the same name in different namespaces therefore
      // count as one.
      var instantiations = scope.RegistrationLogger.InstantiatedTypes.Values
        .SelectMany(t => t)
        .Select(t => t.Name)
        .ToJetHashSet();

      var registrationInfos = GetAllRegisteredTypes(scope)
        .Select(registration => new { registration, wasInstantiated = instantiations.Contains(registration) });
      ourLogger.Verbose("Instantiations in " + scope.GetType().Name);
      ourLogger.Verbose("------------------------------------");
      foreach (var registrationInfo in registrationInfos)
        ourLogger.Verbose(
          $"{registrationInfo.registration} {(registrationInfo.wasInstantiated ? "" : "*Not Used")}");
      ourLogger.Verbose("------------------------------------");
    }
  }
}
