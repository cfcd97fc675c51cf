// Stand-in for the data contexts of Rider's actions (JetBrains.Platform.RdFramework.Actions.Backend): an action the frontend
// runs on a control gets a data context made of what the backend's data rule providers give for the control and the ids
// of the items selected in it.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;

namespace JetBrains.Platform.RdFramework.Actions.Backend
{
  /// <summary>The control the frontend's action runs on, and the ids of the items selected in it.</summary>
  public sealed class RdDataConstant
  {
    public RdDataConstant(string controlId, List<string> ids)
    {
      ControlId = controlId;
      Ids = ids;
    }

    public string ControlId { get; }
    public List<string> Ids { get; }
  }

  public interface IRdDataRuleProvider
  {
    IEnumerable<IDataRule> GetDataRules(RdDataConstant constant);
  }

  public static class RdDataContexts
  {
    /// <summary>The data context of an action run on the control with these items selected: the rules of the container's
    /// providers (a solution's and the shell's) on top of its components.</summary>
    public static DataContext Create(ComponentContainer container, string controlId, params string[] ids)
    {
      var context = new DataContext(container);
      var constant = new RdDataConstant(controlId, ids.ToList());
      foreach (var rule in container.GetComponents<IRdDataRuleProvider>().SelectMany(provider => provider.GetDataRules(constant)))
        context.Add(rule);
      return context;
    }
  }
}
