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
    public string Text { get; set; }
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

  public enum ActionGroupInsertStyles { None, Standard, Separated, Embedded, OnlyInSpecifiedMenu, Submenu }

  /// <summary>A group of actions; with an id, an action itself.</summary>
  public sealed class ActionGroupAttribute : JetBrains.Application.UI.ActionsRevised.Menu.ActionAttribute
  {
    public ActionGroupAttribute(ActionGroupInsertStyles insertStyles) : base(null, null) { }
    public ActionGroupAttribute(string actionId, ActionGroupInsertStyles insertStyles) : base(actionId, null) { }

    public string Description { get; set; }
  }
}

namespace JetBrains.Application.UI.ActionsRevised.Loader
{
  using JetBrains.Application.UI.ActionsRevised.Menu;

  /// <summary>An action as the action system knows it: its id, text and default shortcut.</summary>
  public interface IActionDefWithId
  {
    string ActionId { get; }
    string Text { get; }
    string DefaultShortcutText { get; }
  }

  /// <summary>The actions the plug-ins declare.</summary>
  public interface IActionDefs
  {
    string GetActionId<TAction>();
    IActionDefWithId GetActionDef<TAction>();
  }

  [ShellComponent]
  public class ActionDefs : IActionDefs
  {
    public string GetActionId<TAction>() => ActionAttribute.GetId(typeof(TAction));

    public IActionDefWithId GetActionDef<TAction>()
    {
      var attribute = (ActionAttribute) Attribute.GetCustomAttribute(typeof(TAction), typeof(ActionAttribute));
      return new ActionDef(GetActionId<TAction>(), attribute.Text, attribute.DefaultShortcutText);
    }

    private sealed class ActionDef : IActionDefWithId
    {
      public ActionDef(string actionId, string text, string defaultShortcutText)
      {
        ActionId = actionId;
        Text = text;
        DefaultShortcutText = defaultShortcutText;
      }

      public string ActionId { get; }
      public string Text { get; }
      public string DefaultShortcutText { get; }
    }
  }
}

namespace JetBrains.Application.Shortcuts.ShortcutManager
{
  public enum ShortcutScope { Global, TextEditor }
}
