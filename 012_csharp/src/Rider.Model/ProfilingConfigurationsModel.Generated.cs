/*
 * Declares the enums that pick profiling configurations by runtime, operating system and action,
 * and two Guid wrappers that name a configuration and a template. ConfigurationId and TemplateId
 * compare by their Guid and travel over rd as that Guid alone.
 */
using System;

// The part of the dotTrace plug-in's Rider model that the profiling configurations use: the runtimes, operating
// systems and actions that select configurations, and the ids of configurations and their templates.
namespace JetBrains.Rider.Model
{
  /// <summary>
  /// None and Undefined are separate members with values 0 and 1, and the other members follow in
  /// order from 2.
  /// </summary>
  public enum Runtime {
    None,
    Undefined,
    DotNetFramework,
    DotNetCore,
    Mono,
    Unity,
    Node
  }
  
  public enum Os {
    Windows,
    Linux,
    MacOs
  }
  
  public enum ProfilingAction {
    Attach,
    Run
  }
  
  public sealed class ConfigurationId : IEquatable<ConfigurationId> {
    public Guid Id { get; }
    
    public ConfigurationId(Guid id) {
      Id = id;
    }
    
    /// <summary>
    /// Two ids are equal when the other is non-null and holds the same Guid, so instances built
    /// from one Guid match as dictionary keys. A ConfigurationId never equals a TemplateId, because
    /// the as cast yields null.
    /// </summary>
    public bool Equals(ConfigurationId other) => !ReferenceEquals(other, null) && Id == other.Id;
    public override bool Equals(object obj) => Equals(obj as ConfigurationId);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => "ConfigurationId (" + Id + ")";

    public static JetBrains.Rd.CtxReadDelegate<ConfigurationId> Read = (ctx, reader) => new ConfigurationId(reader.ReadGuid());
    public static JetBrains.Rd.CtxWriteDelegate<ConfigurationId> Write = (ctx, writer, value) => writer.Write(value.Id);
  }
  
  public sealed class TemplateId : IEquatable<TemplateId> {
    public Guid Id { get; }
    
    public TemplateId(Guid id) {
      Id = id;
    }
    
    public bool Equals(TemplateId other) => !ReferenceEquals(other, null) && Id == other.Id;
    public override bool Equals(object obj) => Equals(obj as TemplateId);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => "TemplateId (" + Id + ")";

    public static JetBrains.Rd.CtxReadDelegate<TemplateId> Read = (ctx, reader) => new TemplateId(reader.ReadGuid());
    public static JetBrains.Rd.CtxWriteDelegate<TemplateId> Write = (ctx, writer, value) => writer.Write(value.Id);
  }
}
