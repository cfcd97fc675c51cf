/*
 * Turns an exception, with every exception reachable from it, into two texts: a one-line message
 * and a body that has a section per exception. CollectExDatas seeds a list with the root ExData
 * and walks it by index, and RenderSingleExceptionObject does a depth-first walk over a
 * HierarchicalDataEntry tree built from serialized fields, dictionaries and collections. That walk
 * adds name/value Lines, and each nested exception is appended to the shared list through
 * AddInnerException and leaves a reference line. PrintExMessage and PrintExDatas then order the
 * entries, pre-order for the message and post-order for the body, and format them. RenderException
 * caches both texts in the exception's Data, and a thread-static flag stops a second collection on
 * the same thread.
 */
using JetBrains.Launcher.Msil.BorrowFromShell;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;


namespace JetBrains.Util
{
  internal static class ExceptionRenderer
  {
    /// <summary>
    /// Set by CollectExDatas for the length of one walk and reset in its finally block. A second
    /// collection on the same thread while it is set only gets an error line on its root. Each
    /// thread has its own copy, so renders on different threads do not block each other.
    /// </summary>
    [ThreadStatic]
    private static bool IsBusy;
    /// <summary>
    ///   Return ex and all of its inner exceptions.
    /// </summary>
    public static List<Exception> GetAllNestedExceptions(this Exception ex)
    {
      // Returns an empty list on null, where CollectExDatas would throw.
      if (ex == null)
      {
        return new List<Exception>();
      }
      // The list is in discovery order: the root first, then inner exceptions as AddInnerException
      // appended them.
      return CollectExDatas(ex, false)
        .Select(exdata => exdata.Exception)
        .ToList();
    }

    /// <summary>
    /// Builds a section caption. For example, index 2, total 5 and IOException give "--- EXCEPTION
    /// #2/5 [IOException]"; null input uses 0/0 and "NULL".
    /// </summary>
    private static readonly Func<object, object, object, string> FExceptionCaptionFormat =
      (index, total, typename) => string.Format("--- EXCEPTION #{0}/{1} [{2}]", index, total, typename);

    /// <summary>
    /// Cache key in Exception.Data. It is skipped in customData and its "Data." line is deleted
    /// during rendering, so a cached text never shows up inside a later rendering.
    /// </summary>
    public static readonly string RenderedExceptionDataKey = "RenderedExceptionData";

    public static readonly string RenderedExceptionMessageKey = "RenderedExceptionMessage";

    /// <summary>
    /// Every path starts here, and CombinePrefix extends it, e.g. "Root" and "InnerException" give
    /// "Root.InnerException".
    /// </summary>
    public static readonly string RootExceptionPath = "Root";

    /// <summary>
    ///   Renders the exception into a message and a data text, including all inner exceptions and relevant data.
    /// </summary>
    public static ExceptionText RenderException(this Exception ex, IDictionary<object, IList<object>> customData = null)
    {
      string renderedMessage;
      string renderedData;

      if (ex == null)
      {
        // On null, both texts are just the caption "--- EXCEPTION #0/0 [NULL]".
        renderedMessage = renderedData = FExceptionCaptionFormat(0, 0, "NULL");
      }
      else
      {
        // Built lazily by whichever lambda runs first and reused by the other. The graph is walked
        // at most once per call, and not at all when both texts are already cached.
        List<ExData> exdatas = null;

        // Once cached, a text is returned as is on later calls, even if the exception's state has
        // changed since.
        renderedMessage = GetExceptionDataCached(ex, RenderedExceptionMessageKey, () => PrintExMessage(exdatas ?? (exdatas = CollectExDatas(ex, false))));
        renderedData = GetExceptionDataCached(ex, RenderedExceptionDataKey, () => PrintExDatas(exdatas ?? (exdatas = CollectExDatas(ex, true))));

        // Custom data goes in front of the body only in the returned text. The cache has already
        // been filled without it, so each call can pass different custom data.
        if (customData != null && customData.Count > 0)
        {
          var data = new StringBuilder();

          foreach (var entry in customData)
          {
            string name = entry.Key.ToString();

            // Reserved keys are skipped so cached renderings are not echoed back.
            if (name == RenderedExceptionDataKey || name == RenderedExceptionMessageKey)
            {
              continue;
            }

            // Null values are dropped. Enumerables other than strings give one indexed line per
            // item: key "Files" with ["a","b"] gives "Files.0 = a" and "Files.1 = b".
            foreach (object o in entry.Value.Where(o => o != null))
            {
              var enumerable = o as IEnumerable;
              if (enumerable != null && !(o is string))
              {
                int ix = 0;
                foreach (object low in enumerable)
                {
                  data.AppendLine(string.Format("{0}.{1} = {2}", name, ix++, low));
                }
              }
              else
              {
                data.AppendLine(string.Format("{0} = {1}", name, o));
              }
            }
          }

          // A blank line separates the custom block from the rendered body.
          data.AppendLine();
          data.Append(renderedData);
          renderedData = data.ToString();
        }
      }

      return new ExceptionText(renderedMessage, renderedData);
    }

