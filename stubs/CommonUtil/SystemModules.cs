// Stand-in for dotCommon's system modules options (JetBrains.Common.SystemModulesOptionsManager): the modules whose
// calls the call tree folds, by category; the preconfigured ones can be turned off, the user's own added and removed;
// the options page changes them in a transaction that it commits or rolls back.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.Common.SystemModulesOptionsManager
{
  [ShellComponent]
  public class SystemModulesOptionsManager
  {
    private static readonly (string Category, string[] Modules)[] ourPreconfigured =
    {
      (".NET", new[] { "mscorlib", "netstandard", "System", "System.Core", "System.Private.CoreLib", "System.Runtime", "System.Linq", "System.Collections" }),
      ("ASP.NET", new[] { "System.Web", "Microsoft.AspNetCore", "Microsoft.AspNetCore.Mvc.Core" }),
      ("WPF", new[] { "PresentationCore", "PresentationFramework", "WindowsBase" }),
      ("Windows Forms", new[] { "System.Windows.Forms", "System.Drawing" }),
      ("Test frameworks", new[] { "xunit.core", "xunit.execution.dotnet", "nunit.framework", "Microsoft.VisualStudio.TestPlatform.TestFramework" }),
    };

    private State myState = new State();
    private State myCommitted = new State();

    private sealed class State
    {
      public readonly HashSet<string> Disabled = new HashSet<string>();
      public readonly List<(string Category, string Module, bool Enabled)> UserDefined = new List<(string, string, bool)>();

      public State Clone()
      {
        var clone = new State();
        clone.Disabled.UnionWith(Disabled);
        clone.UserDefined.AddRange(UserDefined);
        return clone;
      }
    }

    /// <summary>Category to (folded, module).</summary>
    public OneToListMap<string, Pair<bool, string>> PreconfiguredModules
    {
      get
      {
        var map = new OneToListMap<string, Pair<bool, string>>();
        foreach (var (category, modules) in ourPreconfigured)
          map.AddValueRange(category, modules.Select(module => Pair.Of(!myState.Disabled.Contains(module), module)));
        return map;
      }
    }

    public OneToListMap<string, Pair<bool, string>> UserDefinedModules
    {
      get
      {
        var map = new OneToListMap<string, Pair<bool, string>>();
        foreach (var (category, module, enabled) in myState.UserDefined) map.Add(category, Pair.Of(enabled, module));
        return map;
      }
    }

    /// <summary>The modules folded now.</summary>
    public IEnumerable<string> FoldedModules =>
      PreconfiguredModules.Values.Concat(UserDefinedModules.Values).Where(pair => pair.First).Select(pair => pair.Second);

    public void StartTransaction() => myState = myCommitted.Clone();
    public void CommitTransaction() => myCommitted = myState.Clone();
    public void RollbackTransaction() => myState = myCommitted.Clone();

    public void EnableModule(string module, bool enabled)
    {
      var index = myState.UserDefined.FindIndex(item => item.Module == module);
      if (index >= 0) myState.UserDefined[index] = (myState.UserDefined[index].Category, module, enabled);
      else if (enabled) myState.Disabled.Remove(module);
      else myState.Disabled.Add(module);
    }

    /// <summary>Removes the user's module.</summary>
    public void DisableModule(string module) => myState.UserDefined.RemoveAll(item => item.Module == module);

    public void AddModule(string category, string module) => myState.UserDefined.Add((category, module, true));

    public void ResetSettings() => myState = new State();
  }
}

namespace JetBrains.Common.SystemModulesOptionsManager.Resources
{
  public static class SystemModulesConstants
  {
    public const string AddButtonText = "&Add...";
    public const string RemoveButtonText = "&Remove";
    public const string ResetButtonText = "Re&set";
    public const string AddModuleDialogTitle = "Add Module";
    public const string AddModuleDuplicateErrorTextPrecise = "The module is already in the category {0}.";
    public const string BeforeTableText = "Calls to the checked modules are folded in the call tree:\nonly the calls that leave them stay visible.";
    public const string AfterTableText = "User-defined modules are shown in bold.";
  }

  public static class SystemModuleFoldingThemedIcons
  {
    public sealed class SystemModuleFolding { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("SystemModuleFolding"); }
  }
}
