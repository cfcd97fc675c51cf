// Stand-in for the platform's popup menus, status bar, clipboard, file locator and options dialog opener: the IDE
// shows them; here each prints what it shows, a menu describes its items, runs its only item when asked to, and tells
// JetPopupMenus.Shown so that the one who plays the user can click an item.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Controls;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.Application.UI.Controls
{
  /// <summary>A control that only shows a text.</summary>
  public sealed class WindowlessControlAutomation
  {
    private WindowlessControlAutomation(string text) { Text = text; }

    public string Text { get; }

    public static WindowlessControlAutomation Create(string text) => new WindowlessControlAutomation(text);

    public override string ToString() => Text;
  }
}

namespace JetBrains.Application.UI.PopupLayout
{
  public interface IMainWindowPopupWindowContext
  {
    PopupWindowContextSource Source { get; }
  }

  [ShellComponent]
  public class MainWindowPopupWindowContext : IMainWindowPopupWindowContext
  {
    public PopupWindowContextSource Source { get; } = new PopupWindowContextSource();
  }
}

namespace JetBrains.Application.UI.DataContext
{
  public static class UIDataConstants
  {
    public static readonly DataConstant<PopupWindowContextSource> PopupWindowContextSource = new DataConstant<PopupWindowContextSource>("PopupWindowContextSource");
  }
}

namespace JetBrains.Application.UI.Controls.JetPopupMenu
{
  [Flags]
  public enum MenuItemStyle { None = 0, Enabled = 1, Separator = 2, CanExpand = 4 }

  public sealed class MenuItemDescriptor
  {
    public MenuItemDescriptor() { }
    public MenuItemDescriptor(object key) { Key = key; }

    public object Key { get; }
    public RichText Text { get; set; }
    public JetBrains.UI.Icons.IconId Icon { get; set; }
    public RichText ShortcutText { get; set; }
    public MenuItemStyle Style { get; set; }

    public override string ToString() => (Icon == null ? "" : "[" + Icon + "] ") + Text + (ShortcutText == null || ShortcutText.IsEmpty ? "" : " " + ShortcutText.Text.Trim());
  }

  /// <summary>An item the menu adds itself, described already.</summary>
  public sealed class JetPopupMenuItem
  {
    public JetPopupMenuItem(object key, MenuItemDescriptor descriptor)
    {
      Key = key;
      Descriptor = descriptor;
    }

    public object Key { get; }
    public MenuItemDescriptor Descriptor { get; }
  }

  /// <summary>Changes the items a menu shows.</summary>
  public delegate IReadOnlyList<(object Key, MenuItemDescriptor Descriptor)> JetPopupMenuFilter(IReadOnlyList<(object Key, MenuItemDescriptor Descriptor)> items);

  public sealed class JetPopupMenuItemsContainer
  {
    public CollectionEvents<JetPopupMenuFilter> Filters { get; } = new CollectionEvents<JetPopupMenuFilter>(Lifetime.Eternal, "Filters");
  }

  public sealed class JetPopupMenuDocument
  {
    public JetPopupMenuItemsContainer ItemsContainer { get; } = new JetPopupMenuItemsContainer();
  }

  public static class FixedSizeViewport
  {
    /// <summary>Shows at most the size's items, and the item given after them when there are more.</summary>
    public static JetPopupMenuFilter CreateFilter(Lifetime lifetime, int size, JetPopupMenuItem etcItem) =>
      items => items.Count <= size ? items : items.Take(size).Append((etcItem.Key, etcItem.Descriptor)).ToList();
  }

  public sealed class DescribeItemEventArgs
  {
    public DescribeItemEventArgs(object key) { Key = key; }

    public object Key { get; }
    public MenuItemDescriptor Descriptor { get; } = new MenuItemDescriptor();
  }

  /// <summary>A signal advised for as long as the menu lives.</summary>
  public sealed class MenuSignal<T>
  {
    private readonly Collections.Viewable.Signal<T> mySignal = new Collections.Viewable.Signal<T>();

    public void Advise(Action<T> handler) => mySignal.Advise(Lifetime.Eternal, handler);

    public void Advise(Lifetime lifetime, Action<T> handler) => mySignal.Advise(lifetime, handler);

    public void Fire(T value) => mySignal.Fire(value);
  }

  /// <summary>The keys of a menu's items: a range of any items adds each of them.</summary>
  public sealed class MenuItemKeys : List<object>
  {
    public void AddRange(System.Collections.IEnumerable keys) => base.AddRange(keys.Cast<object>());
  }

  public class JetPopupMenu
  {
    [Flags]
    public enum ShowWhen { Default = 0, NoItemsBannerIfNoItems = 1, AutoExecuteIfSingleEnabledItem = 2, AfterFrameUpdate = 4 }