    /// <summary>
    ///   Renders the exception message and data of the exact <paramref name="ex" /> exception object. Used when <paramref name="ex" /> is already one of
    /// the inner exceptions of some other hierarchy.
    /// </summary>
    public static string RenderOuterExceptionMessageAndData(Exception ex)
    {
      // Renders only this exception object and does not use the cache or the IsBusy guard.
      if (ex == null)
      {
        return FExceptionCaptionFormat(0, 0, "NULL");
      }

      // No loop over this list follows, so exceptions that AddInnerException appends get no lines
      // of their own. Only their captions and the reference lines to them are printed.
      List<ExData> exdatas = new List<ExData>();
      ExData exdata = new ExData(exdatas, ex, RootExceptionPath);

      exdatas.Add(exdata);

      try
      {
        RenderSingleExceptionObject(exdata);
      }
      catch (Exception e)
      {
        // A failure becomes a line after whatever lines were already added, instead of
        // propagating.
        exdata.AddLine("ERROR RENDERING EXCEPTION", e.ToString());
      }

      return PrintExDatas(exdatas
        .ToArray());
    }

    private static List<ExData> CollectExDatas(Exception ex, bool renderSensitiveData)
    {
      if (ex == null)
      {
        throw new ArgumentNullException("ex");
      }

      // The list doubles as a work queue. AddInnerException appends to it, and the loop re-reads
      // Count on each pass, so inner exceptions found while rendering are rendered too. The walk
      // ends because an exception object is added only once, matched by reference.
      List<ExData> exdatas = new List<ExData>();
      exdatas.Add(new ExData(exdatas, ex, RootExceptionPath));

      if (!IsBusy)
      {
        IsBusy = true;

        try
        {
          for (int ix = 0; ix < exdatas.Count; ix++)
          {
            ExData exdata = exdatas[ix];

            // A failure in one exception is recorded on it, and the remaining exceptions are still
            // rendered.
            try
            {
              RenderSingleExceptionObject(exdata);
            }
            catch (Exception e)
            {
              exdata.AddLine("ERROR RENDERING EXCEPTION", e.ToString());
            }
          }
        }
        finally
        {
          IsBusy = false;
        }
      }
      else
      {
        // The root is not rendered in this case; its only line is this error.
        exdatas.First().AddLine("ERROR RENDERING EXCEPTION", "Another render is already in progress on this thread. Recursive rendering is unexpected and is not supported.");
      }

      return exdatas;
    }

    /// <summary>
    ///   Combine two prefixes, possibly inserting a separator in-between.
    /// </summary>
    private static string CombinePrefix(string one, string two)
    {
      // Null becomes "NULL". The dot is used only when both sides are non-empty, so ("",
      // "Message") gives "Message" and ("Root", "Data") gives "Root.Data".
      one = one ?? "NULL";
      two = two ?? "NULL";

      if (!one.IsEmpty() && !two.IsEmpty())
      {
        return one + "." + two;
      }
      return one + two;
    }

    /// <summary>
    ///   Returns a data value in the context of an exception. If it was not found in the exception general storage, creates it on the spot and then returns
    /// it. The method is thread-safe. It synchronises on the exception's <see cref = "IDictionary.SyncRoot" /> member to prevent data corruption.
    /// </summary>
    private static string GetExceptionDataCached(Exception ex, string key, Func<string> FProduce)
    {
      if (ex == null)
      {
        throw new ArgumentNullException("ex");
      }

      if (key == null)
      {
        throw new ArgumentNullException("key");
      }

      if (FProduce == null)
      {
        throw new ArgumentNullException("FProduce");
      }

      // The check and the producer both run inside the lock, so two threads rendering the same
      // exception store one value and the producer runs under the lock.
      lock (ex.Data.SyncRoot)
      {
        string value;
        // A value that is not a string under the key counts as missing and is overwritten.
        if (ex.Data.Contains(key) && !((value = ex.Data[key] as string) == null))
        {
          return value;
        }

        value = FProduce();
        ex.Data[key] = value;
        return value;
      }
    }

