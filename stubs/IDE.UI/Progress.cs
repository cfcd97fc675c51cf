// Stand-in for Rider's Be controls of a tool window (JetBrains.Rider.Model.UIAutomation): the progress a list shows while
// its rows are being made, what the user clicks in an empty list's text and in links, and a text box's completion.
using System;
using System.Collections.Generic;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Rd.Util;

namespace JetBrains.Rider.Model.UIAutomation
{
  public sealed class IndefiniteProgress
  {
    public IViewableProperty<bool> InProgress { get; } = new ViewableProperty<bool>();
  }

  /// <summary>Something the user clicks; the frontend fires Click.</summary>
  public class BeUserAction
  {
    public ISignal<Unit> Click { get; } = new Signal<Unit>();
  }

  public class BeHyperLink : BeControl
  {
    public BeHyperLink(string text) { Text = text; }

    public string Text { get; }
    public ISignal<Unit> Click { get; } = new Signal<Unit>();

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Link: " + Text);
  }
}

namespace JetBrains.Rider.Model
{
  /// <summary>The variants a text box offers for the text typed.</summary>
  public sealed class AutoCompleteSource
  {
    private readonly Func<string, IEnumerable<string>> myVariants;

    public AutoCompleteSource(Func<string, IEnumerable<string>> variants) { myVariants = variants; }

    public IEnumerable<string> GetVariants(string text) => myVariants(text);
  }
}
