// Stand-in for ReSharper's unit test framework (JetBrains.ReSharper.UnitTestFramework): unit test sessions, and the
// repository that makes them.
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.ReSharper.UnitTestFramework.Session
{
  public interface IUnitTestSession
  {
    string Id { get; }
    Lifetime Lifetime { get; }
    IProperty<string> Name { get; }
  }

  public sealed class UnitTestSession : IUnitTestSession
  {
    public UnitTestSession(Lifetime lifetime, string id, string name)
    {
      Lifetime = lifetime;
      Id = id;
      Name = new Property<string>(lifetime, "UnitTestSession.Name", name);
    }

    public string Id { get; }
    public Lifetime Lifetime { get; }
    public IProperty<string> Name { get; }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework
{
  public interface IUnitTestSessionRepository
  {
    ISignal<IUnitTestSession> SessionCreated { get; }
    /// <returns>null when no session open has the id</returns>
    IUnitTestSession GetById(string id);
  }

  /// <summary>The solution's unit test sessions: each made session lives until closed (or the solution closes).</summary>
  [SolutionComponent]
  public class UnitTestSessionRepository : IUnitTestSessionRepository
  {
    private readonly Lifetime myLifetime;
    private readonly List<IUnitTestSession> mySessions = new List<IUnitTestSession>();

    public UnitTestSessionRepository(Lifetime lifetime)
    {
      myLifetime = lifetime;
      SessionCreated = new Signal<IUnitTestSession>(lifetime, "UnitTestSessionRepository.SessionCreated");
    }

    public ISignal<IUnitTestSession> SessionCreated { get; }

    public IUnitTestSession GetById(string id)
    {
      lock (mySessions) return mySessions.Find(session => session.Id == id);
    }

    public IUnitTestSession CreateSession(string name)
    {
      var definition = Lifetime.Define(myLifetime, "UnitTestSession");
      var session = new UnitTestSession(definition.Lifetime, Guid.NewGuid().ToString("N"), name);
      lock (mySessions) mySessions.Add(session);
      definition.Lifetime.OnTermination(() => { lock (mySessions) mySessions.Remove(session); });
      SessionCreated.Fire(session);
      return session;
    }
  }
}