    private static string PrintExDatas(IList<ExData> arExceptionsUnsorted)
    {
      if (arExceptionsUnsorted == null)
      {
        throw new ArgumentNullException("arExceptionsUnsorted");
      }

      var sb = new StringBuilder();

      // The body repeats the combined message as its first line, followed by a blank line.
      sb.AppendLine(PrintExMessage(arExceptionsUnsorted));
      sb.AppendLine();

      // Post-order: an exception comes after everything it references, so the root section is
      // printed last.
      IList<ExData> exceptions = SortExceptionsForBodyPrinting(arExceptionsUnsorted);

      // The Guid map resolves reference lines, and the index map gives 1-based section numbers.
      Dictionary<Guid, ExData> mapIdToExData = exceptions
        .ToDictionary(exd => exd.Guid, o => o);

      Dictionary<ExData, int> mapExDataToIndex = exceptions
        .Select((data, index) => new {data, index})
        .ToDictionary(tuple => tuple.data, tuple => tuple.index);

      // The total and every index go through ToStringWithLeading with the same count, so they are
      // formatted alike.
      var FTotalCountString = exceptions.Count.ToStringWithLeading(exceptions.Count);

      Func<ExData, string> FExDataToIndexString = exd => (mapExDataToIndex[exd] + 1).ToStringWithLeading(exceptions.Count);

      // Replaces a marker-plus-Guid reference value with readable text, e.g. "Exception #1 at
      // Root.InnerException".
      Func<Line, Line> FTransformInner = line =>
      {
        if (ExData.InnerExceptionReference.IsReference(line))
        {
          var refex = mapIdToExData[ExData.InnerExceptionReference.GetReferencedGuid(line)];
          return Line.Of(line.Name, "Exception #" + FExDataToIndexString(refex) + " at " + refex.ShortestPath);
        }
        return line;
      };

      // dc is the dot count of the previous section's shortest path, used as its nesting depth;
      // int.MaxValue means no section yet, so the first one gets no separator. When the depth
      // drops, "Outer" is printed; when it stays the same, "Sibling". For example, Root, its
      // InnerException and that one's InnerException print at depths 2, 1, 0 with two Outer
      // separators.
      int dc = int.MaxValue;

      foreach (ExData exceptionobject in exceptions)
      {
        // Dots inside Data keys or member names also add to this count.
        int newdc = exceptionobject.ShortestPath.Count(c => c == '.');
        if (dc != int.MaxValue)
        {
          if (newdc < dc)
          {
            sb.AppendLine();
            sb.AppendLine("--- Outer ---");
            sb.AppendLine();
          }
          else if (newdc == dc)
          {
            sb.AppendLine();
            sb.AppendLine("--- Sibling ---");
            sb.AppendLine();
          }
          else if (dc == 0)
          {
            sb.AppendLine();
            sb.AppendLine("--------------------------------");
            sb.AppendLine("---==========================---");
            sb.AppendLine("--- Next Top-Level Exception ---");
            sb.AppendLine();
          }
          else
          {
            sb.AppendLine();
            sb.AppendLine("-------------------");
            sb.AppendLine("--- Next Branch ---");
            sb.AppendLine();
          }
        }
        dc = newdc;

        sb.AppendLine(FExceptionCaptionFormat(FExDataToIndexString(exceptionobject), FTotalCountString, exceptionobject.Exception.GetType()
          .Name));

        string prefix = "";
        foreach (Line field in exceptionobject.Lines.Select(FTransformInner))
        {
          sb.Append(prefix);
          sb.Append(field.Name.QuoteIfNeeded());
          sb.Append(" = ");
          // Values are trimmed. A single-line value stays on the line, while a multi-line value
          // such as a stack trace is framed in curly quotes with each line indented two spaces and
          // carriage returns removed.
          string exvalue = field.Value.Trim();
          if (exvalue.IndexOf('\n') < 0)
          {
            sb.Append(exvalue.QuoteIfNeeded());
          }
          else
          {
            sb.Append("“");
            sb.AppendLine();
            string[] parts = exvalue.Split('\n');
            foreach (string part in parts)
            {
              sb.Append(prefix);
              sb.Append("  ");
              sb.Append(part.Replace("\r", ""));
              sb.AppendLine();
            }
            sb.Append(prefix);
            sb.Append("”");
          }
          sb.AppendLine();
        }
      }

      return sb.ToString();
    }

