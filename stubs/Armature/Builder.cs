// Stand-in for Armature (a third-party dependency injection library that no registry serves): a builder holds a tree
// of unit sequence matchers, each carrying build actions per build stage. Building a unit (a type with an optional
// token, a type's constructor, a constructor's parameter) runs, stage after stage, the action of the heaviest matcher
// that matches the sequence of units being built, until one gives a value; a unit no matcher builds is asked of the
// parent builders. Registrations (`Treat<T>()...`) add matchers; the builder's owner adds those that pick a
// constructor and give parameter values, so instances are made by real constructor injection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Armature.Core;
using Armature.Core.UnitMatchers;
using Armature.Core.UnitSequenceMatcher;

namespace Armature.Core
{
  public sealed class Token
  {
    private readonly string myName;
    public Token(string name) { myName = name; }
    public override string ToString() => myName;
  }

  /// <summary>Tokens of the units that are not types: a type's constructor and the value of a parameter.</summary>
  public static class SpecialToken
  {
    public static readonly Token Constructor = new Token("Constructor");
    public static readonly Token InjectValue = new Token("InjectValue");

    public static bool IsSpecial(object token) => token == Constructor || token == InjectValue;
  }

  public sealed class UnitInfo
  {
    public UnitInfo(object id, object token)
    {
      Id = id;
      Token = token;
    }

    /// <summary>A type, or the ParameterInfo of a parameter.</summary>
    public object Id { get; }
    public object Token { get; }

    public Type GetUnitTypeSafe() => Id as Type;

    public override string ToString() => $"{(Id as Type)?.Name ?? Id}:{Token ?? "null"}";
  }

  public static class BuildStage
  {
    public static readonly object Cache = "Cache";
    public static readonly object Initialize = "Initialize";
    public static readonly object Create = "Create";
  }

  public readonly struct BuildResult
  {
    public BuildResult(object value)
    {
      Value = value;
      HasValue = true;
    }

    public bool HasValue { get; }
    public object Value { get; }
  }

  public interface IBuildSession
  {
    /// <summary>The units being built, the one this session builds last.</summary>
    IReadOnlyList<UnitInfo> BuildSequence { get; }
    BuildResult BuildResult { get; set; }

    /// <summary>Builds a unit needed for the one being built.</summary>
    BuildResult BuildUnit(UnitInfo unitInfo);
  }

  public interface IBuildAction
  {
    void Process(IBuildSession buildSession);
    void PostProcess(IBuildSession buildSession);
  }

  public interface IUnitMatcher : IEquatable<IUnitMatcher>
  {
    bool Matches(UnitInfo unitInfo);
  }

  public sealed class MatchedBuildAction
  {
    public MatchedBuildAction(object stage, IBuildAction action, int weight)
    {
      Stage = stage;
      Action = action;
      Weight = weight;
    }

    public object Stage { get; }
    public IBuildAction Action { get; }
    public int Weight { get; }
  }

  public interface IUnitSequenceMatcher
  {
    ICollection<IUnitSequenceMatcher> Children { get; }

    /// <summary>Adds the actions that apply to the sequence's units from <paramref name="start"/> on.</summary>
    void GetBuildActions(IReadOnlyList<UnitInfo> sequence, int start, int weight, List<MatchedBuildAction> result);

    IUnitSequenceMatcher AddBuildAction(object buildStage, IBuildAction buildAction);
  }

  /// <summary>The registrations of a builder: its top-level unit sequence matchers.</summary>
  public class BuildPlansCollection : IEnumerable<IUnitSequenceMatcher>
  {
    private readonly List<IUnitSequenceMatcher> myChildren = new List<IUnitSequenceMatcher>();

    public IEnumerable<IUnitSequenceMatcher> Children => myChildren;

    public void Add(IUnitSequenceMatcher matcher) => myChildren.Add(matcher);

    /// <summary>Starts the registration of how units of type T (with the token) are built.</summary>
    public TreatingTuner<T> Treat<T>(object token = null)
    {
      var matcher = new WildcardUnitSequenceMatcher(new UnitInfoMatcher(typeof(T), token));
      Add(matcher);
      return new TreatingTuner<T>(matcher);
    }

