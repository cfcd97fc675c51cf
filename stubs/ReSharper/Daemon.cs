// Stand-in for ReSharper's highlightings and their quick fixes (JetBrains.ReSharper.Feature.Services.Daemon, .Bulbs,
// .Intentions, .QuickFixes): a highlighting in the editor's markup, the [QuickFix] classes made for it (those whose
// constructor takes it), whose bulb items (Alt+Enter) change the code and then run in the editor; and the C# quick fix
// helper that suppresses an inspection with [SuppressMessage] on a member.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Environment;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Controls.BulbMenu.Anchors;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Bulbs;
using JetBrains.ReSharper.Feature.Services.Intentions;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.TextControl;
using JetBrains.UI.Icons;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace JetBrains.ReSharper.Feature.Services
{
  [ZoneDefinition] public interface ICodeEditingZone : IZone { }
}

namespace JetBrains.ReSharper.Feature.Services.Daemon
{
  [ZoneDefinition] public interface DaemonZone : IZone { }

  /// <summary>Something the editor marks on a range of a document.</summary>
  public interface IHighlighting
  {
    string ToolTip { get; }
    string ErrorStripeToolTip { get; }
    bool IsValid();
    DocumentRange CalculateRange();
  }

  public enum Severity { INFO, HINT, SUGGESTION, WARNING, ERROR }

  public enum OverlapResolveKind { BORROWED_COLOR }

  /// <summary>The severity of a highlighting, and the group of the inspection settings it is listed in.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class StaticSeverityHighlightingAttribute : Attribute
  {
    public StaticSeverityHighlightingAttribute(Severity severity, Type group) { Severity = severity; }

    public Severity Severity { get; }
    public OverlapResolveKind OverlapResolve { get; set; }
    public string ToolTipFormatString { get; set; }
  }
}

namespace JetBrains.Application.UI.Controls.BulbMenu.Anchors
{
  /// <summary>Where an item goes in the bulb menu.</summary>
  public interface IAnchor { }

  /// <summary>A place in the menu after another, with no caption of its own.</summary>
  public sealed class InvisibleAnchor : IAnchor
  {
    public InvisibleAnchor(IAnchor previous) { Previous = previous; }

    public IAnchor Previous { get; }
  }

  /// <summary>A submenu of the anchor's place.</summary>
  public sealed class SubmenuAnchor : IAnchor
  {
    public SubmenuAnchor(IAnchor anchor, string caption)
    {
      Anchor = anchor;
      Caption = caption;
    }

    public IAnchor Anchor { get; }
    public string Caption { get; }
  }

  public static class AnchorEx
  {
    public static InvisibleAnchor CreateNext(this IAnchor anchor, bool separate) => new InvisibleAnchor(anchor);
  }
}

namespace JetBrains.ReSharper.Feature.Services.Bulbs
{
  /// <summary>An item of the bulb menu: what it does to the solution, then in the editor.</summary>
  public interface IBulbAction
  {
    string Text { get; }
    void Execute(ISolution solution, ITextControl textControl);
  }

  public abstract class BulbActionBase : IBulbAction
  {
    public abstract string Text { get; }

    public void Execute(ISolution solution, ITextControl textControl) =>
      ExecutePsiTransaction(solution, NullProgressIndicator.Create())?.Invoke(textControl);

    /// <summary>Changes the code; what it returns runs in the editor afterwards.</summary>
    protected abstract Action<ITextControl> ExecutePsiTransaction(ISolution solution, IProgressIndicator progress);

    /// <summary>Shows the text at the editor's caret.</summary>
    protected static void ShowTooltip(ITextControl textControl, string text) => Console.WriteLine("Tooltip: " + text);
  }
}

namespace JetBrains.ReSharper.Feature.Services.Intentions
{
  public sealed class IntentionAction
  {
    public IntentionAction(IBulbAction bulbAction, IAnchor anchor, IconId icon)
    {
      BulbAction = bulbAction;
      Anchor = anchor;
      Icon = icon;
    }

    public IBulbAction BulbAction { get; }
    public IAnchor Anchor { get; }
    public IconId Icon { get; }
    public string Text => BulbAction.Text;