    private static string PrintExMessage(ICollection<ExData> arExceptionsUnsorted)
    {
      if (arExceptionsUnsorted == null)
      {
        throw new ArgumentNullException("arExceptionsUnsorted");
      }

      // Pre-order, so the root message comes first and inner messages follow in the order they
      // were reached.
      IList<ExData> exceptions = SortExceptionsForMessagePrinting(arExceptionsUnsorted);

      Func<string, string> transform = s =>
      {
        // Each message is squeezed onto one line: line breaks become spaces and runs of whitespace
        // collapse to a single space.
        s = s.Replace('\r', ' ')
          .Replace('\n', ' ');
        s = Regex.Replace(s, @"\s+", " ");
        s = s.Trim();

        return s;
      };

      var exMessages = exceptions.Select(exdata => exdata.Exception.Message)
        .ToList();

      string msg = transform(exMessages.First());

      for (int ix = 1; ix < exMessages.Count; ix++)
      {
        string exText = transform(exMessages[ix]);
        // A message is appended only if the text built so far does not already contain it. An
        // outer "Load failed: File not found" with an inner "File not found" yields just the outer
        // text.
        if (!msg.Contains(exText))
        {
          msg = msg + " " + exText;
        }
      }

      return msg;
    }

    private static void RenderSingleExceptionObject(ExData exd)
    {
      // Depth-first walk over the exception's data tree. Render adds a line for each primitive
      // value and registers each nested exception. The exception given to Root is expanded rather
      // than treated as nested.
      GraphAlgorithms.DepthFirstSearch(new[] {HierarchicalDataEntry.Root(exd.Exception)}, entry => entry.GetChildren(), null, entry => entry.Render(exd));

      // Get rid of some unnecessary data 
      exd.DeleteLineExact("ExceptionMethod");
      // These serialized fields are dropped; WatsonBuckets is matched as a case-insensitive
      // substring so every line naming it goes.
      exd.DeleteLineExact("RemoteStackIndex");
      exd.DeleteLineSubstring("WatsonBuckets");

      // Removes cached renderings stored in Data by earlier calls, so they are not nested into
      // this one.
      exd.DeleteLineExact("Data." + RenderedExceptionDataKey);
      exd.DeleteLineExact("Data." + RenderedExceptionMessageKey);

      // Add computed paths
      exd.AddPathLines();

      // Runs after the path lines are inserted at the top, so Message ends up first with the paths
      // right below it.
      exd.PromoteLine("Message");

      // Least valuable info, moves to the end, after the data
      exd.DemoteLine("StackTraceString");
    }

    /// <summary>
    /// Post-order traversal from the root along reference lines. The hash set stops cycles and
    /// repeats, and an entry no reference reaches from the root is left out.
    /// </summary>
    private static IList<ExData> SortExceptionsForBodyPrinting(ICollection<ExData> exceptions)
    {
      if (exceptions == null)
      {
        throw new ArgumentNullException("exceptions");
      }

      Dictionary<Guid, ExData> mapIdToExData = exceptions
        .ToDictionary(exd => exd.Guid, o => o);

      List<ExData> sorted = new List<ExData>();
      HashSet<ExData> hashUsed = new HashSet<ExData>();

      Action<ExData> FTraverse = null;
      FTraverse = exdNode =>
      {
        if (!hashUsed.Add(exdNode))
        {
          return;
        }

        exdNode.Lines
          .Where(ExData.InnerExceptionReference.IsReference)
          .Select(line => mapIdToExData[ExData.InnerExceptionReference.GetReferencedGuid(line)])
          .ForEach(FTraverse);

        sorted.Add(exdNode);
      };

      // The first entry is the root, since every list is seeded with it.
      FTraverse(exceptions.First());

      return sorted;
    }

    /// <summary>
    /// Same traversal as for the body, but each node is added before its references, giving
    /// pre-order.
    /// </summary>
    private static IList<ExData> SortExceptionsForMessagePrinting(ICollection<ExData> exceptions)
    {
      if (exceptions == null)
      {
        throw new ArgumentNullException("exceptions");
      }

      Dictionary<Guid, ExData> mapIdToExData = exceptions
        .ToDictionary(exd => exd.Guid, o => o);

      List<ExData> sorted = new List<ExData>();
      HashSet<ExData> hashUsed = new HashSet<ExData>();

      Action<ExData> FTraverse = null;
      FTraverse = exdNode =>
      {
        if (hashUsed.Contains(exdNode))
        {
          return;
        }
        hashUsed.Add(exdNode);

        sorted.Add(exdNode);

        exdNode.Lines
          .Where(ExData.InnerExceptionReference.IsReference)
          .Select(line => mapIdToExData[ExData.InnerExceptionReference.GetReferencedGuid(line)])
          .ForEach(FTraverse);
      };

      FTraverse(exceptions.First());

      return sorted;
    }

