/*
 * Typed helpers over IServiceProvider. GetService casts the provider's result to the requested
 * type, and TryGetService returns null rather than letting any exception out. AddService registers
 * a service in the IServiceContainer that the same provider supplies.
 */
using System;
using System.ComponentModel.Design;
using JetBrains.Annotations;
using JetBrains.Diagnostics;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public static class ServiceProviderExtensions
  {
    [NotNull]
    public static TService GetService<TService>([NotNull] this IServiceProvider serviceProvider) where TService : class
    {
      return (TService) serviceProvider.GetService(typeof(TService));
    }

    [CanBeNull]
    public static TService TryGetService<TService>([NotNull] this IServiceProvider serviceProvider)
      where TService : class
    {
      try
      {
        return (TService) serviceProvider.GetService(typeof(TService));
      }
      catch (Exception)
      {
        return null;
      }
    }
    
    public static void AddService<TService>([NotNull] this IServiceProvider serviceProvider, TService service)
      where TService : class
    {
      var existingService = serviceProvider.GetService<TService>();
      // Asserts that the provider offers an IServiceContainer before registering with it.
      serviceProvider.GetService<IServiceContainer>().NotNull("serviceProvider.GetService<IServiceContainer>() != null")
        .AddService(typeof(TService), service);
    }
  }
}