    public override string ToString() => Anchor is SubmenuAnchor submenu ? submenu.Caption + " > " + Text : Text;
  }

  public static class IntentionsAnchors
  {
    public static readonly IAnchor QuickFixesAnchor = new InvisibleAnchor(null);
  }

  public static class IntentionActionEx
  {
    public static IntentionAction ToQuickFixIntention(this IBulbAction action, IAnchor anchor) => new IntentionAction(action, anchor, null);

    public static IEnumerable<IntentionAction> ToQuickFixIntentions(this IBulbAction action, IAnchor anchor, IconId icon) =>
      new[] { new IntentionAction(action, anchor, icon) };
  }
}

namespace JetBrains.ReSharper.Feature.Services.QuickFixes
{
  /// <summary>A quick fix, made for each highlighting of the type its constructor takes.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class QuickFixAttribute : Attribute { }

  public interface IQuickFix
  {
    IEnumerable<IntentionAction> CreateBulbItems();
    bool IsAvailable(IUserDataHolder cache);
  }

  public abstract class QuickFixBase : BulbActionBase, IQuickFix
  {
    public virtual IEnumerable<IntentionAction> CreateBulbItems() => this.ToQuickFixIntentions(IntentionsAnchors.QuickFixesAnchor, null);
    public abstract bool IsAvailable(IUserDataHolder cache);
  }

  [JetBrains.Application.ShellComponent]
  public class QuickFixTable
  {
    private readonly List<Type> myQuickFixes;

    public QuickFixTable(ShellPartCatalogSet catalog) { myQuickFixes = catalog.TypesWith(typeof(QuickFixAttribute)).ToList(); }

    /// <summary>The bulb items of the quick fixes that are available for the highlighting (Alt+Enter on it).</summary>
    public IEnumerable<IntentionAction> CreateBulbItems(Daemon.IHighlighting highlighting) =>
      myQuickFixes.Select(type => type.GetConstructors().FirstOrDefault(constructor =>
          constructor.GetParameters().Length == 1 && constructor.GetParameters()[0].ParameterType.IsInstanceOfType(highlighting)))
        .Where(constructor => constructor != null).Select(constructor => (IQuickFix) constructor.Invoke(new object[] { highlighting }))
        .Where(fix => fix.IsAvailable(new UserDataHolder())).SelectMany(fix => fix.CreateBulbItems()).ToList();
  }
}

namespace JetBrains.ReSharper.Intentions.CSharp.DisableWarning
{
  public static class DisableBySuppressMessageHelper
  {
    public static readonly IClrTypeName SuppressMessageAttributeFqn = new ClrTypeName("System.Diagnostics.CodeAnalysis.SuppressMessageAttribute");

    /// <summary>The attribute's type as the member's code sees it; null when its project does not have it.</summary>
    public static ITypeElement FindSuppressMessageAttribute(IClassMemberDeclaration declaration) =>
      ((TreeNode) declaration).Services.GetTypeElementByClrName(SuppressMessageAttributeFqn);

    public static IAttribute CreateSuppressAttribute(CSharpElementFactory factory, ITypeElement attributeType, string checkId, string category,
      string messageId) =>
      factory.CreateAttribute($"[{attributeType.GetClrName().FullName}(\"{category}\", \"{checkId}\"{(messageId == null ? "" : $", MessageId = \"{messageId}\"")})]");

    /// <summary>Writes the attribute into the member's document, after its other attributes, on a line of its own.</summary>
    public static void AppendAttribute(CSharpElementFactory factory, IClassMemberDeclaration declaration, IAttribute attribute)
    {
      var node = (TreeNode) declaration;
      var member = (MemberDeclarationSyntax) node.Syntax;
      var offset = member.AttributeLists.Count > 0 ? member.AttributeLists.Last().GetLastToken().GetNextToken().SpanStart : member.SpanStart;
      var text = member.SyntaxTree.GetText();
      var indent = text.ToString(TextSpan.FromBounds(text.Lines.GetLineFromPosition(offset).Start, offset));
      node.Services.InsertText(member.SyntaxTree.FilePath, offset, attribute.GetText() + (indent.Trim().Length == 0 ? "\n" + indent : " "));
    }
  }
}
