// Stand-in for ReSharper's unit test framework (JetBrains.ReSharper.UnitTestFramework): unit test sessions (the tests put
// in them, the launch running, continuous testing turned on in a mode), the repository that makes them, the criteria that
// select tests, and continuous testing's modes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using JetBrains.Application.UI.BindableLinq.Dependencies;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;
using JetBrains.ReSharper.UnitTestFramework.Criteria;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.ReSharper.UnitTestFramework.Session
{
  public interface IUnitTestSession
  {
    string Id { get; }
    Lifetime Lifetime { get; }
    IProperty<string> Name { get; }
    /// <summary>The tests put in the session (those it launched).</summary>
    ObservableCollection<IUnitTestElement> Elements { get; }
    /// <summary>What selects the session's tests: by default, those put in it.</summary>
    IProperty<IUnitTestElementCriterion> Criterion { get; }
    /// <summary>The launch running in the session, null between launches.</summary>
    IProperty<IUnitTestLaunch> Launch { get; }
    IProperty<bool> ContinuousTestingIsOn { get; }
    IProperty<ContinuousTestingMode> ContinuousTestingMode { get; }
  }

  public sealed class UnitTestSession : IUnitTestSession
  {
    public UnitTestSession(Lifetime lifetime, string id, string name)
    {
      Lifetime = lifetime;
      Id = id;
      Name = new Property<string>(lifetime, "UnitTestSession.Name", name);
      Criterion = new Property<IUnitTestElementCriterion>(lifetime, "UnitTestSession.Criterion", new ElementsCriterion(Elements));
      ContinuousTestingMode = new Property<ContinuousTestingMode>(lifetime, "UnitTestSession.ContinuousTestingMode",
        ContinuousTesting.ContinuousTestingMode.Off);
    }

    public string Id { get; }
    public Lifetime Lifetime { get; }
    public IProperty<string> Name { get; }
    public ObservableCollection<IUnitTestElement> Elements { get; } = new ObservableCollection<IUnitTestElement>();
    public IProperty<IUnitTestElementCriterion> Criterion { get; }
    public IProperty<IUnitTestLaunch> Launch { get; } = new Property<IUnitTestLaunch>(Lifetime.Eternal, "UnitTestSession.Launch");
    public IProperty<bool> ContinuousTestingIsOn { get; } = new Property<bool>(Lifetime.Eternal, "UnitTestSession.ContinuousTestingIsOn");
    public IProperty<ContinuousTestingMode> ContinuousTestingMode { get; }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.ContinuousTesting
{
  /// <summary>What continuous testing does in a session; the product defines its modes, Off is the platform's.</summary>
  public sealed class ContinuousTestingMode
  {
    public static readonly ContinuousTestingMode Off = new ContinuousTestingMode(0, "Off");

    private ContinuousTestingMode(int id, string name)
    {
      Id = id;
      Name = name;
    }

    public int Id { get; }
    public string Name { get; }

    public static ContinuousTestingMode CreateContinuousTestingMode(int id, string name) => new ContinuousTestingMode(id, name);

    public override string ToString() => Name;
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Criteria
{
  /// <summary>Selects tests.</summary>
  public interface IUnitTestElementCriterion
  {
    IEnumerable<IDependencyDefinition> Dependencies { get; }
    bool Matches(IUnitTestElement element);
  }

  public static class UnitTestElementCriterionEx
  {
    /// <summary>The tests both select.</summary>
    public static IUnitTestElementCriterion And(this IUnitTestElementCriterion first, IUnitTestElementCriterion second) =>
      new ConjunctiveCriterion(first, second);
  }

  public sealed class ConjunctiveCriterion : IUnitTestElementCriterion
  {
    private readonly IUnitTestElementCriterion[] myCriteria;

    public ConjunctiveCriterion(params IUnitTestElementCriterion[] criteria) { myCriteria = criteria; }

    public IEnumerable<IDependencyDefinition> Dependencies => myCriteria.SelectMany(criterion => criterion.Dependencies);
    public bool Matches(IUnitTestElement element) => myCriteria.All(criterion => criterion.Matches(element));
  }

  /// <summary>The tests of a collection (a session's).</summary>
  public sealed class ElementsCriterion : IUnitTestElementCriterion
  {
    private readonly ICollection<IUnitTestElement> myElements;

    public ElementsCriterion(ICollection<IUnitTestElement> elements) { myElements = elements; }

    public IEnumerable<IDependencyDefinition> Dependencies => new IDependencyDefinition[0];
    public bool Matches(IUnitTestElement element) => myElements.Contains(element);
  }
}

namespace JetBrains.Application.UI.BindableLinq.Dependencies
{
  /// <summary>What a criterion's result depends on, for the views that follow it.</summary>
  public interface IDependencyDefinition { }
}

namespace JetBrains.ReSharper.UnitTestFramework
{
  public interface IUnitTestSessionRepository
  {
    ISignal<IUnitTestSession> SessionCreated { get; }
    ISignal<IUnitTestSession> SessionDestroyed { get; }
    /// <summary>Fires once the sessions kept from before are restored (none are kept here), when the solution has loaded.</summary>
    ISimpleSignal SessionsLoaded { get; }
    /// <returns>null when no session open has the id</returns>
    IUnitTestSession GetById(string id);
    IEnumerable<IUnitTestSession> Query();
  }

  /// <summary>The solution's unit test sessions: each made session lives until closed (or the solution closes).</summary>
  [SolutionComponent]
  public class UnitTestSessionRepository : IUnitTestSessionRepository
  {
    private readonly Lifetime myLifetime;
    private readonly List<IUnitTestSession> mySessions = new List<IUnitTestSession>();

    public UnitTestSessionRepository(Lifetime lifetime, JetBrains.ProjectModel.Tasks.ISolutionLoadTasksScheduler loadTasks)
    {
      myLifetime = lifetime;
      SessionCreated = new Signal<IUnitTestSession>(lifetime, "UnitTestSessionRepository.SessionCreated");
      SessionDestroyed = new Signal<IUnitTestSession>(lifetime, "UnitTestSessionRepository.SessionDestroyed");
      SessionsLoaded = new SimpleSignal(lifetime, "UnitTestSessionRepository.SessionsLoaded");
      loadTasks.EnqueueTask(new JetBrains.ProjectModel.Tasks.SolutionLoadTask("UnitTestSessionRepository.SessionsLoaded",
        JetBrains.ProjectModel.Tasks.SolutionLoadTaskKinds.Done, () => SessionsLoaded.Fire()));
    }

    public ISignal<IUnitTestSession> SessionCreated { get; }
    public ISignal<IUnitTestSession> SessionDestroyed { get; }
    public ISimpleSignal SessionsLoaded { get; }

    public IUnitTestSession GetById(string id)
    {
      lock (mySessions) return mySessions.Find(session => session.Id == id);
    }

    public IEnumerable<IUnitTestSession> Query()
    {
      lock (mySessions) return mySessions.ToList();
    }

    public IUnitTestSession CreateSession(string name)
    {
      var definition = Lifetime.Define(myLifetime, "UnitTestSession");
      var session = new UnitTestSession(definition.Lifetime, Guid.NewGuid().ToString("N"), name);
      lock (mySessions) mySessions.Add(session);
      definition.Lifetime.OnTermination(() =>
      {
        lock (mySessions) mySessions.Remove(session);
        SessionDestroyed.Fire(session);
      });
      SessionCreated.Fire(session);
      return session;
    }
  }
}
