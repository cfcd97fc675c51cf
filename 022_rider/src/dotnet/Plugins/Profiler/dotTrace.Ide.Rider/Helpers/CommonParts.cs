/*
 * Shared UI helpers. TableHeader builds a rich text header that rebuilds itself whenever the root
 * method name or the backtrace flag changes. ToRichText renders a filter presentation model as
 * rich text, for either method or thread filters.
 */
namespace JetBrains.DotTrace.Ide.Rider.Helpers
{
  using System.Collections.Generic;
  using System.Linq;
  using Lifetimes;
  using JetBrains.Rider.Model;
  using JetBrains.Rider.Model.UIAutomation;
  using JetBrains.Common.Util.DataPipes;
  using DataStructures.Filters;
  using DataStructures.Other;
  using Features.Filtration;
  using IDE.UI.Extensions;
  using IDE.UI.Extensions.Properties;
  using UI.RichText;
  using Color = System.Drawing.Color;
  using FontStyle = System.Drawing.FontStyle;

  internal static class CommonParts
  {
    public static BeBorder TableHeader(Lifetime lifetime, IDataProvider<string> rootMethodName, IDataProvider<bool> rootStackIsBacktrace, string defaultHeader)
    {
      var tableHeaderText = BeControls.GetRichText(false);
      // The subscription lasts for the given lifetime, and any change in either provider rebuilds
      // the whole text. For example, with defaultHeader "Calls", method "Main" and backtrace off,
      // the header reads: Calls under 'Main'. With backtrace on, it reads: Backtraces for 'Main'.
      // A null method name leaves only the header word.
      rootMethodName.Combine(rootStackIsBacktrace).Subscribe(lifetime,
        (string methodName, bool isBacktrace) =>
        {
          var header = isBacktrace ? "Backtraces" : defaultHeader;
          var invButton = isBacktrace ? "for" : "under";
          var richStringModels = new RichTextModel(new List<RichStringModel>{ new RichStringModel(header)});
          if (methodName != null)
            richStringModels.Parts.Add(new RichStringModel($" {invButton} '{methodName}'"));

          tableHeaderText.Text.Value = richStringModels;
        });
      
      return tableHeaderText.
        WithMargin(BeMargins.Create((BeMarginType.Left, 1))).
        InBorder();
    }


    public static RichText ToRichText(this FilterPresentationModel model)
    {
      switch(model.PresentationType)
      {
        case PresentationModelType.MethodFQN:
          return new RichText(model.Text);
        case PresentationModelType.Thread:
          // For thread filters, Flags carries a ThreadPresentation value. The id comes first, then
          // two spaces, then the short name, which is italic for unmanaged threads.
          var threadPresentation = (ThreadPresentation) model.Flags;
          var threadShortName = EnumFilterModelBuilder.ThreadShortName(model.Text, threadPresentation, model.BFlag);
          return new RichText()
            .Append($"{model.Id}")
            .Append("  ")
            .Append(threadShortName, new TextStyle(fontStyle:threadPresentation == ThreadPresentation.UnmanagedThread? FontStyle.Italic : FontStyle.Regular));
        default:
          throw new System.ArgumentOutOfRangeException();
      }
    }
  }
}