    /// <summary>
    ///   Every entity (exception) found by <see cref = "ExceptionRenderer" /> will be represented by a single instance of this class. Once the rendering process is
    /// complete, each of these is to be converted into a string section describing the exception.
    /// </summary>
    public class ExData
    {
      /// <summary>
      /// A reference is the fixed marker Guid string in "B" format, upper case, followed by the
      /// target's Guid in the same format. GetReferencedGuid strips the marker's length and parses
      /// the rest.
      /// </summary>
      public static class InnerExceptionReference
      {
        private static readonly string myGuidException = new Guid("{1DA2BA2B-3DB1-4D8B-B211-E13EB4CECF1E}").ToString("B")
          .ToUpperInvariant();

        public static Guid GetReferencedGuid(Line line)
        {
          if (line == null)
          {
            throw new ArgumentNullException("line");
          }
          if (!IsReference(line))
          {
            throw new InvalidOperationException("The line value is not a reference to an inner exception.");
          }
          return new Guid(line.Value.Substring(myGuidException.Length));
        }

        public static bool IsReference(Line line)
        {
          if (line == null)
          {
            throw new ArgumentNullException("line");
          }

          return line.Value.StartsWith(myGuidException);
        }

        public static string MakeReference(Guid guidTarget)
        {
          return myGuidException + guidTarget.ToString("B")
            .ToUpperInvariant();
        }

        public static string MakeReference(ExData target)
        {
          if (target == null)
          {
            throw new ArgumentNullException("target");
          }
          return MakeReference(target.Guid);
        }
      }

      /// <summary>
      /// Kept sorted by TryAddPath, so binary search works on it. Holds every route by which this
      /// exception was reached.
      /// </summary>
      public readonly List<string> AllPaths = new List<string>(1);
      public readonly Exception Exception;
      public readonly List<Line> Lines = new List<Line>();
      /// <summary>
      /// Identifies this entry in reference lines; it is new for each ExData.
      /// </summary>
      public readonly Guid Guid = Guid.NewGuid();
      /// <summary>
      /// The list of every ExData in one rendering, shared by all its entries; AddInnerException
      /// searches it and appends to it.
      /// </summary>
      private readonly List<ExData> myParentStorage;
      /// <summary>
      /// The accepted path with the fewest dots, used for section depth and in reference text.
      /// </summary>
      public string ShortestPath;

      public ExData(List<ExData> parentstorage, Exception ex, params string[] paths)
      {
        if (paths == null || paths.Length == 0)
        {
          throw new ArgumentNullException("paths");
        }

        // At least one path must be accepted, or the constructor throws once all paths have been
        // tried.
        myParentStorage = parentstorage ?? throw new ArgumentNullException("parentstorage");

        Exception = ex ?? throw new ArgumentNullException("ex");

        foreach (string path in paths)
        {
          TryAddPath(path);
        }

        if (ShortestPath == null)
        {
          throw new InvalidOperationException("There must have been at least one path.");
        }
      }

      public void AddInnerException(string relprefix, Exception exIn)
      {
        int ix;

        // Matched by reference identity, so the same exception object reached twice gets one
        // ExData.
        for (ix = 0; ix < myParentStorage.Count && !ReferenceEquals(myParentStorage[ix].Exception, exIn); ix++)
        {
        }

        ExData subexception;

        if (ix == myParentStorage.Count)
        {
          // A new entry gets every path of this one extended by relprefix: "Root" with
          // "InnerException" gives "Root.InnerException".
          myParentStorage.Add(subexception = new ExData(myParentStorage, exIn, AllPaths.Select(path => CombinePrefix(path, relprefix))
            .ToArray()));
        }
        else
        {
          // A known entry only gains the new routes; TryAddPath drops those it already covers.
          subexception = myParentStorage[ix];
          foreach (string path in AllPaths)
          {
            subexception.TryAddPath(CombinePrefix(path, relprefix));
          }
        }

        AddLine(relprefix, InnerExceptionReference.MakeReference(subexception));
      }

      /// <summary>
      /// Empty names or values throw. Render catches this and records an error line instead.
      /// </summary>
      public void AddLine(string name, string value)
      {
        if (name.IsEmpty())
        {
          throw new ArgumentNullException("name");
        }
        if (value.IsEmpty())
        {
          throw new ArgumentNullException("value");
        }

        Lines.Add(Line.Of(name, value));
      }

      public void AddPathLines()
      {
        const string namebase = "ExceptionPath";

        // One path gives a single "ExceptionPath" line. Several give "ExceptionPath.1",
        // "ExceptionPath.2", and so on, with ToStringWithLeading applied to each index.
        if (AllPaths.Count == 1)
        {
          Lines.Insert(0, Line.Of(namebase, AllPaths.Single()));
        }
        else
        {
          Lines.InsertRange(0, AllPaths.Select((path, index) => Line.Of(CombinePrefix(namebase, (index + 1).ToStringWithLeading(AllPaths.Count)), path)));
        }
      }

