// Stand-in for the platform's action system: [Action] classes, found by id, are updated and then executed.
using System;

namespace JetBrains.Application.UI.Actions
{
  public sealed class ActionPresentation
  {
    public bool Visible { get; set; } = true;
    public string Text { get; set; }
  }

  public delegate bool DelegateUpdate();

  public delegate void DelegateExecute();
}

namespace JetBrains.Application.UI.ActionsRevised.Menu
{
  using JetBrains.Application.DataContext;
  using JetBrains.Application.UI.Actions;

  [AttributeUsage(AttributeTargets.Class)]
  public class ActionAttribute : Attribute
  {
    public ActionAttribute(string actionId, string text)
    {
      ActionId = actionId;
      Text = text;
    }

    /// <summary>An action whose id is its class name without the "Action" suffix.</summary>
    public ActionAttribute(string text) { Text = text; }

    public string ActionId { get; }
    public string Text { get; }
    /// <summary>The action's number in the IDE's action list (not its id here).</summary>
    public int Id { get; set; }
    public System.Type Icon { get; set; }
    public string DefaultShortcutText { get; set; }
    public string[] VsShortcuts { get; set; }
    public string[] IdeaShortcuts { get; set; }
    public JetBrains.Application.Shortcuts.ShortcutManager.ShortcutScope ShortcutScope { get; set; }

    /// <summary>The explicit id, else the class name without its "Action" suffix.</summary>
    public static string GetId(Type actionType)
    {
      var id = ((ActionAttribute) GetCustomAttribute(actionType, typeof(ActionAttribute))).ActionId;
      if (!string.IsNullOrEmpty(id)) return id;
      return actionType.Name.EndsWith("Action") ? actionType.Name.Substring(0, actionType.Name.Length - "Action".Length) : actionType.Name;
    }
  }

  public interface IExecutableAction : JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu.IAction
  {
    bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate);
    void Execute(IDataContext context, DelegateExecute nextExecute);
  }
}

namespace JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu
{
  /// <summary>An action whose update the IDE runs on the main thread.</summary>
  public interface INeedMainThreadToUpdateAction { }

  /// <summary>An action or a group of actions, put into menus by the groups it names (IInsertLast/IInsertFirst) or
  /// by a group's constructor, whose parameters are its actions in order.</summary>
  public interface IAction { }

  public interface IInsertLast<TGroup> { }

  public interface IInsertFirst<TGroup> { }

  public interface IInsertAfter<TGroup, TAction> { }

  public enum ActionGroupInsertStyles { None, Standard, Separated, Embedded, OnlyInSpecifiedMenu, Submenu }

  /// <summary>A group of actions; with an id, an action itself.</summary>
  public sealed class ActionGroupAttribute : JetBrains.Application.UI.ActionsRevised.Menu.ActionAttribute
  {
    public ActionGroupAttribute() : base(null, null) { }
    public ActionGroupAttribute(ActionGroupInsertStyles insertStyles) : base(null, null) { }
    public ActionGroupAttribute(string actionId, ActionGroupInsertStyles insertStyles) : base(actionId, null) { }

    public string Description { get; set; }
    public new string Text { get; set; }
  }
}

namespace JetBrains.Application.Shortcuts.ShortcutManager
{
  public enum ShortcutScope { Global, TextEditor }
}

namespace JetBrains.Application.UI.ActionsRevised.Loader
{
  using System.Collections.Generic;
  using System.Linq;
  using JetBrains.Application.UI.ActionsRevised.Menu;
  using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;

  /// <summary>An action or action group as the action system knows it: its id, its text, a group's actions in order.</summary>
  public interface IActionDefWithId
  {
    string ActionId { get; }
    string Text { get; }
    string DefaultShortcutText { get; }
    IReadOnlyList<IActionDefWithId> Children { get; }
  }

  public interface IActionDefs
  {
    IActionDefWithId GetActionDef<TActionNodeClass>() where TActionNodeClass : IAction;
    string GetActionId<TActionNodeClass>() where TActionNodeClass : IAction;
    IActionDefWithId GetActionDef(Type actionType);
  }

  /// <summary>The actions and groups by their classes; a group's actions are its constructor's parameters.</summary>
  [ShellComponent]
  public class ActionDefs : IActionDefs
  {
    private readonly JetBrains.Application.Environment.ShellPartCatalogSet myCatalog;

    public ActionDefs(JetBrains.Application.Environment.ShellPartCatalogSet catalog) { myCatalog = catalog; }

    public IActionDefWithId GetActionDef<TActionNodeClass>() where TActionNodeClass : IAction => GetActionDef(typeof(TActionNodeClass));

    public string GetActionId<TActionNodeClass>() where TActionNodeClass : IAction => ActionAttribute.GetId(typeof(TActionNodeClass));

    /// <summary>The action or group with the id, among the plug-ins' classes.</summary>
    public IActionDefWithId TryGetActionDef(string actionId) =>
      myCatalog.TypesWith(typeof(ActionAttribute)).Where(type => ActionAttribute.GetId(type) == actionId).Select(GetActionDef).FirstOrDefault();

    public IActionDefWithId GetActionDef(Type actionType) => new ActionDef(actionType);

    private sealed class ActionDef : IActionDefWithId
    {
      private readonly Type myType;

      public ActionDef(Type type) { myType = type; }

      public string ActionId => ActionAttribute.GetId(myType);
      public string Text => myType.GetCustomAttributes(typeof(ActionAttribute), false).OfType<ActionAttribute>().FirstOrDefault()?.Text;
      public string DefaultShortcutText => myType.GetCustomAttributes(typeof(ActionAttribute), false).OfType<ActionAttribute>().FirstOrDefault()?.DefaultShortcutText;

      public IReadOnlyList<IActionDefWithId> Children =>
        myType.IsDefined(typeof(ActionGroupAttribute), false)
          ? myType.GetConstructors().SelectMany(c => c.GetParameters()).Where(p => typeof(IAction).IsAssignableFrom(p.ParameterType))
            .Select(p => (IActionDefWithId) new ActionDef(p.ParameterType)).ToList()
          : new List<IActionDefWithId>();
    }
  }
}
