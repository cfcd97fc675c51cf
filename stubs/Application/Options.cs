// Stand-in for the platform's options dialog (JetBrains.Application.UI.Options): pages are classes marked [OptionsPage];
// the dialog opens a settings transaction, builds each page with its context, and commits the transaction on OK when
// every page's OnOk agrees.
using System;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace JetBrains.Application.UI.Options
{
  [AttributeUsage(AttributeTargets.Class)]
  public class OptionsPageAttribute : Attribute
  {
    public OptionsPageAttribute(string id, string name, Type icon)
    {
      Id = id;
      Name = name;
    }

    public string Id { get; }
    public string Name { get; }
    public string ParentId { get; set; }
    public double Sequence { get; set; }
    public string HelpKeyword { get; set; }
  }

  public sealed class OptionsPageContext
  {
    public OptionsPageContext(bool isRider) { IsRider = isRider; }

    public bool IsRider { get; }
  }
}

namespace JetBrains.Application.UI.Options.OptionsDialog
{
  /// <summary>The settings as the dialog's pages edit them: bound to the dialog's transaction.</summary>
  public sealed class OptionsSettingsSmartContext
  {
    public OptionsSettingsSmartContext(Lifetime lifetime, ISettingsStore transaction, ContextRange contextRange, IContextBoundSettingsStore unchangedSnapshot)
    {
      StoreOptionsTransactionContext = transaction.BindToContextLive(lifetime, contextRange);
      StoreUnchangedSnapshotContext = unchangedSnapshot;
    }

    public IContextBoundSettingsStoreLive StoreOptionsTransactionContext { get; }

    /// <summary>The settings as they were when the dialog opened.</summary>
    public IContextBoundSettingsStore StoreUnchangedSnapshotContext { get; }

    /// <summary>The property shows the entry's value, and a value set on it is written to the transaction.</summary>
    public void SetBinding<TKeyClass, TEntryValue>(Lifetime lifetime, Expression<Func<TKeyClass, TEntryValue>> lambdaExpression, IProperty<TEntryValue> property)
    {
      var setting = StoreOptionsTransactionContext.GetValueProperty(lifetime, lambdaExpression);
      property.Value = setting.Value;
      setting.Change.Advise(lifetime, change => property.Value = change.New);
      property.Change.Advise(lifetime, change => setting.Value = change.New);
    }
  }
}

namespace JetBrains.Application.UI.Options.OptionsDialog.SimpleOptions.ViewModel
{
  /// <summary>One value of a radio option, with its text.</summary>
  public sealed class RadioOptionPoint
  {
    public RadioOptionPoint(object value, string text)
    {
      Value = value;
      Text = text;
    }

    public object Value { get; }
    public string Text { get; }
  }
}