      public void DeleteLineExact(params string[] names)
      {
        if (names == null)
        {
          throw new ArgumentNullException("names");
        }

        var set = names;

        for (int ix = 0; ix < Lines.Count; ix++)
        {
          if (set.Contains(Lines[ix].Name))
          {
            // Stepping ix back after removal re-checks the line that moved into this slot.
            Lines.RemoveAt(ix--);
          }
        }
      }

      public void DeleteLineSubstring(string substring)
      {
        if (substring == null)
        {
          throw new ArgumentNullException("substring");
        }

        for (int ix = 0; ix < Lines.Count; ix++)
        {
          // Case-insensitive substring match on the name, not the value.
          if (Lines[ix].Name.IndexOf(substring, StringComparison.OrdinalIgnoreCase) >= 0)
          {
            Lines.RemoveAt(ix--);
          }
        }
      }

      public void DemoteLine(string name)
      {
        // Moves only the first line with this exact name to the end; nothing happens if no line
        // has it.
        WithLineByName(name, (occurrence, index) =>
        {
          Lines.RemoveAt(index);
          Lines.Add(occurrence);
        });
      }

      public bool Equals(ExData other)
      {
        if (other == null)
        {
          return false;
        }
        if (ReferenceEquals(this, other))
        {
          return true;
        }
        // Equality follows the wrapped exception objects, and GetHashCode agrees with it; the sort
        // methods' hash sets rely on this.
        return Equals(other.Exception, Exception);
      }

      public override bool Equals(object obj)
      {
        if (obj == null)
        {
          return false;
        }
        if (ReferenceEquals(this, obj))
        {
          return true;
        }
        if (obj.GetType() != typeof(ExData))
        {
          return false;
        }
        return Equals((ExData) obj);
      }

      public override int GetHashCode()
      {
        return Exception.GetHashCode();
      }

      public void PromoteLine(string name)
      {
        // Moves only the first line with this exact name to the top.
        WithLineByName(name, (occurrence, index) =>
        {
          Lines.RemoveAt(index);
          Lines.Insert(0, occurrence);
        });
      }

      /// <summary>
      ///   Add a new path where the exception was reached from. The path is considered to be kept sorted, and this insertion
      /// operator saves on resorting it after adding each new path.
      /// </summary>
      public bool TryAddPath(string path)
      {
        if (path.IsEmpty())
        {
          throw new ArgumentNullException("path");
        }

        // The search runs over the sorted list; an exact hit is a duplicate and is rejected.
        BinarySearchResult<string> bsr = AllPaths.BinarySearchEx(path);

        if (bsr.IsHit)
        {
          return false;
        }

        // Rejected when the path begins with the stored item BinarySearchEx reports as nearest not
        // above it.
        if (AllPaths.Count > 0 && path.StartsWith(bsr.NearestItemNotAboveTargetOrFirst))
        {
          return false;
        }

        bsr.InsertAt(path);

        // The shortest path is replaced only by strictly fewer dots, so on a tie the earlier one
        // stays.
        if (ShortestPath.IsEmpty() || path.Count('.') < ShortestPath.Count('.'))
        {
          ShortestPath = path;
        }

        return true;
      }

      private bool WithLineByName(string name, Action<Line, int> F)
      {
        int ix;
        // Linear search by exact name; false when nothing matches, otherwise the callback gets the
        // line and its index.
        for (ix = 0; ix < Lines.Count && Lines[ix].Name != name; ix++)
        {
        }
        if (ix == Lines.Count)
        {
          return false;
        }

        F(Lines[ix], ix);

        return true;
      }
    }

    /// <summary>
    ///   A single entity of any kind that was discovered by <see cref = "ExceptionRenderer" /> and whose nested data was explored.
    /// </summary>
    public class HierarchicalDataEntry
    {
      /// <summary>
      /// Empty renders nothing, Primitive gives one line, Expandable gives nothing itself but its
      /// children are walked, and Exception registers a nested exception.
      /// </summary>
      public enum EntryKindChoice
      {
        /// <summary>
        ///   A value classified as Empty should not be rendered.
        /// </summary>
        Empty, 

        Primitive, 

        Expandable, 

        Exception
      }

      public readonly int Depth;

      public readonly EntryKindChoice EntryKind;

      /// <summary>
      ///   A name uniquely identifying this data value. All entries in the data hierarchy that belong to an exception must have unique names, so that they could
      /// eventually be rendered one after another in one text section.
      /// </summary>
      public readonly string Name;

