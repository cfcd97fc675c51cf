// Stand-in for the test runner's isolation (JetBrains.ReSharper.TestRunner.Isolation): load contexts, each an
// application domain of its own whose activators are created by a container of that domain, and the assembly loader
// that resolves assemblies from the directories registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Autofac;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Isolation;
using JetBrains.ReSharper.TestRunner.Extensions;
using JetBrains.ReSharper.TestRunner.Logging;

namespace JetBrains.ReSharper.TestRunner
{
  /// <summary>How a load context's application domain is set up (beside System.IAppDomainSetup, which its callers
  /// in the test runner's namespaces don't mean).</summary>
  public interface IAppDomainSetup
  {
    AppDomainSetup Setup(string name);
  }
}

namespace JetBrains.ReSharper.TestRunner.Isolation
{
  /// <summary>Knows the load contexts created.</summary>
  public interface ILoadContextTracker
  {
    void Created(LoadContext context);
  }

  public sealed class LoadContextTracker : ILoadContextTracker
  {
    private readonly ILogger myLogger;

    public LoadContextTracker(ILogger logger)
    {
      myLogger = logger;
    }

    public void Created(LoadContext context) => myLogger.Info("Load context created: " + context.Name);
  }

  /// <summary>How activators are created in a load context's domain.</summary>
  public abstract class InAppDomainActivationBehavior
  {
    internal abstract object Run(AppDomain domain, MethodInfo method, object[] arguments);

    /// <summary>The domain gets a container of its own, set up as the program's: its options and its modules.</summary>
    public sealed class SmuggledContainer : InAppDomainActivationBehavior
    {
      private readonly IApplicationOptions myOptions;

      public SmuggledContainer(ILifetimeScope scope)
      {
        myOptions = scope.Resolve<IApplicationOptions>();
      }

      internal override object Run(AppDomain domain, MethodInfo method, object[] arguments) =>
        domain.CreateAndUnwrapFrom<InDomainActivator>().Run(myOptions, method.DeclaringType.Assembly.Location,
          method.DeclaringType.FullName, method.Name, arguments);
    }
  }

  public sealed class InDomainActivator : LongLivedMarshalByRefObject
  {
    public object Run(IApplicationOptions options, string assembly, string typeName, string methodName, object[] arguments)
    {
      var type = Assembly.LoadFrom(assembly).GetType(typeName, true);
      var builder = new ContainerBuilder();
      builder.RegisterInstance(options).As<IApplicationOptions>();
      builder.Register(c => Logger.GetLogger<InDomainActivator>()).As<ILogger>();
      builder.RegisterAssemblyModules(options.EntryPoint);
      builder.RegisterType(type);
      using (var container = builder.Build())
      using (var scope = container.BeginLifetimeScope("Application"))
      {
        try
        {
          return type.GetMethod(methodName).Invoke(scope.Resolve(type), arguments);
        }
        catch (TargetInvocationException e)
        {
          throw e.InnerException;
        }
      }
    }
  }

  /// <summary>An application domain of its own, resolving the test runner's and the program's assemblies.</summary>
  public class LoadContext : IDisposable
  {
    private readonly AppDomain myDomain;
    private readonly InAppDomainActivationBehavior myActivation;

    public LoadContext(string name, IAppDomainSetup setup, InAppDomainActivationBehavior activation, ILoadContextTracker tracker,
      ILogger logger, bool isCollectible)
    {
      Name = name;
      IsCollectible = isCollectible;
      myActivation = activation;
      myDomain = AppDomain.CreateDomain(name, null, setup.Setup(name));
      using (var assemblyLoader = myDomain.CreateAndUnwrapFrom<AssemblyLoader>())
        assemblyLoader.RegisterAssemblyOf<AssemblyLoader>().RegisterAssemblyOf<ILogger>();
      AssemblyResolver = myDomain.CreateAndUnwrapFrom<AssemblyLoader>(new LoggerProxy(logger))
        .RegisterPathOf<LoadContext>().RegisterPath(AppDomain.CurrentDomain.BaseDirectory);
      Logger.Factory.Setup(myDomain);
      tracker.Created(this);
    }

    public string Name { get; }
    public bool IsCollectible { get; }
    public IAssemblyResolver AssemblyResolver { get; }

    /// <summary>Creates the activator in the domain and makes the call there, with the arguments evaluated here.</summary>
    public TResult RunInContext<TActivator, TResult>(Expression<Func<TActivator, TResult>> call)
    {
      var body = (MethodCallExpression) call.Body;
      var arguments = body.Arguments.Select(argument => Expression.Lambda(argument).Compile().DynamicInvoke()).ToArray();
      return (TResult) myActivation.Run(myDomain, body.Method, arguments);
    }

    public void Dispose()
    {
      AppDomain.Unload(myDomain);
    }
  }

  /// <summary>Resolves, in the domain it is created in, the assemblies found in the directories registered.</summary>
  public sealed class AssemblyLoader : LongLivedMarshalByRefObject, IAssemblyResolver, IDisposable
  {
    private readonly List<string> myDirectories = new List<string>();
    private readonly ILogger myLogger;

    public AssemblyLoader() : this(null)
    {
    }

    public AssemblyLoader(ILogger logger)
    {
      myLogger = logger;
      AppDomain.CurrentDomain.AssemblyResolve += Resolve;
    }

    public void RegisterAssembly(string path) => Assembly.LoadFrom(path);

    public AssemblyLoader RegisterPath(string directory)
    {
      lock (myDirectories) myDirectories.Add(directory);
      return this;
    }

    public AssemblyLoader RegisterPaths(string[] directories)
    {
      foreach (var directory in directories) RegisterPath(directory);
      return this;
    }

    public IDisposable ResolveRelativeTo(params string[] directories)
    {
      RegisterPaths(directories);
      return new Registration(() =>
      {
        lock (myDirectories) foreach (var directory in directories) myDirectories.Remove(directory);
      });
    }

    private Assembly Resolve(object sender, ResolveEventArgs args)
    {
      var name = new AssemblyName(args.Name).Name;
      var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name);
      if (loaded != null) return loaded;
      string[] directories;
      lock (myDirectories) directories = myDirectories.ToArray();
      var file = directories.SelectMany(directory => new[] { ".dll", ".exe" }.Select(extension => Path.Combine(directory, name + extension)))
        .FirstOrDefault(File.Exists);
      if (file == null) return null;
      myLogger?.Log(Diagnostics.LoggingLevel.TRACE, "Resolved " + args.Name + " from " + file);
      return Assembly.LoadFrom(file);
    }

    public void Dispose() => AppDomain.CurrentDomain.AssemblyResolve -= Resolve;

    private sealed class Registration : LongLivedMarshalByRefObject, IDisposable
    {
      private readonly Action myDispose;
      public Registration(Action dispose) => myDispose = dispose;
      public void Dispose() => myDispose();
    }
  }

  public static class AssemblyLoaderEx
  {
    public static AssemblyLoader RegisterAssemblyOf<T>(this AssemblyLoader loader)
    {
      loader.RegisterAssembly(typeof(T).Assembly.Location);
      return loader;
    }

    public static AssemblyLoader RegisterPathOf<T>(this AssemblyLoader loader) => loader.RegisterPath(Path.GetDirectoryName(typeof(T).Assembly.Location));
  }
}
