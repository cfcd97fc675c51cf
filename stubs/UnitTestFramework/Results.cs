// Stand-in for ReSharper's unit test framework (JetBrains.ReSharper.UnitTestFramework[.Elements]): the tests' results in
// each session (what a run reported, outdated when their code changed since), the elements found again by their
// persistent ids, and the framework's read lock.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.ReSharper.UnitTestFramework
{
  [Flags]
  public enum UnitTestStatus { Unknown = 0, Pending = 1, Running = 2, Success = 4, Failed = 8, Ignored = 16, Aborted = 32, Inconclusive = 64 }

  public static class UnitTestStatusExtensions
  {
    public static bool Has(this UnitTestStatus status, UnitTestStatus flag) => (status & flag) != 0;

    /// <summary>The status a run reported last (one at a time here).</summary>
    public static UnitTestStatus GetCurrentStatus(this UnitTestStatus status) => status;

    /// <summary>The outcome among the statuses: failed, aborted, ignored or passed, else how far the run came.</summary>
    public static UnitTestStatus GetResultStatus(this UnitTestStatus status) =>
      new[] { UnitTestStatus.Failed, UnitTestStatus.Aborted, UnitTestStatus.Ignored, UnitTestStatus.Success, UnitTestStatus.Running, UnitTestStatus.Pending }
        .FirstOrDefault(flag => status.Has(flag));
  }

  /// <summary>A test's result in a session; outdated once its code (or the code it covers) changed since.</summary>
  public sealed class UnitTestResult
  {
    public UnitTestResult(UnitTestStatus status, bool outdated)
    {
      Status = status;
      Outdated = outdated;
    }

    public UnitTestStatus Status { get; }
    public bool Outdated { get; }
    /// <summary>What the run said of the test beside its status: runs tell nothing more here.</summary>
    public string ShortMessage => null;
  }

  public sealed class UnitTestResultEventArgs
  {
    public UnitTestResultEventArgs(IUnitTestSession session, IUnitTestElement element)
    {
      Session = session;
      Element = element;
    }

    public IUnitTestSession Session { get; }
    public IUnitTestElement Element { get; }
  }

  public interface IUnitTestResultManager
  {
    UnitTestResult GetResult(IUnitTestElement element, IUnitTestSession session);
    void SetResult(IUnitTestElement element, IUnitTestSession session, UnitTestStatus status);
    /// <summary>Marks the element's results in every session outdated.</summary>
    void MarkOutdated(IUnitTestElement element);
    ISignal<UnitTestResultEventArgs> UnitTestResultUpdated { get; }
  }

  [SolutionComponent]
  public class UnitTestResultManager : IUnitTestResultManager
  {
    private readonly Dictionary<(string Session, UnitTestElementId Element), (IUnitTestSession Session, IUnitTestElement Element, UnitTestResult Result)> myResults =
      new Dictionary<(string, UnitTestElementId), (IUnitTestSession, IUnitTestElement, UnitTestResult)>();

    public UnitTestResultManager(Lifetime lifetime)
    {
      UnitTestResultUpdated = new Signal<UnitTestResultEventArgs>(lifetime, "UnitTestResultManager.UnitTestResultUpdated");
    }

    public ISignal<UnitTestResultEventArgs> UnitTestResultUpdated { get; }

    public UnitTestResult GetResult(IUnitTestElement element, IUnitTestSession session)
    {
      lock (myResults)
        return myResults.TryGetValue((session.Id, element.Id), out var result) ? result.Result : new UnitTestResult(UnitTestStatus.Unknown, false);
    }

    public void SetResult(IUnitTestElement element, IUnitTestSession session, UnitTestStatus status)
    {
      lock (myResults) myResults[(session.Id, element.Id)] = (session, element, new UnitTestResult(status, false));
      UnitTestResultUpdated.Fire(new UnitTestResultEventArgs(session, element));
    }

    public void MarkOutdated(IUnitTestElement element)
    {
      List<(IUnitTestSession Session, IUnitTestElement Element, UnitTestResult Result)> marked;
      lock (myResults)
      {
        marked = myResults.Where(pair => pair.Key.Element.Equals(element.Id) && !pair.Value.Result.Outdated).Select(pair => pair.Value).ToList();
        foreach (var (session, test, result) in marked) myResults[(session.Id, test.Id)] = (session, test, new UnitTestResult(result.Status, true));
      }
      foreach (var (session, test, _) in marked) UnitTestResultUpdated.Fire(new UnitTestResultEventArgs(session, test));
    }
  }

  public static class UnitTestElementIdEx
  {
    public static UnitTestPersistentElementId ToPersistent(this UnitTestElementId id) =>
      new UnitTestPersistentElementId(id.Id, id.ProjectId, id.TargetFrameworkId.UniqueString, id.ProviderId);
  }

  /// <summary>The unit test framework's lock over its elements and results: the PSI's read lock covers them here.</summary>
  public static class UT
  {
    public static IDisposable ReadLock() => JetBrains.ReSharper.Resources.Shell.ReadLockCookie.Create();
  }
}

