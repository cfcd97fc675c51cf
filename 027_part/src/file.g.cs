using System;
using JetBrains.Core;
using JetBrains.Diagnostics;
using JetBrains.Collections;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rd.Util;
using JetBrains.Serialization;
using JetBrains.Annotations;

namespace JetBrains.Rider.Model.HotReloadAgentModel
{
  public sealed class RdHotReloadMessage : IPrintable, IEquatable<RdHotReloadMessage>
  {
    public RdHotReloadMessageLevel Level { get; private set; }
    [NotNull] public string Title { get; private set; }
    [NotNull] public string Message { get; private set; }
    
    public RdHotReloadMessage(RdHotReloadMessageLevel level, [NotNull] string title, [NotNull] string message)
    {
      if (title == null) throw new System.ArgumentNullException("title");
      if (message == null) throw new System.ArgumentNullException("message");
      Level = level;
      Title = title;
      Message = message;
    }
    
    public void Deconstruct(out RdHotReloadMessageLevel level, [NotNull] out string title, [NotNull] out string message)
    {
      level = Level;
      title = Title;
      message = Message;
    }
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((RdHotReloadMessage) obj);
    }
    
    public bool Equals(RdHotReloadMessage other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Level == other.Level && Title == other.Title && Message == other.Message;
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        hash = (hash * 31) + (int) Level;
        hash = (hash * 31) + Title.GetHashCode();
        hash = (hash * 31) + Message.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdHotReloadMessage (");
      using (JetBrains.Rd.Util.PrettyPrinter.PrettyPrinterIndentCookie _1 = printer.IndentCookie())
      {
        printer.Print("level = "); Level.PrintEx(printer); printer.Println();
        printer.Print("title = "); Title.PrintEx(printer); printer.Println();
        printer.Print("message = "); Message.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    public static CtxReadDelegate<RdHotReloadMessage> Read = (ctx, reader) =>
    {
      var level = (RdHotReloadMessageLevel)reader.ReadInt();
      var title = reader.ReadString();
      var message = reader.ReadString();
      return new RdHotReloadMessage(level, title, message);
    };
    public static CtxWriteDelegate<RdHotReloadMessage> Write = (ctx, writer, value) =>
    {
      writer.Write((int)value.Level);
      writer.Write(value.Title);
      writer.Write(value.Message);
    };
  }
  public sealed class RdHotReloadRequest : IPrintable, IEquatable<RdHotReloadRequest>
  {
    [NotNull] public string RelativePath { get; private set; }
    [NotNull] public string AssemblyName { get; private set; }
    [NotNull] public string Content { get; private set; }
    
    public RdHotReloadRequest([NotNull] string relativePath, [NotNull] string assemblyName, [NotNull] string content)
    {
      if (relativePath == null) throw new System.ArgumentNullException("relativePath");
      if (assemblyName == null) throw new System.ArgumentNullException("assemblyName");
      if (content == null) throw new System.ArgumentNullException("content");
      RelativePath = relativePath;
      AssemblyName = assemblyName;
      Content = content;
    }
    
    public void Deconstruct([NotNull] out string relativePath, [NotNull] out string assemblyName, [NotNull] out string content)
    {
      relativePath = RelativePath;
      assemblyName = AssemblyName;
      content = Content;
    }
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((RdHotReloadRequest) obj);
    }
    
    public bool Equals(RdHotReloadRequest other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return RelativePath == other.RelativePath && AssemblyName == other.AssemblyName && Content == other.Content;
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        hash = (hash * 31) + RelativePath.GetHashCode();
        hash = (hash * 31) + AssemblyName.GetHashCode();
        hash = (hash * 31) + Content.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdHotReloadRequest (");
      using (JetBrains.Rd.Util.PrettyPrinter.PrettyPrinterIndentCookie _1 = printer.IndentCookie())
      {
        printer.Print("relativePath = "); RelativePath.PrintEx(printer); printer.Println();
        printer.Print("assemblyName = "); AssemblyName.PrintEx(printer); printer.Println();
        printer.Print("content = "); Content.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    public static CtxReadDelegate<RdHotReloadRequest> Read = (ctx, reader) =>
    {
      var relativePath = reader.ReadString();
      var assemblyName = reader.ReadString();
      var content = reader.ReadString();
      return new RdHotReloadRequest(relativePath, assemblyName, content);
    };
    public static CtxWriteDelegate<RdHotReloadRequest> Write = (ctx, writer, value) =>
    {
      writer.Write(value.RelativePath);
      writer.Write(value.AssemblyName);
      writer.Write(value.Content);
    };
  }
}

namespace JetBrains.Rider.Model.HotReloadAgentModel {
  public enum RdHotReloadMessageLevel
  {
    Error = 0,
    Warning = 1,
    Info = 2,
  }
}