    public IEnumerator<IUnitSequenceMatcher> GetEnumerator() => myChildren.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class ArmatureException : Exception
  {
    public ArmatureException(string message) : base(message) { }
  }
}

namespace Armature
{
  /// <summary>Marks the constructor to use, or a parameter whose value is built with the point id as its token.</summary>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Parameter)]
  public sealed class InjectAttribute : Attribute
  {
    public InjectAttribute(object injectionPointId = null) { InjectionPointId = injectionPointId; }

    public object InjectionPointId { get; }
  }

  public class Builder : BuildPlansCollection
  {
    private static readonly object ourBuildLock = new object();
    private readonly object[] myStages;
    private readonly Builder[] myParents;

    public Builder(object[] stages, params Builder[] parentBuilders)
    {
      myStages = stages;
      myParents = parentBuilders ?? new Builder[0];
    }

    /// <summary>Builds a T; the arguments are the values of the constructor parameters of their types.</summary>
    public T Build<T>(params object[] arguments) => (T) Build(new UnitInfo(typeof(T), null), arguments);

    public BuildUsingToken UsingToken(object token) => new BuildUsingToken(this, token);

    internal object Build(UnitInfo unit, object[] arguments)
    {
      var argumentMatchers = (arguments ?? new object[0]).Select(argument => new LastUnitSequenceMatcher(
        new ParameterByTypeMatcher(argument.GetType(), true), 1000).AddBuildAction(BuildStage.Create, new InstanceBuildAction(argument))).ToList();
      lock (ourBuildLock)
      {
        var result = BuildUnit(new[] {unit}, argumentMatchers);
        if (!result.HasValue) throw new ArmatureException($"Unit {unit} is not built: nothing registered builds it");
        return result.Value;
      }
    }

    internal BuildResult BuildUnit(IReadOnlyList<UnitInfo> sequence, List<IUnitSequenceMatcher> argumentMatchers)
    {
      var matched = new List<MatchedBuildAction>();
      foreach (var matcher in Children.Concat(argumentMatchers))
        matcher.GetBuildActions(sequence, 0, 0, matched);

      var session = new Session(this, sequence, argumentMatchers);
      var processed = new List<IBuildAction>();
      foreach (var stage in myStages)
      {
        var action = matched.Where(m => Equals(m.Stage, stage)).OrderByDescending(m => m.Weight).FirstOrDefault()?.Action;
        if (action == null) continue;
        processed.Add(action);
        action.Process(session);
        if (session.BuildResult.HasValue) break;
      }
      for (var i = processed.Count - 1; i >= 0; i--)
        processed[i].PostProcess(session);

      if (session.BuildResult.HasValue) return session.BuildResult;
      foreach (var parent in myParents)
      {
        var result = parent.BuildUnit(sequence, argumentMatchers);
        if (result.HasValue) return result;
      }
      return default;
    }

    public readonly struct BuildUsingToken
    {
      private readonly Builder myBuilder;
      private readonly object myToken;

      internal BuildUsingToken(Builder builder, object token)
      {
        myBuilder = builder;
        myToken = token;
      }

      public T Build<T>() => (T) myBuilder.Build(new UnitInfo(typeof(T), myToken), null);
    }

    private sealed class Session : IBuildSession
    {
      private readonly Builder myBuilder;
      private readonly List<IUnitSequenceMatcher> myArgumentMatchers;

      public Session(Builder builder, IReadOnlyList<UnitInfo> sequence, List<IUnitSequenceMatcher> argumentMatchers)
      {
        myBuilder = builder;
        BuildSequence = sequence;
        myArgumentMatchers = argumentMatchers;
      }

      public IReadOnlyList<UnitInfo> BuildSequence { get; }
      public BuildResult BuildResult { get; set; }

      public BuildResult BuildUnit(UnitInfo unitInfo) =>
        myBuilder.BuildUnit(BuildSequence.Concat(new[] {unitInfo}).ToList(), myArgumentMatchers);
    }
  }