    public JetBrains.DataFlow.IProperty<WindowlessControlAutomation> Caption { get; } = new Property<WindowlessControlAutomation>("Caption", null);
    public MenuItemKeys ItemKeys { get; } = new MenuItemKeys();
    public PopupWindowContextSource PopupWindowContextSource { get; set; }
    public WindowlessControlAutomation NoItemsBanner { get; set; }
    public MenuSignal<DescribeItemEventArgs> DescribeItem { get; } = new MenuSignal<DescribeItemEventArgs>();
    public MenuSignal<object> ItemClicked { get; } = new MenuSignal<object>();
    public JetPopupMenuDocument Document { get; } = new JetPopupMenuDocument();

    /// <summary>The items as the menu shows them, described by its handlers, through its filters.</summary>
    public IReadOnlyList<(object Key, MenuItemDescriptor Descriptor)> Describe() =>
      Document.ItemsContainer.Filters.Aggregate((IReadOnlyList<(object, MenuItemDescriptor)>) ItemKeys.Select(key =>
      {
        var args = new DescribeItemEventArgs(key);
        DescribeItem.Fire(args);
        return (key, args.Descriptor);
      }).ToList(), (items, filter) => filter(items));
  }

  [ShellComponent]
  public class JetPopupMenus
  {
    /// <summary>Each menu shown, for the user (a test) to click in.</summary>
    public Collections.Viewable.ISignal<JetPopupMenu> Shown { get; } = new Collections.Viewable.Signal<JetPopupMenu>();

    public JetPopupMenu Create() => new JetPopupMenu();

    public void ShowModal(JetPopupMenu.ShowWhen when, Action<Lifetime, JetPopupMenu> describe)
    {
      var menu = Create();
      using (var lifetime = new LifetimeDefinition())
      {
        // Unlike the IDE, where a modal menu returns only once it closes, this ShowModal returns
        // right after printing. The lifetime handed to describe therefore ends then, so only a
        // click made from a Shown handler happens while it lasts.
        describe(lifetime.Lifetime, menu);
        ShowModal(menu, when, null);
      }
    }

    public void ShowModal(JetPopupMenu menu, JetPopupMenu.ShowWhen when, object parameters = null)
    {
      var items = menu.Describe();
      if (items.Count == 0)
      {
        if ((when & JetPopupMenu.ShowWhen.NoItemsBannerIfNoItems) != 0) Console.WriteLine("Popup: " + menu.NoItemsBanner);
        return;
      }
      var enabled = items.Where(item => (item.Descriptor.Style & MenuItemStyle.Enabled) != 0).ToList();
      if ((when & JetPopupMenu.ShowWhen.AutoExecuteIfSingleEnabledItem) != 0 && enabled.Count == 1)
      {
        menu.ItemClicked.Fire(enabled[0].Key);
        return;
      }
      Console.WriteLine("Popup menu " + menu.Caption.Value + ": " + string.Join(", ", items.Select(item => item.Descriptor)));
      Shown.Fire(menu);
    }
  }
}

namespace JetBrains.Application.StdApplicationUI.StatusBars
{
  public interface IStatusBar
  {
    string Text { get; }
    void SetText(string text, bool highlight);
    void ClearText();
  }

  [ShellComponent]
  public class StatusBar : IStatusBar
  {
    public string Text { get; private set; }

    public void SetText(string text, bool highlight)
    {
      Text = text;
      Console.WriteLine("Status bar: " + text);
    }

    public void ClearText() => Text = null;
  }
}

namespace JetBrains.Application.UI.Components
{
  [ShellComponent]
  public class Clipboard
  {
    public string Text { get; private set; }

    public void SetText(string text)
    {
      Text = text;
      Console.WriteLine("Clipboard: " + text);
    }
  }
}

namespace JetBrains.Application.UI.Controls.FileSystem
{
  /// <summary>Shows a file in the system's file manager.</summary>
  public interface ICommonLocateFile
  {
    /// <summary>The action's text on this system, or null for its own.</summary>
    string LocateActionName();
    void LocateFile(FileSystemPath path);
  }

  [ShellComponent]
  public class CommonLocateFile : ICommonLocateFile
  {
    public string LocateActionName() => null;

    public void LocateFile(FileSystemPath path) => Console.WriteLine("Show in file manager: " + path);
  }
}

namespace JetBrains.Application.UI.Options.OptionsDialog
{
  public sealed class OptionsDialogParameters
  {
    public string Page { get; set; }
  }

  /// <summary>Opens the options dialog.</summary>
  public interface IOptionsDialogViewOwner
  {
    void Show(OptionsDialogParameters parameters);
  }

  [ShellComponent]
  public class OptionsDialogViewOwner : IOptionsDialogViewOwner
  {
    public void Show(OptionsDialogParameters parameters) => Console.WriteLine("Options dialog: " + parameters.Page);
  }
}