      public readonly object Value;
      /// <summary>
      /// Expansion stops at depth 16, and each level shows at most 256 entries.
      /// </summary>
      private readonly int MaxDepth = 16;
      private readonly int MaxItems = 256;

      private HierarchicalDataEntry(object value, string name, int depth)
      {
        Value = value;
        Name = name ?? throw new ArgumentNullException("name");
        Depth = depth;
        // The kind is fixed at construction. Depth 0 marks the root, so the rendered exception is
        // expanded instead of being referenced as nested.
        EntryKind = DetectEntryKind(value, depth == 0);
      }

      public ICollection<HierarchicalDataEntry> GetChildren()
      {
        IEnumerable<HierarchicalDataEntry> LimitItems(IEnumerable<HierarchicalDataEntry> entries)
        {
          // The first 255 items pass unchanged, the 256th is replaced by an error entry, and Take
          // stops enumeration there. A 1000-item list gives 255 entries plus one error line.
          return entries
            .Select((entry, index) => index < MaxItems - 1 ? entry : new HierarchicalDataEntry(string.Format("Exceeded items count limit of {0:N0}, aborting expansion.",
              MaxItems), CombinePrefix(Name, "<ERROR>"), Depth + 1))
            .Take(MaxItems);
        }

        if (EntryKind != EntryKindChoice.Expandable)
        {
          return new HierarchicalDataEntry[0];
        }

        if (Depth >= MaxDepth)
        {
          // At the depth limit, a single error entry replaces the children.
          return new[] {new HierarchicalDataEntry(string.Format("Exceeded depth limit of {0:N0}, aborting expansion.", MaxDepth), CombinePrefix(Name, "<ERROR>"), Depth + 1)};
        }

        IDictionary dictionary = this.Value as IDictionary;

        if (dictionary != null)
        {
          // ToList runs inside the lock, so the dictionary is fully read while it is held. Keys
          // are coerced to strings, and Data entries become names such as "Data.key".
          lock (dictionary.SyncRoot)
          {
            return LimitItems(dictionary.OfType<DictionaryEntry>().Select(entry => new HierarchicalDataEntry(entry.Value, CombinePrefix(this.Name, CoerceToString(entry.Key)), this.Depth + 1)))
              .ToList();
          }
        }

        if (this.Value is IEnumerable)
        {
          ICollection coll = this.Value as ICollection;

          // Items are named "#0", "#1" and so on under this entry. Collections pass Count - 1 to
          // ToStringWithLeading; other enumerables pass 1.
          int maxindex = coll != null ? coll.Count - 1 : 1;

          return LimitItems(((IEnumerable) this.Value).OfType<object>().Select(
            (item, index) => new HierarchicalDataEntry(item, CombinePrefix(this.Name, "#" + index.ToStringWithLeading(maxindex)), this.Depth + 1))).ToList();
        }

        ISerializable serializable = this.Value as ISerializable;

        if (serializable != null)
        {
          // GetObjectData fills a SerializationInfo, and its entries are iterated through
          // EnumeratorEnumerable. For an exception these are fields such as Message,
          // InnerException, Data and StackTraceString.
          var info = new SerializationInfo(this.Value.GetType(), new FormatterConverter());
          serializable.GetObjectData(info, new StreamingContext(StreamingContextStates.Persistence));
          return LimitItems(new EnumeratorEnumerable(info.GetEnumerator).OfType<SerializationEntry>().Select(
            entry => new HierarchicalDataEntry(entry.Value, CombinePrefix(this.Name, CoerceToString(entry.Name.IsEmpty() ? StringUtil.GenerateRandomName() : entry.Name)),
              this.Depth + 1))).ToList();
        }

        return
          new[]
            {new HierarchicalDataEntry("Don't know how to expand a value which is neither enumerable nor serializable.", CombinePrefix(this.Name, "<ERROR>"), this.Depth + 1)};
      }

      public void Render(ExData target)
      {
        if (target == null)
        {
          throw new ArgumentNullException("target");
        }

        try
        {
          switch (this.EntryKind)
          {
            case EntryKindChoice.Empty:
            {
              return;
            }
            case EntryKindChoice.Primitive:
            {
              Render_Primitive(this.Name, this.Value, target);
              break;
            }
            case EntryKindChoice.Expandable:
            {
              // Adds nothing itself; the depth-first walk visits its children.
              break;
            }
            case EntryKindChoice.Exception:
            {
              target.AddInnerException(this.Name, (Exception) this.Value);
              break;
            }
            default:
            {
              throw new ArgumentOutOfRangeException("EntryKind", this.EntryKind, "Unknown entry kind.");
            }
          }
        }
        catch (Exception ex)
        {
          // A failure becomes a line under this entry's name, or under a unique placeholder when
          // the name is empty.
          target.AddLine(this.Name.IsEmpty() ? "ERROR EMPTY NAME " + Guid.NewGuid().ToString("B")
                                                                      .ToUpperInvariant() : this.Name, "ERROR RENDERING DATA ENTRY. " + ex.Message);
        }
      }

