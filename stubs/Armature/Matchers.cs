// Stand-in for Armature's unit matchers, unit sequence matchers and the build actions that find a constructor and
// the values of its parameters (see Builder.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Armature.Core.UnitMatchers
{
  /// <summary>A unit of the type with the token.</summary>
  public sealed class UnitInfoMatcher : IUnitMatcher
  {
    private readonly Type myType;
    private readonly object myToken;

    public UnitInfoMatcher(Type type, object token)
    {
      myType = type;
      myToken = token;
    }

    public bool Matches(UnitInfo unitInfo) => Equals(unitInfo.Id, myType) && Equals(unitInfo.Token, myToken);
    public bool Equals(IUnitMatcher other) => other is UnitInfoMatcher matcher && matcher.myType == myType && Equals(matcher.myToken, myToken);
    public override string ToString() => $"UnitInfoMatcher({myType.Name}:{myToken ?? "null"})";
  }

  /// <summary>The constructor unit of any type.</summary>
  public sealed class ConstructorMatcher : IUnitMatcher
  {
    public static readonly IUnitMatcher Instance = new ConstructorMatcher();
    public bool Matches(UnitInfo unitInfo) => unitInfo.Token == SpecialToken.Constructor;
    public bool Equals(IUnitMatcher other) => other is ConstructorMatcher;
  }

  /// <summary>The value of a parameter of the type (or, for a value given, of a type it can be given to).</summary>
  internal sealed class ParameterByTypeMatcher : IUnitMatcher
  {
    private readonly Type myType;
    private readonly bool myAssignable;

    public ParameterByTypeMatcher(Type type, bool assignable)
    {
      myType = type;
      myAssignable = assignable;
    }

    public bool Matches(UnitInfo unitInfo) => unitInfo.Token == SpecialToken.InjectValue && unitInfo.Id is ParameterInfo parameter &&
                                              (myAssignable ? parameter.ParameterType.IsAssignableFrom(myType) : parameter.ParameterType == myType);

    public bool Equals(IUnitMatcher other) => other is ParameterByTypeMatcher matcher && matcher.myType == myType;
  }

  /// <summary>The value of a parameter marked [Inject] with the point id.</summary>
  internal sealed class InjectPointMatcher : IUnitMatcher
  {
    private readonly object myPointId;
    public InjectPointMatcher(object pointId) { myPointId = pointId; }

    public bool Matches(UnitInfo unitInfo) => unitInfo.Token == SpecialToken.InjectValue && unitInfo.Id is ParameterInfo parameter &&
                                              Equals(parameter.GetCustomAttribute<InjectAttribute>()?.InjectionPointId, myPointId);

    public bool Equals(IUnitMatcher other) => other is InjectPointMatcher matcher && Equals(matcher.myPointId, myPointId);
  }
}

namespace Armature.Core.UnitMatchers.Parameters
{
  /// <summary>The value of any parameter.</summary>
  public sealed class ParameterValueMatcher : IUnitMatcher
  {
    public static readonly IUnitMatcher Instance = new ParameterValueMatcher();
    public bool Matches(UnitInfo unitInfo) => unitInfo.Token == SpecialToken.InjectValue && unitInfo.Id is ParameterInfo;
    public bool Equals(IUnitMatcher other) => other is ParameterValueMatcher;
  }
}

namespace Armature.Core.UnitSequenceMatcher
{
  public abstract class UnitSequenceMatcherBase : IUnitSequenceMatcher, IEnumerable<IUnitSequenceMatcher>
  {
    private readonly List<(object Stage, IBuildAction Action)> myActions = new List<(object, IBuildAction)>();

    public ICollection<IUnitSequenceMatcher> Children { get; } = new List<IUnitSequenceMatcher>();

    public void Add(IUnitSequenceMatcher child) => Children.Add(child);

    public IUnitSequenceMatcher AddBuildAction(object buildStage, IBuildAction buildAction)
    {
      myActions.Add((buildStage, buildAction));
      return this;
    }

    public abstract void GetBuildActions(IReadOnlyList<UnitInfo> sequence, int start, int weight, List<MatchedBuildAction> result);

    /// <summary>The unit at <paramref name="index"/> matched: this matcher's actions if it is the last, else its children's.</summary>
    protected void Matched(IReadOnlyList<UnitInfo> sequence, int index, int weight, List<MatchedBuildAction> result)
    {
      if (index == sequence.Count - 1)
        result.AddRange(myActions.Select(action => new MatchedBuildAction(action.Stage, action.Action, weight)));
      else
        foreach (var child in Children)
          child.GetBuildActions(sequence, index + 1, weight, result);
    }

    public IEnumerator<IUnitSequenceMatcher> GetEnumerator() => Children.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>Passes any sequence on to its children as if its units before the last were matched.</summary>
  public sealed class AnyUnitSequenceMatcher : UnitSequenceMatcherBase
  {
    public override void GetBuildActions(IReadOnlyList<UnitInfo> sequence, int start, int weight, List<MatchedBuildAction> result)
    {
      foreach (var child in Children)
        child.GetBuildActions(sequence, sequence.Count - 1, weight, result);
    }
  }

  /// <summary>Matches the last unit of the sequence.</summary>
  public sealed class LastUnitSequenceMatcher : UnitSequenceMatcherBase
  {
    private readonly IUnitMatcher myMatcher;
    private readonly int myWeight;

    public LastUnitSequenceMatcher(IUnitMatcher matcher, int weight = 0)
    {
      myMatcher = matcher;
      myWeight = weight;
    }

