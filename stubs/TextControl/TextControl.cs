// Stand-in for the platform's text controls (JetBrains.TextControl): the editors open in the frontend, each on a document
// for as long as it stays open.
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.TextControl
{
  public interface ITextControl
  {
    IDocument Document { get; }
    Lifetime Lifetime { get; }
  }

  public interface ITextControlManager
  {
    IReadonlyCollectionEvents<ITextControl> VisibleTextControls { get; }
    /// <summary>The editors open (all are visible here).</summary>
    IReadonlyCollectionEvents<ITextControl> TextControls { get; }
  }

  [SolutionComponent]
  public class TextControlManager : ITextControlManager
  {
    private readonly CollectionEvents<ITextControl> myTextControls;

    public TextControlManager(Lifetime lifetime) { myTextControls = new CollectionEvents<ITextControl>(lifetime, "VisibleTextControls"); }

    public IReadonlyCollectionEvents<ITextControl> VisibleTextControls => myTextControls;
    public IReadonlyCollectionEvents<ITextControl> TextControls => myTextControls;

    /// <summary>What the frontend does when the user opens an editor on the document: an editor, until the lifetime ends.</summary>
    public ITextControl OpenTextControl(Lifetime lifetime, IDocument document)
    {
      var textControl = new TextControl(document, lifetime);
      myTextControls.Add(lifetime, textControl);
      return textControl;
    }

    private sealed class TextControl : ITextControl
    {
      public TextControl(IDocument document, Lifetime lifetime)
      {
        Document = document;
        Lifetime = lifetime;
      }

      public IDocument Document { get; }
      public Lifetime Lifetime { get; }
    }
  }
}
