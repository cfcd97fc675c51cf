/*
 * Writes formatted lines to a stream, indenting each by two spaces per nesting level, where the
 * level carries over between calls as the net count of braces on each line.
 */
#pragma warning disable 168

using System.IO;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.ReSharper.Build.Tools
{
  public class FormattingWriter
  {
    private readonly StreamWriter _writer;
    private int _indent;

    public FormattingWriter(StreamWriter writer)
    {
      _writer = writer;
    }

    [StringFormatMethod("line")]
    public void WriteLine(string line, params string[] args)
    {
      string formattedLine = string.Format(line, args.ToArray());
      int delta = GetDeltaValue(formattedLine);

      // A net closing line dedents before it is written, and a net opening line indents only after
      // it; "} else {" nets zero and stays at the current indent.
      if (delta < 0)
      {
        _indent += delta;
      }

      _writer.Write(new string(' ', _indent*2));
      _writer.WriteLine(formattedLine);

      if (delta > 0)
      {
        _indent += delta;
      }
    }

    private int GetDeltaValue(string formattedLine)
    {
      int delta = 0;

      foreach (var c in formattedLine)
      {
        if (c == '}')
          delta--;

        if (c == '{')
          delta++;
      }

      return delta;
    }
  }
}