  /// <summary>How units of a registered type are built.</summary>
  public sealed class TreatingTuner<T>
  {
    private readonly IUnitSequenceMatcher myMatcher;

    internal TreatingTuner(IUnitSequenceMatcher matcher) { myMatcher = matcher; }

    public void AsInstance(T instance) => myMatcher.AddBuildAction(BuildStage.Create, new InstanceBuildAction(instance));

    /// <summary>Built as an instance of TImpl made by this registration.</summary>
    public CreationTuner AsCreated<TImpl>(object token = null) where TImpl : T
    {
      myMatcher.AddBuildAction(BuildStage.Create, new RedirectBuildAction(typeof(TImpl), token));
      var creation = new StrictUnitSequenceMatcher(new UnitInfoMatcher(typeof(TImpl), token))
        .AddBuildAction(BuildStage.Create, CreateByReflectionBuildAction.Instance);
      myMatcher.Children.Add(creation);
      return new CreationTuner(creation);
    }

    /// <summary>Built as a TImpl, however TImpl's own registration builds it.</summary>
    public CreationTuner As<TImpl>(object token = null) where TImpl : T =>
      new CreationTuner(myMatcher.AddBuildAction(BuildStage.Create, new RedirectBuildAction(typeof(TImpl), token)));

    /// <summary>Built by its own constructor.</summary>
    public CreationTuner AsIs() => new CreationTuner(myMatcher.AddBuildAction(BuildStage.Create, CreateByReflectionBuildAction.Instance));

    public CreationTuner AsCreatedWith(Func<T> factory) => CreatedWith(_ => factory());

    public CreationTuner AsCreatedWith<T1>(Func<T1, T> factory) => CreatedWith(session => factory(Dependency<T1>(session)));

    public CreationTuner AsCreatedWith<T1, T2>(Func<T1, T2, T> factory) =>
      CreatedWith(session => factory(Dependency<T1>(session), Dependency<T2>(session)));

    private CreationTuner CreatedWith(Func<IBuildSession, T> factory) =>
      new CreationTuner(myMatcher.AddBuildAction(BuildStage.Create, new FactoryBuildAction(session => factory(session))));

    private static TDependency Dependency<TDependency>(IBuildSession session)
    {
      var result = session.BuildUnit(new UnitInfo(typeof(TDependency), null));
      if (!result.HasValue) throw new ArmatureException($"Unit {typeof(TDependency).Name} is not built");
      return (TDependency) result.Value;
    }
  }

  public sealed class CreationTuner
  {
    private readonly IUnitSequenceMatcher myMatcher;

    internal CreationTuner(IUnitSequenceMatcher matcher) { myMatcher = matcher; }

    /// <summary>The first instance built is kept and given each time after.</summary>
    public CreationTuner AsSingleton()
    {
      myMatcher.AddBuildAction(BuildStage.Cache, new SingletonBuildAction());
      return this;
    }

    /// <summary>Values of the constructor's parameters: <see cref="ForParameter"/> plans, or values for parameters of their type.</summary>
    public CreationTuner UsingParameters(params object[] values)
    {
      foreach (var value in values)
        myMatcher.Children.Add(value is ParameterValuePlan plan
          ? new LastUnitSequenceMatcher(plan.Matcher, plan.Weight).AddBuildAction(BuildStage.Create, plan.Action)
          : new LastUnitSequenceMatcher(new ParameterByTypeMatcher(value.GetType(), true), 0)
            .AddBuildAction(BuildStage.Create, new InstanceBuildAction(value)));
      return this;
    }
  }

  public static class ForParameter
  {
    public static ParameterTuner OfType<T>() => new ParameterTuner(new ParameterByTypeMatcher(typeof(T), false), 0);

    public static ParameterTuner WithInjectPoint(object injectionPointId) => new ParameterTuner(new InjectPointMatcher(injectionPointId), 10);
  }

  public sealed class ParameterTuner
  {
    private readonly IUnitMatcher myMatcher;
    private readonly int myWeight;

