// Stand-in for the platform's component model: [ShellComponent]s and [SolutionComponent]s are created by constructor
// injection in a container per level (the shell, then each opened solution), when the zones they require are on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Environment;
using JetBrains.Lifetimes;

namespace JetBrains.Application
{
  [AttributeUsage(AttributeTargets.Class)]
  public class ShellComponentAttribute : Attribute { }
}

namespace JetBrains.Application.Parts
{
  /// <summary>Marks the classes that some part of the IDE picks from the catalog by the attribute's type.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public abstract class PartAttribute : Attribute { }

  /// <summary>Marks the classes that a container of some level creates; each level has its own attribute.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public abstract class ComponentAttribute : Attribute { }
}

namespace JetBrains.Application.Environment
{
  /// <summary>The plug-in classes whose zones are on, from which containers of any level pick their components.</summary>
  public sealed class ShellPartCatalogSet
  {
    public ShellPartCatalogSet(IReadOnlyCollection<Type> types, Action<object> onCreated)
    {
      Types = types;
      OnCreated = onCreated;
    }

    public IReadOnlyCollection<Type> Types { get; }
    /// <summary>What the host does with each component created (prints it).</summary>
    public Action<object> OnCreated { get; }

    public IEnumerable<Type> TypesWith(Type attributeType) => Types.Where(type => type.IsDefined(attributeType, false));
  }
}

namespace JetBrains.Application.Components
{
  /// <summary>Marks a component that serves in place of another, which is then not made.</summary>
  public interface IHideImplementation<T> { }

  /// <summary>The zones that are on: the host's environment zones and those that enabled activators turn on.</summary>
  public sealed class ZoneSet
  {
    private readonly Dictionary<string, List<Type>> myRequirementsByNamespace = new Dictionary<string, List<Type>>();
    private readonly HashSet<Type> myActiveZones;

    public ZoneSet(IReadOnlyCollection<Assembly> assemblies, IEnumerable<Type> environmentZones)
    {
      myActiveZones = new HashSet<Type>(environmentZones);
      var types = assemblies.SelectMany(assembly => assembly.GetTypes()).ToList();
      foreach (var marker in types.Where(type => type.GetCustomAttribute<ZoneMarkerAttribute>(false)?.RequiredZones.Length == 0))
      {
        if (!myRequirementsByNamespace.TryGetValue(marker.Namespace ?? "", out var requirements))
          myRequirementsByNamespace[marker.Namespace ?? ""] = requirements = new List<Type>();
        requirements.AddRange(GenericArguments(marker, typeof(IRequire<>)));
      }

      var activators = types.Where(type => type.IsDefined(typeof(ZoneActivatorAttribute), false)).ToList();
      for (var changed = true; changed;)
      {
        changed = false;
        foreach (var activator in activators.Where(IsEnabled).ToList())
        {
          activators.Remove(activator);
          if (!((IActivateDynamic) System.Activator.CreateInstance(activator)).ActivatorEnabled()) continue;
          foreach (var zone in GenericArguments(activator, typeof(IActivate<>)))
            changed |= Activate(zone);
        }
      }
    }

    /// <summary>Turns the zone on, and the zones its definition requires.</summary>
    private bool Activate(Type zone)
    {
      if (!myActiveZones.Add(zone)) return false;
      foreach (var required in GenericArguments(zone, typeof(IRequire<>))) Activate(required);
      return true;
    }

    /// <summary>The zones of the platform stand-in: the host's own environment (the Windows zone on Windows, the internal
    /// zone in internal mode).</summary>
    public static IEnumerable<Type> PlatformZones =>
      typeof(IZone).Assembly.GetTypes().Where(type => type.IsInterface && type.IsDefined(typeof(ZoneDefinitionAttribute), false))
        .Where(type => type != typeof(IWindowsNtHostZone) || JetBrains.Util.PlatformUtil.IsRunningUnderWindows)
        .Where(type => type != typeof(IInternalVisibilityZone) || new JetBrains.Application.Environment.RunsProducts.ProductConfigurations().IsInternal);

    public IReadOnlyCollection<Type> ActiveZones => myActiveZones;

    /// <summary>True when every zone that the markers of the type's namespace (and those above it) require is on.</summary>
    public bool IsEnabled(Type type)
    {
      var required = (type.GetCustomAttribute<ZoneMarkerAttribute>(false)?.RequiredZones ?? Type.EmptyTypes).ToList();
      var ns = type.Namespace ?? "";
      for (var i = ns.Length; i > 0; i = ns.LastIndexOf('.', i - 1))
        if (myRequirementsByNamespace.TryGetValue(ns.Substring(0, i), out var requirements))
          required.AddRange(requirements);
      return required.All(myActiveZones.Contains);
    }

