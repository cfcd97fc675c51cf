// Stand-in for Rider's unit test sessions as the frontend shows them: the session whose tab is active, each session's tree
// (a node per test class, holding the session's tests of it, each node known to the frontend by its id) and the nodes
// the frontend selects in it; the tree model of such trees.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.UI.BindableLinq.Collections;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.Application.UI.TreeModels.New;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.UnitTesting.Sessions;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.ReSharper.UnitTestFramework.UI.VS.ViewModels;

namespace JetBrains.Application.UI.TreeModels.New
{
  public sealed class TreeModel
  {
    public JetBrains.Util.Concurrency.JetReaderWriterLock Lock { get; } = new JetBrains.Util.Concurrency.JetReaderWriterLock();
  }

  /// <summary>A node of a tree model: the value it shows and its children.</summary>
  public interface ITreeModelNode
  {
    TreeModel Model { get; }
    bool IsDisposed { get; }
    IBindableView<ITreeModelNode> Children { get; }
    object DataValue { get; }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.UI.VS.ViewModels
{
  public interface IUnitTestSessionTreeViewModel
  {
    IUnitTestSession Session { get; }
  }
}

namespace JetBrains.ReSharper.Host.Features.UnitTesting.Sessions
{
  /// <summary>The sessions' tabs of the frontend: the one active.</summary>
  [SolutionComponent]
  public class RiderUnitTestSessionConductor
  {
    public RiderUnitTestSessionConductor(Lifetime lifetime) =>
      ActiveSession = new Property<IUnitTestSessionTreeViewModel>(lifetime, "RiderUnitTestSessionConductor.ActiveSession");

    /// <summary>The session whose tab the frontend shows, null for none.</summary>
    public IProperty<IUnitTestSessionTreeViewModel> ActiveSession { get; }
  }

  /// <summary>A session as the frontend shows it: its tree, and the tree's nodes the frontend selects.</summary>
  public sealed class RiderUnitTestSessionDescriptor : IUnitTestSessionTreeViewModel
  {
    public RiderUnitTestSessionDescriptor(IUnitTestSession session)
    {
      Session = session;
      TreeHost = new UnitTestSessionTreeHost(session);
    }

    public IUnitTestSession Session { get; }
    public UnitTestSessionTreeHost TreeHost { get; }
    public RdUnitTestSession RdSession { get; } = new RdUnitTestSession();
  }

  public sealed class RdUnitTestSession
  {
    public RdUnitTestTreeDescriptor TreeDescriptor { get; } = new RdUnitTestTreeDescriptor();
  }

  public sealed class RdUnitTestTreeDescriptor
  {
    /// <summary>The ids of the nodes selected (set by the frontend).</summary>
    public IViewableProperty<List<int>> SelectedNodes { get; } = new ViewableProperty<List<int>>();
  }

  /// <summary>The session's tree: a node per test class (or test of none) with the session's tests in it, by id.</summary>
  public sealed class UnitTestSessionTreeHost
  {
    private readonly IUnitTestSession mySession;
    private readonly TreeModel myModel = new TreeModel();
    private readonly List<object> myIds = new List<object>();

    public UnitTestSessionTreeHost(IUnitTestSession session) { mySession = session; }

    /// <summary>The id the frontend knows the node of the element (a test or test class) by.</summary>
    public int GetId(IUnitTestElement element)
    {
      lock (myIds)
      {
        if (!myIds.Contains(element)) myIds.Add(element);
        return myIds.IndexOf(element);
      }
    }

    /// <summary>The node of the id, as the session holds it now; null when gone.</summary>
    public T GetItemById<T>(int id) where T : class
    {
      object element;
      lock (myIds) element = id >= 0 && id < myIds.Count ? myIds[id] : null;
      var tests = mySession.Elements.ToList();
      if (element == null || !tests.Any(test => test == element || test.Parent == element)) return null;
      return new Node(myModel, element, tests.Where(test => test.Parent == element).Select(test => (ITreeModelNode) new Node(myModel, test, new ITreeModelNode[0]))) as T;
    }

    private sealed class Node : ITreeModelNode
    {
      private readonly BindableCollection<ITreeModelNode> myChildren = new BindableCollection<ITreeModelNode>();

      public Node(TreeModel model, object dataValue, IEnumerable<ITreeModelNode> children)
      {
        Model = model;
        DataValue = dataValue;
        myChildren.AddRange(children);
      }

      public TreeModel Model { get; }
      public bool IsDisposed => false;
      public IBindableView<ITreeModelNode> Children => myChildren;
      public object DataValue { get; }
    }
  }
}
