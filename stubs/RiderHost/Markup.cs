// Stand-in for the Rider host's editor markup (JetBrains.ReSharper.Host.Features.Daemon): for each editor the frontend
// opens, a markup model adapter of the document; contributors add, remove and update highlighters on it, and the adapter
// sends them to the frontend's markup model as highlighter models (made by the creator that accepts the highlighter, else
// plainly), under ids it gives them. The frontend's extensions of a markup model (tooltips, ...) are models of their own.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rd.Util;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.Util;

namespace JetBrains.ReSharper.Host.Features.Daemon
{
  public interface IRiderMarkupModelAdapter
  {
    IDocument Document { get; }
    /// <summary>The frontend's extension of the markup model under the key's name.</summary>
    T GetExtension<T>(Key<T> key) where T : class;
    /// <summary>The highlighter sent under the id, if it is still there.</summary>
    IHighlighter GetHighlighter(long id);
  }

  public interface IRiderHighlighterModelCreator
  {
    bool Accept(IHighlighter highlighter);
    int Priority { get; }
    HighlighterModel CreateModel(long id, DocumentVersion documentVersion, IHighlighter highlighter, int shift);
  }

  public static class HighlighterModelCreatorPriorities
  {
    public const int LINE_MARKERS = 100;
  }

  /// <summary>The markup of the documents open in the frontend's editors.</summary>
  [SolutionComponent]
  public class RiderMarkupHost
  {
    private readonly ISolution mySolution;
    private readonly IReadOnlyList<IRiderHighlighterModelCreator> myCreators;

    public RiderMarkupHost(Lifetime lifetime, ISolution solution, IEnumerable<IRiderHighlighterModelCreator> creators)
    {
      mySolution = solution;
      myCreators = creators.OrderByDescending(creator => creator.Priority).ToList();
      MarkupAdapters = new CollectionEvents<IRiderMarkupModelAdapter>(lifetime, "RiderMarkupHost.MarkupAdapters");
    }

    public CollectionEvents<IRiderMarkupModelAdapter> MarkupAdapters { get; }

    /// <summary>What the frontend does when it opens an editor of the document: the document's markup, while the editor is open.</summary>
    public IRiderMarkupModelAdapter OpenEditor(Lifetime editorLifetime, IDocument document)
    {
      var adapter = new RiderMarkupModelAdapter(document, mySolution.GetProtocolSolution(), myCreators);
      MarkupAdapters.Add(editorLifetime, adapter);
      return adapter;
    }
  }

  internal sealed class RiderMarkupModelAdapter : IRiderMarkupModelAdapter
  {
    private readonly Rider.Model.Solution mySolution;
    private readonly IReadOnlyList<IRiderHighlighterModelCreator> myCreators;
    private readonly Dictionary<IHighlighter, long> myIds = new Dictionary<IHighlighter, long>();
    private long myLastId;

    public RiderMarkupModelAdapter(IDocument document, Rider.Model.Solution solution, IReadOnlyList<IRiderHighlighterModelCreator> creators)
    {
      Document = document;
      mySolution = solution;
      myCreators = creators;
      Model = solution.GetMarkupModel(document);
    }

    public IDocument Document { get; }
    public RiderMarkupModel Model { get; }

    public T GetExtension<T>(Key<T> key) where T : class
    {
      T Create() => Activator.CreateInstance<T>();
      mySolution.Frontend.GetMarkupModel(Document).GetOrCreateExtension(key.Name, Create);
      return Model.GetOrCreateExtension(key.Name, Create);
    }

    public IHighlighter GetHighlighter(long id)
    {
      lock (myIds) return myIds.FirstOrDefault(pair => pair.Value == id).Key;
    }

