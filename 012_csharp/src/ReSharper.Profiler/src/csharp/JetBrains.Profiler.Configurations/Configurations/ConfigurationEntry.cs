/*
 * Holds one profiling configuration: the template it was created from, its own id, an observable
 * name and the profile settings. ConfigurationConverter turns it to and from a single string.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.Profiler.Configuration;
using JetBrains.Rider.Model;

namespace JetBrains.Profiler.Configurations
{
  public struct ConfigurationEntry
  {
    public ConfigurationEntry(Guid templateId, Guid configurationId, string name, ProfileConfiguration configuration)
    {
      TemplateId = new TemplateId(templateId);
      ConfigurationId = new ConfigurationId(configurationId);
      Name = new Property<string>("ConfigurationEntry.Name", name);
      Configuration = configuration;
    }
    public TemplateId TemplateId;
    public ConfigurationId ConfigurationId;
    public IProperty<string> Name;
    public ProfileConfiguration Configuration;
  }
}