namespace JetBrains.ReSharper.TaskRunnerFramework
{
  /// <summary>A test's id that outlives the element: its name, project, framework and provider.</summary>
  public sealed class UnitTestPersistentElementId : IEquatable<UnitTestPersistentElementId>
  {
    public UnitTestPersistentElementId(string id, string projectId, string targetFrameworkId, string providerId)
    {
      Id = id;
      ProjectId = projectId;
      TargetFrameworkId = targetFrameworkId;
      ProviderId = providerId;
    }

    public string Id { get; }
    public string ProjectId { get; }
    public string TargetFrameworkId { get; }
    public string ProviderId { get; }

    public override string ToString() => ProviderId + "::" + ProjectId + "::" + TargetFrameworkId + "::" + Id;

    public static UnitTestPersistentElementId Parse(string text)
    {
      var parts = text.Split(new[] { "::" }, 4, StringSplitOptions.None);
      return new UnitTestPersistentElementId(parts[3], parts[1], parts[2], parts[0]);
    }

    public bool Equals(UnitTestPersistentElementId other) => other != null && ToString() == other.ToString();
    public override bool Equals(object obj) => Equals(obj as UnitTestPersistentElementId);
    public override int GetHashCode() => ToString().GetHashCode();
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Elements
{
  public interface IUnitTestElementManager
  {
    IEnumerable<IUnitTestElement> GetElementsByPersistentIds(IEnumerable<UnitTestPersistentElementId> ids);
    IUnitTestElement GetElementById(UnitTestElementId id);
    ISignal<ICollection<IUnitTestElement>> UnitTestElementsCreated { get; }
    ISignal<ICollection<IUnitTestElement>> UnitTestElementsChanged { get; }
    ISignal<ICollection<IUnitTestElement>> UnitTestElementsRemoved { get; }
  }

  /// <summary>The solution's tests as the code declares them now (found again at each call).</summary>
  [SolutionComponent]
  public class UnitTestElementManager : IUnitTestElementManager
  {
    private readonly UnitTestElementsSource myElements;

    public UnitTestElementManager(Lifetime lifetime, UnitTestElementsSource elements)
    {
      myElements = elements;
      UnitTestElementsCreated = new Signal<ICollection<IUnitTestElement>>(lifetime, "UnitTestElementManager.UnitTestElementsCreated");
      UnitTestElementsChanged = new Signal<ICollection<IUnitTestElement>>(lifetime, "UnitTestElementManager.UnitTestElementsChanged");
      UnitTestElementsRemoved = new Signal<ICollection<IUnitTestElement>>(lifetime, "UnitTestElementManager.UnitTestElementsRemoved");
    }

    public ISignal<ICollection<IUnitTestElement>> UnitTestElementsCreated { get; }
    public ISignal<ICollection<IUnitTestElement>> UnitTestElementsChanged { get; }
    public ISignal<ICollection<IUnitTestElement>> UnitTestElementsRemoved { get; }

    public IEnumerable<IUnitTestElement> GetElementsByPersistentIds(IEnumerable<UnitTestPersistentElementId> ids)
    {
      var wanted = new HashSet<UnitTestPersistentElementId>(ids);
      return myElements.GetElements().Where(element => wanted.Contains(element.Id.ToPersistent())).ToList();
    }

    public IUnitTestElement GetElementById(UnitTestElementId id) => myElements.GetElements().FirstOrDefault(element => element.Id.Equals(id));
  }
}

namespace JetBrains.ReSharper.UnitTestFramework
{
  public sealed class UnitTestNamespace
  {
    public UnitTestNamespace(string qualifiedName) { QualifiedName = qualifiedName; }

    public string QualifiedName { get; }
  }

  public static class UnitTestElementPresentationEx
  {
    /// <summary>The namespace of the test's class ("Ns" of "Ns.Class.Method").</summary>
    public static UnitTestNamespace GetNamespace(this IUnitTestElement element)
    {
      var parts = element.Id.Id.Split('.');
      return new UnitTestNamespace(string.Join(".", parts.Take(Math.Max(parts.Length - 2, 0))));
    }

    /// <summary>The test's name, qualified by its class unless shown under it.</summary>
    public static string GetPresentation(this IUnitTestElement element, IUnitTestElement parent, bool full)
    {
      var parts = element.Id.Id.Split('.');
      return full || parent == null ? string.Join(".", parts.Skip(Math.Max(parts.Length - 2, 0))) : parts.Last();
    }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.UI
{
  /// <summary>The icons of tests' states, as the unit test windows show them.</summary>
  public static class UnitTestIconManager
  {
    public static JetBrains.UI.Icons.IconId GetStateImage(UnitTestStatus status, bool outdated) =>
      new JetBrains.UI.Icons.IconId("UnitTesting." + status.GetResultStatus() + (outdated ? ".Outdated" : ""));
  }
}