    private static IEnumerable<Type> GenericArguments(Type type, Type genericInterface) =>
      type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface).Select(i => i.GetGenericArguments()[0]);
  }

  public interface IComponentContainer
  {
    T GetComponent<T>();
    object TryResolve(Type type);
    /// <summary>The components of this level and those above it that serve the type.</summary>
    IEnumerable<T> GetComponents<T>() where T : class;
  }

  public static class ComponentContainerEx
  {
    public static T TryGetComponent<T>(this IComponentContainer container) where T : class => (T) container.TryResolve(typeof(T));
    public static bool HasComponent<T>(this IComponentContainer container) where T : class => container.TryResolve(typeof(T)) != null;
  }

  /// <summary>Creates the components of one level by constructor injection and ends them with its lifetime.</summary>
  public sealed class ComponentContainer : IComponentContainer, IDisposable
  {
    private readonly ComponentContainer myParent;
    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly List<Type> myTypes;
    private readonly Dictionary<Type, object> myInstances = new Dictionary<Type, object>();
    private readonly HashSet<Type> myCreating = new HashSet<Type>();
    private readonly Action<object> myOnCreated;

    public ComponentContainer(Lifetime parentLifetime, string id, ComponentContainer parent, IEnumerable<Type> componentTypes,
      Action<object> onCreated)
    {
      myParent = parent;
      myLifetimeDefinition = Lifetime.Define(parentLifetime, id);
      var types = componentTypes.ToList();
      // where a base class and its subclass are both components, the subclass serves requests for the base; a component
      // that hides another's implementation (IHideImplementation<T>) serves in its place
      var hidden = types.SelectMany(type => type.GetInterfaces())
        .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHideImplementation<>)).Select(i => i.GetGenericArguments()[0]).ToList();
      myTypes = types.Where(type => !types.Any(other => other != type && type.IsAssignableFrom(other)) && !hidden.Contains(type)).ToList();
      myOnCreated = onCreated ?? (_ => { });
    }

    public Lifetime Lifetime => myLifetimeDefinition.Lifetime;

    public void Register(object instance) => myInstances[instance.GetType()] = instance;

    /// <summary>Creates every component of this level.</summary>
    public void Compose()
    {
      foreach (var type in myTypes) GetOrCreate(type);
    }

    public T GetComponent<T>() =>
      (T) (TryResolve(typeof(T)) ?? throw new InvalidOperationException($"No component of type {typeof(T).FullName} in `{myLifetimeDefinition.Id}`"));

    public object TryResolve(Type type)
    {
      if (type == typeof(IComponentContainer)) return this;
      var candidates = myInstances.Keys.Concat(myTypes).Distinct().Where(type.IsAssignableFrom).ToList();
      if (candidates.Count > 1)
        throw new InvalidOperationException($"Several components serve {type.FullName}: {string.Join(", ", candidates.Select(c => c.FullName))}");
      return candidates.Count == 1 ? GetOrCreate(candidates[0]) : myParent?.TryResolve(type);
    }

    /// <summary>Creates an object that is not a component of the container, giving its constructor what it asks for:
    /// the given values first (by type), then components.</summary>
    public object CreateTransient(Type type, params object[] given)
    {
      var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
      return constructor.Invoke(constructor.GetParameters()
        .Select(p => given.FirstOrDefault(p.ParameterType.IsInstanceOfType) ?? ResolveParameter(type, p)).ToArray());
    }

    public IEnumerable<T> GetComponents<T>() where T : class => ResolveAll(typeof(T)).Cast<T>();

    private List<object> ResolveAll(Type type)
    {
      var all = myParent?.ResolveAll(type) ?? new List<object>();
      all.AddRange(myInstances.Keys.Concat(myTypes).Distinct().Where(type.IsAssignableFrom).Select(GetOrCreate));
      return all;
    }

    /// <summary>One thread at a time: another host's components may ask for one (UnitTestHost.Instance is the last made).</summary>
    private object GetOrCreate(Type type)
    {
      lock (myCreating)
      {
        if (myInstances.TryGetValue(type, out var existing)) return existing;
        if (!myCreating.Add(type)) throw new InvalidOperationException("Circular component dependency at " + type.FullName);
        var instance = CreateTransient(type);
        myCreating.Remove(type);
        myInstances[type] = instance;
        if (instance is IDisposable disposable) Lifetime.OnTermination(disposable);
        myOnCreated(instance);
        return instance;
      }
    }

    private object ResolveParameter(Type owner, ParameterInfo parameter)
    {
      var type = parameter.ParameterType;
      if (type == typeof(Lifetime)) return Lifetime;
      if (type == typeof(JetBrains.Util.ILogger)) return JetBrains.Util.Logging.Logger.GetLogger(owner);
      if (type.IsGenericType && type.GetGenericTypeDefinition().IsInterface && type.GetGenericArguments().Length == 1 &&
          typeof(IEnumerable<>).MakeGenericType(type.GetGenericArguments()).IsAssignableFrom(type))
      {
        var itemType = type.GetGenericArguments()[0];
        var items = ResolveAll(itemType);
        var array = Array.CreateInstance(itemType, items.Count);
        for (var i = 0; i < items.Count; i++) array.SetValue(items[i], i);
        return array;
      }
      var value = TryResolve(type);
      if (value != null) return value;
      if (parameter.HasDefaultValue) return parameter.DefaultValue;
      throw new InvalidOperationException($"{owner.FullName} asks for {type.FullName}, which no component serves");
    }

    public void Dispose() => myLifetimeDefinition.Terminate();
  }
}
