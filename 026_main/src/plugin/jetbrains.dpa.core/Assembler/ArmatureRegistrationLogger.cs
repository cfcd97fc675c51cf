/*
 * Records, for each object an Armature build produces, which requested types led to its concrete
 * type. GetSequenceMatcher returns a matcher that attaches the private build action to a given
 * build stage. After each build, that action adds to the dictionary exposed as InstantiatedTypes,
 * keyed by the result's runtime type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armature.Core;

namespace DPA.Plugin.Assembler
{
  public class ArmatureRegistrationLogger
  {
    public Dictionary<Type, HashSet<Type>> InstantiatedTypes => myLogger.UsedTypes;
    public IUnitSequenceMatcher GetSequenceMatcher(object buildStage)
    {
      // TypeMatcher accepts any unit that is not a special token and has a unit type, so every
      // such typed request is logged.
      return new Armature.Core.UnitSequenceMatcher.LastUnitSequenceMatcher(TypeMatcher.Instance, 0)
        .AddBuildAction(buildStage, myLogger);
    }

    private readonly CreatedClassLogger myLogger = new CreatedClassLogger();

    private class CreatedClassLogger : IBuildAction
    {
      public void Process(IBuildSession buildSession)
      {
      }

      public void PostProcess(IBuildSession buildSession)
      {
        var optional = buildSession.BuildResult;
        if (!optional.HasValue)
        {
          return;
        }

        var t = optional.Value.GetType();
        // The requested type is the Id of the last unit in the build sequence. It is null when
        // that Id is not a Type, and null is then stored in the set.
        var requestedType = buildSession.BuildSequence.Last().Id as Type;
        if (!UsedTypes.TryGetValue(t, out var requestedTypes))
        {
          UsedTypes.Add(t, new HashSet<Type>() { requestedType });
        }
        else
        {
          requestedTypes.Add(requestedType);
        }
      }

      public readonly Dictionary<Type, HashSet<Type>> UsedTypes = new Dictionary<Type, HashSet<Type>>();
    }

    private class TypeMatcher : IUnitMatcher
    {
      private TypeMatcher() { }

      public bool Equals(IUnitMatcher other)
      {
        return Equals((object)this, other);
      }

      public bool Matches(UnitInfo unitInfo)
      {
        var unitTypeSafe = unitInfo.GetUnitTypeSafe();
        return !SpecialToken.IsSpecial(unitInfo.Token) && unitTypeSafe != null;
      }

      public static readonly IUnitMatcher Instance = new TypeMatcher();
    }
  }
}