    public void Change(IEnumerable<IHighlighter> added, IEnumerable<IHighlighter> removed, IEnumerable<IHighlighter> updated)
    {
      lock (myIds)
      {
        foreach (var highlighter in removed ?? Enumerable.Empty<IHighlighter>())
          if (myIds.TryGetValue(highlighter, out var id) && myIds.Remove(highlighter)) Model.Highlighters.Remove(id);
        foreach (var highlighter in added ?? Enumerable.Empty<IHighlighter>()) Send(myIds[highlighter] = ++myLastId, highlighter);
        foreach (var highlighter in updated ?? Enumerable.Empty<IHighlighter>())
          if (myIds.TryGetValue(highlighter, out var id)) Send(id, highlighter);
      }
    }

    private void Send(long id, IHighlighter highlighter)
    {
      var version = new DocumentVersion(Document.LastModificationStamp);
      var creator = myCreators.FirstOrDefault(c => c.Accept(highlighter));
      var model = creator != null ? creator.CreateModel(id, version, highlighter, 0)
        : new HighlighterModel(highlighter.Layer, highlighter.AreaType == AreaType.EXACT_RANGE, version, false, false, false, null, id,
          highlighter.Attributes.Id, highlighter.Range.StartOffset, highlighter.Range.EndOffset);
      if (model != null) Model.Highlighters[id] = model;
    }
  }

  /// <summary>A plug-in's part of a document's markup: the highlighters it changes reach the frontend.</summary>
  public class RiderMarkupModelContributor
  {
    private readonly RiderMarkupModelAdapter myAdapter;

    public RiderMarkupModelContributor(IRiderMarkupModelAdapter adapter)
    {
      myAdapter = (RiderMarkupModelAdapter) adapter;
      DocumentMarkup = new DocumentMarkup(adapter.Document);
    }

    public DocumentMarkup DocumentMarkup { get; }

    public void OnHighlighterChanged(ICollection<IHighlighter> added, ICollection<IHighlighter> removed, ICollection<IHighlighter> updated) =>
      myAdapter.Change(added, removed, updated);
  }

  /// <summary>
  /// Holds only the document in this stub, unlike the platform's document markup, which holds the
  /// document's highlighters and lets callers add and remove them.
  /// </summary>
  public sealed class DocumentMarkup
  {
    public DocumentMarkup(IDocument document) { Document = document; }

    public IDocument Document { get; }
  }
}

namespace JetBrains.Rider.Model
{
  /// <summary>The version of a document's text that a highlighter model is for.</summary>
  public sealed class DocumentVersion
  {
    public DocumentVersion(int modificationStamp) { ModificationStamp = modificationStamp; }

    public int ModificationStamp { get; }

    public static readonly CtxReadDelegate<DocumentVersion> Read = (ctx, reader) => new DocumentVersion(reader.ReadInt());
    public static readonly CtxWriteDelegate<DocumentVersion> Write = (ctx, writer, value) => writer.Write(value.ModificationStamp);
  }

  /// <summary>A highlighter as the frontend's editor shows it: its range, layer and attributes.</summary>
  public class HighlighterModel : IPrintable
  {
    public HighlighterModel(int layer, bool isExactRange, DocumentVersion documentVersion, bool isGreedyToLeft, bool isGreedyToRight,
      bool isThinErrorStripeMark, string textToHighlight, long id, string attributeId, int start, int end)
    {
      Layer = layer;
      IsExactRange = isExactRange;
      DocumentVersion = documentVersion;
      IsGreedyToLeft = isGreedyToLeft;
      IsGreedyToRight = isGreedyToRight;
      IsThinErrorStripeMark = isThinErrorStripeMark;
      TextToHighlight = textToHighlight;
      Id = id;
      AttributeId = attributeId;
      Start = start;
      End = end;
    }

    public int Layer { get; }
    public bool IsExactRange { get; }
    public DocumentVersion DocumentVersion { get; }
    public bool IsGreedyToLeft { get; }
    public bool IsGreedyToRight { get; }
    public bool IsThinErrorStripeMark { get; }
    public string TextToHighlight { get; }
    public long Id { get; }
    public string AttributeId { get; }
    public int Start { get; }
    public int End { get; }

    protected virtual string Details => "";

    public void Print(PrettyPrinter printer) => printer.Print($"{GetType().Name} \"{AttributeId}\" ({Start}, {End}){Details}");

