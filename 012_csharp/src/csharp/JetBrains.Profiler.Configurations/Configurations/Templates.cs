/*
 * Looks up template entries by id among ConfigurationsStore.Templates, and defines the template
 * record each configuration is built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Info;
using JetBrains.Rider.Model;
using JetBrains.UI.Icons;

namespace JetBrains.Profiler.Configurations
{
  public static class Templates
  {
    /// <summary>
    /// Refers to the same list, not a copy.
    /// </summary>
    public static IEnumerable<TemplateEntry> All = ConfigurationsStore.Templates;

    public static TemplateEntry FirstOrDefault(TemplateId templateId)
    {
      return All.FirstOrDefault(template => template.Id.Equals(templateId));
    }

    /// <summary>
    /// Throws InvalidOperationException when no template has the id, whereas FirstOrDefault returns
    /// a default entry whose fields are null.
    /// </summary>
    public static TemplateEntry First(TemplateId templateId)
    {
      return All.First(template => template.Id.Equals(templateId));
    }
  }
  
  
  public struct TemplateEntry
  {
    public readonly TemplateId Id;
    public readonly string Name;
    public readonly IconId IconId;
    public readonly Type NodeType;
    public readonly Func<IInfo> InfoBuilder;
    

    // ReSharper disable once InconsistentNaming
    public TemplateEntry(string guid, string name, IconId iconId, Type nodeType, Func<IInfo> infoBuilder)
    {
      // A malformed id string throws here. Since templates are built in a static field
      // initializer, that failure surfaces as a type initialization error of ConfigurationsStore.
      Id = new TemplateId(System.Guid.Parse(guid));
      Name = name;
      IconId = iconId;
      NodeType = nodeType;
      InfoBuilder = infoBuilder;
    }
  }
}