      public static HierarchicalDataEntry Root(Exception ex)
      {
        if (ex == null)
        {
          throw new ArgumentNullException("ex");
        }
        // The root has an empty name, so its children are named "Message", "Data" and so on
        // without a prefix.
        return new HierarchicalDataEntry(ex, "", 0);
      }

      private static string CoerceToString(object value)
      {
        if (value == null)
        {
          // Never returns an empty string, so AddLine accepts any result. Null, empty text and
          // converter failures each get a marker.
          return "<NULL>";
        }

        var str = value as string;
        if (str != null)
        {
          return str.IsEmpty() ? "<EMPTY>" : str;
        }

        try
        {
          // Values go through their TypeDescriptor converter in invariant culture; any exception
          // it throws is turned into an "<ERROR>" text.
          str = TypeDescriptor.GetConverter(value.GetType())
            .ConvertToInvariantString(value) ?? "";

          return str.IsEmpty() ? "<EMPTY>" : str;
        }
        catch (Exception ex)
        {
          return "<ERROR> " + ex.Message;
        }
      }

      private static EntryKindChoice DetectEntryKind(object value, bool isRoot)
      {
        if (value == null)
        {
          return EntryKindChoice.Empty;
        }

        // The order of checks matters. A non-root exception is classed as Exception before the
        // ISerializable check, and strings are checked before IEnumerable, so text is not split
        // into characters.
        if (!isRoot && value is Exception)
        {
          return EntryKindChoice.Exception;
        }

        var str = value as string;
        if (str != null)
        {
          // Empty or whitespace-only strings are classed as Empty and produce no line.
          return !str.IsNullOrWhitespace() ? EntryKindChoice.Primitive : EntryKindChoice.Empty;
        }

        if (value is IEnumerable || value is ISerializable)
        {
          return EntryKindChoice.Expandable;
        }

        return EntryKindChoice.Primitive;
      }

      private static void Render_Primitive(string name, object value, ExData target)
      {
        if (name == null)
        {
          throw new ArgumentNullException("name");
        }

        if (target == null)
        {
          throw new ArgumentNullException("target");
        }

        if (name.IsEmpty())
        {
          // The root is expanded rather than rendered as a primitive, so this placeholder covers
          // any other entry with an empty name.
          name = "<ROOT>";
        }

        // Names ending in "hresult", in any case, are shown as eight upper-case hex digits. Ints
        // and uints are used directly, and decimal strings are parsed, so 255 or "255" becomes
        // "000000FF".
        if (name.EndsWith("hresult", StringComparison.OrdinalIgnoreCase))
        {
          uint? nullable = null;

          if (value is int)
          {
            int i = (int) value;
            nullable = (uint?) i;
          }

          if (value is uint)
          {
            uint i = (uint) value;
            nullable = i;
          }
          else
          {
            if (value is string s && uint.TryParse(s, out uint d))
            {
              nullable = d;
            }
          }

          if (nullable.HasValue)
          {
            try
            {
              // Concatenating with an empty array, then Distinct and Aggregate over the single
              // element, leaves just the hex string itself.
              value = new string[0].Concat(new[] {nullable.Value.ToString("X8")})
                .Distinct()
                .Aggregate((a, b) => a + "=" + b);
            }
            catch (Exception ex)
            {
              value = string.Format("Can't expand hresult {0}. {1}", nullable, ex.Message);
            }
          }
        }

        // The name and the coerced value become one line on the owning ExData.
        target.AddLine(name, CoerceToString(value));
      }
    }

    /// <summary>
    ///   Represents a line of text describing the exception, found as a substring within the exception object in one of its properties, or in the Data
    /// collection of the exception.
    /// </summary>
    public class Line
    {
      /// <summary>
      /// An immutable name/value pair. Values may hold an inner-exception reference that
      /// PrintExDatas rewrites into readable text.
      /// </summary>
      public readonly string Name;
      public readonly string Value;

      private Line(string name, string value)
      {
        Name = name;
        Value = value;
      }

      public static Line Of(string name, string value)
      {
        return new Line(name, value);
      }
    }
  }
}