    public override void GetBuildActions(IReadOnlyList<UnitInfo> sequence, int start, int weight, List<MatchedBuildAction> result)
    {
      if (start == sequence.Count - 1 && myMatcher.Matches(sequence[start]))
        Matched(sequence, start, weight + 100 + myWeight, result);
    }

    public override string ToString() => $"{nameof(LastUnitSequenceMatcher)}<{myMatcher}>";
  }

  /// <summary>Matches a unit anywhere from the start on (a registration).</summary>
  public sealed class WildcardUnitSequenceMatcher : UnitSequenceMatcherBase
  {
    private readonly IUnitMatcher myMatcher;
    public WildcardUnitSequenceMatcher(IUnitMatcher matcher) { myMatcher = matcher; }

    public override void GetBuildActions(IReadOnlyList<UnitInfo> sequence, int start, int weight, List<MatchedBuildAction> result)
    {
      for (var i = start; i < sequence.Count; i++)
        if (myMatcher.Matches(sequence[i]))
          Matched(sequence, i, weight + 10, result);
    }

    public override string ToString() => $"{nameof(WildcardUnitSequenceMatcher)}<{myMatcher}>";
  }

  /// <summary>Matches the unit right at the start (what its parent registration creates).</summary>
  public sealed class StrictUnitSequenceMatcher : UnitSequenceMatcherBase
  {
    private readonly IUnitMatcher myMatcher;
    public StrictUnitSequenceMatcher(IUnitMatcher matcher) { myMatcher = matcher; }

    public override void GetBuildActions(IReadOnlyList<UnitInfo> sequence, int start, int weight, List<MatchedBuildAction> result)
    {
      if (start < sequence.Count && myMatcher.Matches(sequence[start]))
        Matched(sequence, start, weight + 100, result);
    }

    public override string ToString() => $"{nameof(StrictUnitSequenceMatcher)}<{myMatcher}>";
  }
}

namespace Armature.Core.BuildActions
{
  /// <summary>Runs its actions in order until one builds the unit.</summary>
  public sealed class OrderedBuildActionContainer : IBuildAction, IEnumerable<IBuildAction>
  {
    private readonly List<IBuildAction> myActions = new List<IBuildAction>();

    public void Add(IBuildAction action) => myActions.Add(action);

    public void Process(IBuildSession buildSession)
    {
      foreach (var action in myActions)
      {
        action.Process(buildSession);
        if (buildSession.BuildResult.HasValue) break;
      }
    }

    /// <summary>Nothing: the actions put in one (picking a constructor, a parameter's value) have nothing to do after.</summary>
    public void PostProcess(IBuildSession buildSession) { }

    public IEnumerator<IBuildAction> GetEnumerator() => myActions.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public abstract class SimpleBuildAction : IBuildAction
  {
    public abstract void Process(IBuildSession buildSession);
    public void PostProcess(IBuildSession buildSession) { }
  }
}

namespace Armature.Core.BuildActions.Constructor
{
  /// <summary>The constructor marked [Inject], if the type has one.</summary>
  public sealed class GetInjectPointConstructorBuildAction : BuildActions.SimpleBuildAction
  {
    public override void Process(IBuildSession buildSession)
    {
      var constructor = buildSession.BuildSequence.Last().GetUnitTypeSafe().GetConstructors().FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute)));
      if (constructor != null) buildSession.BuildResult = new BuildResult(constructor);
    }
  }

  /// <summary>The public constructor with the most parameters.</summary>
  public sealed class GetLongestConstructorBuildAction : BuildActions.SimpleBuildAction
  {
    public static readonly IBuildAction Instance = new GetLongestConstructorBuildAction();

    public override void Process(IBuildSession buildSession)
    {
      var constructor = buildSession.BuildSequence.Last().GetUnitTypeSafe().GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
      if (constructor != null) buildSession.BuildResult = new BuildResult(constructor);
    }
  }
}

namespace Armature.Core.BuildActions.Parameter
{
  /// <summary>For a parameter marked [Inject(id)], the unit of its type with the id as the token.</summary>
  public sealed class CreateParameterValueForInjectPointBuildAction : BuildActions.SimpleBuildAction
  {
    public static readonly IBuildAction Instance = new CreateParameterValueForInjectPointBuildAction();

    public override void Process(IBuildSession buildSession)
    {
      var parameter = (ParameterInfo) buildSession.BuildSequence.Last().Id;
      var inject = parameter.GetCustomAttribute<InjectAttribute>();
      if (inject != null) buildSession.BuildResult = buildSession.BuildUnit(new UnitInfo(parameter.ParameterType, inject.InjectionPointId));
    }
  }

  /// <summary>The unit of the parameter's type.</summary>
  public sealed class CreateParameterValueBuildAction : BuildActions.SimpleBuildAction
  {
    public static readonly IBuildAction Instance = new CreateParameterValueBuildAction();

    public override void Process(IBuildSession buildSession) =>
      buildSession.BuildResult = buildSession.BuildUnit(new UnitInfo(((ParameterInfo) buildSession.BuildSequence.Last().Id).ParameterType, null));
  }

  /// <summary>The parameter's default value, if it has one.</summary>
  public sealed class GetDefaultParameterValueBuildAction : BuildActions.SimpleBuildAction
  {
    public static readonly IBuildAction Instance = new GetDefaultParameterValueBuildAction();

    public override void Process(IBuildSession buildSession)
    {
      var parameter = (ParameterInfo) buildSession.BuildSequence.Last().Id;
      if (parameter.HasDefaultValue) buildSession.BuildResult = new BuildResult(parameter.DefaultValue);
    }
  }
}