    public static readonly CtxReadDelegate<HighlighterModel> Read = (ctx, reader) => new HighlighterModel(reader.ReadInt(), reader.ReadBool(),
      DocumentVersion.Read(ctx, reader), reader.ReadBool(), reader.ReadBool(), reader.ReadBool(), Serializers.ReadString.NullableClass()(ctx, reader),
      reader.ReadLong(), Serializers.ReadString.NullableClass()(ctx, reader), reader.ReadInt(), reader.ReadInt());

    public static readonly CtxWriteDelegate<HighlighterModel> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Layer);
      writer.Write(value.IsExactRange);
      DocumentVersion.Write(ctx, writer, value.DocumentVersion);
      writer.Write(value.IsGreedyToLeft);
      writer.Write(value.IsGreedyToRight);
      writer.Write(value.IsThinErrorStripeMark);
      Serializers.WriteString.NullableClass()(ctx, writer, value.TextToHighlight);
      writer.Write(value.Id);
      Serializers.WriteString.NullableClass()(ctx, writer, value.AttributeId);
      writer.Write(value.Start);
      writer.Write(value.End);
    };
  }

  /// <summary>The frontend's markup of a document open in an editor: the highlighters shown, by id.</summary>
  public class RiderMarkupModel : RdExtBase
  {
    private readonly RdMap<long, HighlighterModel> _Highlighters = new RdMap<long, HighlighterModel>(Serializers.ReadLong, Serializers.WriteLong,
      Polymorphic<HighlighterModel>.ReadAbstract(HighlighterModel.Read), Polymorphic<HighlighterModel>.Write);

    public RiderMarkupModel() { BindableChildren.Add(new KeyValuePair<string, object>("highlighters", _Highlighters)); }

    public IViewableMap<long, HighlighterModel> Highlighters => _Highlighters;

    /// <summary>
    /// Fixed at 0 as in the other stub models; a generated Rd extension has its own hash here.
    /// </summary>
    protected override long SerializationHash => 0;
    protected override Action<ISerializers> Register => serializers => serializers.Register(HighlighterModel.Read, HighlighterModel.Write);
  }

  public static class SolutionMarkupModelEx
  {
    public static RiderMarkupModel GetMarkupModel(this Solution solution, IDocument document) =>
      solution.GetOrCreateExtension("markup:" + System.IO.Path.GetFileName(document.Moniker), () => new RiderMarkupModel());
  }

  public abstract class TooltipModel : IPrintable
  {
    public abstract void Print(PrettyPrinter printer);
  }

  public sealed class HtmlStringTooltipModel : TooltipModel
  {
    public HtmlStringTooltipModel(string html, string presentation)
    {
      Html = html;
      Presentation = presentation;
    }

    public string Html { get; }
    public string Presentation { get; }

    public override void Print(PrettyPrinter printer) => printer.Print(Html ?? "<no tooltip>");

    public static readonly CtxReadDelegate<TooltipModel> Read = (ctx, reader) =>
      new HtmlStringTooltipModel(Serializers.ReadString.NullableClass()(ctx, reader), Serializers.ReadString.NullableClass()(ctx, reader));
    public static readonly CtxWriteDelegate<TooltipModel> Write = (ctx, writer, value) =>
    {
      Serializers.WriteString.NullableClass()(ctx, writer, ((HtmlStringTooltipModel) value).Html);
      Serializers.WriteString.NullableClass()(ctx, writer, ((HtmlStringTooltipModel) value).Presentation);
    };
  }

  /// <summary>The frontend's extension of a markup model that asks the backend for a highlighter's tooltip.</summary>
  public sealed class TooltipProviderModel : RdBindableBase
  {
    public TooltipProviderModel()
    {
      GetTooltip = new RdCall<long, TooltipModel>(Serializers.ReadLong, Serializers.WriteLong, HtmlStringTooltipModel.Read, HtmlStringTooltipModel.Write);
      BindableChildren.Add(new KeyValuePair<string, object>("getTooltip", GetTooltip));
    }

    public RdCall<long, TooltipModel> GetTooltip { get; }
  }
}
