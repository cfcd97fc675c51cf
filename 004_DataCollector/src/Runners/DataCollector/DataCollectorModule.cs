/*
 * Registers the data collection manager and collector factory so that each "Application"-tagged
 * scope shares one instance, which handlers in nested Protocol scopes can reach.
 */
using Autofac;
using JetBrains.ReSharper.TestRunner.DataCollector.Implementation;

namespace JetBrains.ReSharper.TestRunner.DataCollector
{
  internal class DataCollectorModule : Module
  {
    protected override void Load(ContainerBuilder builder)
    {
      // Singleton allows access from message handlers
      builder.RegisterType<DataCollectionManager>().AsImplementedInterfaces().InstancePerMatchingLifetimeScope("Application");
      builder.RegisterType<DataCollectorFactory>().AsImplementedInterfaces().InstancePerMatchingLifetimeScope("Application");
    }
  }
}
