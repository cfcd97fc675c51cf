// Stand-in for Rd's printers (JetBrains.Rd.Util): indented text of a model's entities and values, or all on one line.
using System;
using System.Text;

namespace JetBrains.Rd.Util
{
  public class PrettyPrinter
  {
    protected readonly StringBuilder Builder = new StringBuilder();
    private int myIndent;
    private bool myAtLineStart = true;

    public void Print(string text)
    {
      if (myAtLineStart) Builder.Append(' ', myIndent);
      myAtLineStart = false;
      Builder.Append(text);
    }

    public virtual void Println()
    {
      Builder.AppendLine();
      myAtLineStart = true;
    }

    public void Println(string text)
    {
      Print(text);
      Println();
    }

    public PrettyPrinterIndentCookie IndentCookie()
    {
      myIndent += 2;
      return new PrettyPrinterIndentCookie(this);
    }

    public override string ToString() => Builder.ToString();

    public readonly struct PrettyPrinterIndentCookie : IDisposable
    {
      private readonly PrettyPrinter myPrinter;

      public PrettyPrinterIndentCookie(PrettyPrinter printer) { myPrinter = printer; }

      public void Dispose() => myPrinter.myIndent -= 2;
    }
  }

  public class SingleLinePrettyPrinter : PrettyPrinter
  {
    public override void Println() => Builder.Append(' ');
  }
}