    internal ParameterTuner(IUnitMatcher matcher, int weight)
    {
      myMatcher = matcher;
      myWeight = weight;
    }

    /// <summary>The parameter's value is the unit of its type with the token.</summary>
    public ParameterValuePlan UseToken(object token) =>
      new ParameterValuePlan(myMatcher, myWeight, new FactoryBuildAction(session =>
        session.BuildUnit(new UnitInfo(((ParameterInfo) session.BuildSequence.Last().Id).ParameterType, token))));

    public ParameterValuePlan UseValue(object value) => new ParameterValuePlan(myMatcher, myWeight, new InstanceBuildAction(value));
  }

  public sealed class ParameterValuePlan
  {
    internal ParameterValuePlan(IUnitMatcher matcher, int weight, IBuildAction action)
    {
      Matcher = matcher;
      Weight = weight;
      Action = action;
    }

    internal IUnitMatcher Matcher { get; }
    internal int Weight { get; }
    internal IBuildAction Action { get; }
  }

  internal sealed class InstanceBuildAction : IBuildAction
  {
    private readonly object myInstance;
    public InstanceBuildAction(object instance) { myInstance = instance; }
    public void Process(IBuildSession buildSession) => buildSession.BuildResult = new BuildResult(myInstance);
    public void PostProcess(IBuildSession buildSession) { }
  }

  /// <summary>Gives what the function makes: a value, or a <see cref="BuildResult"/> that may have none.</summary>
  internal sealed class FactoryBuildAction : IBuildAction
  {
    private readonly Func<IBuildSession, object> myFactory;
    public FactoryBuildAction(Func<IBuildSession, object> factory) { myFactory = factory; }

    public void Process(IBuildSession buildSession)
    {
      var value = myFactory(buildSession);
      buildSession.BuildResult = value is BuildResult result ? result : new BuildResult(value);
    }

    public void PostProcess(IBuildSession buildSession) { }
  }

  /// <summary>Builds another unit in place of the one asked for.</summary>
  internal sealed class RedirectBuildAction : IBuildAction
  {
    private readonly Type myType;
    private readonly object myToken;

    public RedirectBuildAction(Type type, object token)
    {
      myType = type;
      myToken = token;
    }

    public void Process(IBuildSession buildSession) => buildSession.BuildResult = buildSession.BuildUnit(new UnitInfo(myType, myToken));
    public void PostProcess(IBuildSession buildSession) { }
  }

  internal sealed class SingletonBuildAction : IBuildAction
  {
    private BuildResult myInstance;

    public void Process(IBuildSession buildSession)
    {
      if (myInstance.HasValue) buildSession.BuildResult = myInstance;
    }

    public void PostProcess(IBuildSession buildSession)
    {
      if (!myInstance.HasValue && buildSession.BuildResult.HasValue) myInstance = buildSession.BuildResult;
    }
  }

  /// <summary>Makes the unit's type by the constructor and parameter values that the builder's matchers give.</summary>
  internal sealed class CreateByReflectionBuildAction : IBuildAction
  {
    public static readonly IBuildAction Instance = new CreateByReflectionBuildAction();

    public void Process(IBuildSession buildSession)
    {
      var type = buildSession.BuildSequence.Last().GetUnitTypeSafe();
      var constructor = buildSession.BuildUnit(new UnitInfo(type, SpecialToken.Constructor));
      if (!constructor.HasValue) throw new ArmatureException($"No constructor of {type} to build it with");
      var parameters = ((ConstructorInfo) constructor.Value).GetParameters().Select(parameter =>
      {
        var value = buildSession.BuildUnit(new UnitInfo(parameter, SpecialToken.InjectValue));
        if (!value.HasValue) throw new ArmatureException($"{type.Name} asks for {parameter.ParameterType} `{parameter.Name}`, which nothing builds");
        return value.Value;
      }).ToArray();
      try
      {
        buildSession.BuildResult = new BuildResult(((ConstructorInfo) constructor.Value).Invoke(parameters));
      }
      catch (TargetInvocationException e)
      {
        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
      }
    }

    public void PostProcess(IBuildSession buildSession) { }
  }
}
