/*
 * Applies edited XAML to live Xamarin.Forms objects. The factory checks the loaded Xamarin.Forms
 * version and the ResourceLoader.ResourceProvider2 hook, installs
 * XamlResourceProvider.GetResourceAndTrackObject as that hook, and returns a provider. Reload
 * stores the new content under a ResourceId and fetches the objects tracked for that id, which are
 * held weakly in a WeakReferenceSet. Applications and resource dictionaries get fresh resources,
 * and views are rebuilt by clearing their root state and re-running InitializeComponent on the
 * main thread. If the reload throws, the stored content is removed again. XamlLoaderWrapper
 * reaches the XamlLoader type by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Rider.Model.HotReloadAgentModel;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using ResourceDictionary = Xamarin.Forms.ResourceDictionary;

namespace JetBrains.HotReloadAgent.XamarinForms
{
  using Application = Xamarin.Forms.Application; // JetBrains.Application, the platform's namespace, would be found first

  /// <summary>
  /// Key for a XAML resource: the assembly's simple name plus a path with forward slashes, so
  /// "Views\Main.xaml" and "Views/Main.xaml" from one assembly are equal. It keys both stored
  /// content and tracked objects.
  /// </summary>
  readonly struct ResourceId : IEquatable<ResourceId>
  {
    public string AssemblyName { get; }
    public string RelativePath { get; }

    public ResourceId(string assemblyName, string relativePath)
    {
      AssemblyName = assemblyName;
      // Normalizing here lets an id built from a reload request match one built from a loader
      // query, whichever separator each uses.
      RelativePath = NormalizePath(relativePath);
    }

    /// <summary>
    /// Built from the query passed to the loader hook; AssemblyName.Name is the simple name with no
    /// version, matching the request form.
    /// </summary>
    public ResourceId(ResourceLoader.ResourceLoadingQuery query)
    {
      AssemblyName = query.AssemblyName.Name;
      RelativePath = NormalizePath(query.ResourcePath);
    }

    private static string NormalizePath(string path)
    {
      // Null and empty paths both become the empty string, so RelativePath is never null and
      // GetHashCode can use it.
      if (string.IsNullOrEmpty(path))
        return string.Empty;

      return path.Replace("\\", "/");
    }

    public bool Equals(ResourceId other)
    {
      return AssemblyName == other.AssemblyName && RelativePath == other.RelativePath;
    }

    public override bool Equals(object obj)
    {
      return obj is ResourceId other && Equals(other);
    }

    public override int GetHashCode()
    {
      // Multiplying the assembly hash by 397 before the XOR weights the two parts differently, so
      // equal halves do not cancel to zero.
      return AssemblyName.GetHashCode() * 397 ^ RelativePath.GetHashCode();
    }

    public override string ToString()
    {
      return $"{AssemblyName}: {RelativePath}";
    }
  }

  /// <summary>
  /// Lock-guarded set of objects held through weak references, so tracking a view does not keep it
  /// alive. Dead entries are dropped only when ToCollection runs.
  /// </summary>
  public sealed class WeakReferenceSet
  {
    private readonly object myLocker = new object();
    /// <summary>
    /// Each Add creates a new wrapper, so the scan in Add is what keeps one target from being
    /// stored twice.
    /// </summary>
    private readonly HashSet<WeakReference<object>> myStore = new HashSet<WeakReference<object>>();

    /// <summary>
    /// Scans every live entry and compares by reference; returns false if the item is already
    /// present. Dead entries are skipped but not removed here.
    /// </summary>
    public bool Add(object item)
    {
      lock (myLocker)
      {
        foreach (var weakReference in myStore)
        {
          if (weakReference.TryGetTarget(out var existingItem) && existingItem == item)
            return false;
        }

        return myStore.Add(new WeakReference<object>(item));
      }
    }

    /// <summary>
    /// Returns strong references to the live targets so callers can use them without them being
    /// collected. Dead wrappers are gathered first and removed after the loop, because a HashSet
    /// cannot change while it is being enumerated.
    /// </summary>
    public IReadOnlyCollection<object> ToCollection()
    {
      var toReturn = new List<object>();
      lock (myLocker)
      {
        var toRemove = new List<WeakReference<object>>();
        foreach (var reference in myStore)
        {
          if (reference.TryGetTarget(out object value))
          {
            toReturn.Add(value);
          }
          else
          {
            toRemove.Add(reference);
          }
        }

        foreach (var reference in toRemove)
        {
          myStore.Remove(reference);
        }
      }

      return toReturn;
    }
  }

  public static class XamarinFormsCompatibilityChecker
  {
    private static readonly Version ourMinimumSupportedVersion = new Version("4.1.0.200");

    private static readonly List<IncompatibleVersionRange> ourIncompatibleVersions = new List<IncompatibleVersionRange>
    {
      new IncompatibleVersionRange(new Version("4.2.0.0"), new Version("4.2.0.16"))
    };

    public static bool Check(out string message)
    {
      // Reads the file version of the assembly that defines BindableObject, which is the
      // Xamarin.Forms core assembly actually loaded.
      var assemblyFileAttribute = typeof(BindableObject).Assembly
        .GetCustomAttributes<AssemblyFileVersionAttribute>()
        .FirstOrDefault();

      Version version = null;
      if (assemblyFileAttribute != null)
      {
        Version.TryParse(assemblyFileAttribute.Version, out version);
      }

      // If the attribute is missing or unparsable, the version falls back to 0.0. That is below
      // the minimum, so the check fails and reports "0.0 was found".
      if (version == null)
      {
        version = new Version(0, 0);
      }

      if (version < ourMinimumSupportedVersion)
      {
        message =
          $"Xamarin.Forms version {ourMinimumSupportedVersion} or higher is required, but {version} was found.";
        return false;
      }

      foreach (var range in ourIncompatibleVersions)
      {
        if (version >= range.Since && version <= range.Till)
        {
          message =
            $"Xamarin.Forms versions {range.Since} - {range.Till} are not supported, {version} was found.";
          return false;
        }
      }

      HotReloadAgent.Log($"Xamarin Forms version: {version}");

      // A null message means compatible; CheckCompatibility passes the message back up as the
      // error text.
      message = null;
      return true;
    }

    private class IncompatibleVersionRange
    {
      public Version Since { get; }

      public Version Till { get; }

      public IncompatibleVersionRange(Version since, Version till)
      {
        Since = since;
        Till = till;
      }
    }
  }

  public class XamarinFormsProvider : IHotReloadProvider
  {
    /// <summary>
    /// Set by Init; uses go through ?. so a provider that was never initialized still reloads, just
    /// without sending messages.
    /// </summary>
    private MessageSender mySender;

    public void Init(MessageSender sender)
    {
      mySender = sender;
    }

    /// <summary>
    /// Returns true when there is nothing to reload or the reload succeeded. It returns false only
    /// when reloading threw, after removing the content just stored; the caller then sends a
    /// warning.
    /// </summary>
    public bool Reload(RdHotReloadRequest request)
    {
      var id = new ResourceId(request.AssemblyName, request.RelativePath);

      // Stored before the lookup, because the application and dictionary branches read it back
      // through TryGetResourceContent.
      XamlResourceProvider.AddOrUpdateResource(id, request.Content);

      // When no tracked entry exists for the id, it logs every tracked id to help spot a path or
      // assembly mismatch. An untracked file is not treated as a failure, and its content stays
      // stored.
      if (!XamlResourceProvider.TryGetTrackedObjects(id, out var targetObjects))
      {
        var builder = new StringBuilder();
        builder.AppendLine("There is no tracked views, nothing to reload.");
        builder.AppendLine("All registered tracked views:");
        foreach (var resourceId in XamlResourceProvider.GetTrackedObjectIds())
        {
          builder.AppendLine($"\t{resourceId}");
        }

        HotReloadAgent.Log(builder.ToString());

        return true;
      }

      // This is a snapshot of still-alive objects; it can be empty if every tracked object has
      // been collected.
      var viewOrViews = targetObjects.ToCollection();
      if (viewOrViews.Count == 0)
      {
        HotReloadAgent.Log("There is no alive tracked views, nothing to reload");
        return true;
      }

      // First pass refreshes resources; the second calls ReloadView on every object, including
      // applications and dictionaries already handled in the first pass.
      try
      {
        foreach (var viewOrView in viewOrViews)
        {
          if (viewOrView is Application application)
          {
            ReloadApplication(application);
          }
          else if (viewOrView is ResourceDictionary resourceDictionary)
          {
            ReloadResourceDictionary(resourceDictionary, id);
          }
        }

        foreach (var viewOrView in viewOrViews)
        {
          ReloadView(viewOrView);
        }
      }
      catch (Exception e)
      {
        HotReloadAgent.Log(e);

        // Revert the last content invalidation
        XamlResourceProvider.RemoveResource(id);

        // Reported as a failure so the caller sends a warning message about the unapplied change.
        return false;
      }

      return true;
    }

    /// <summary>
    /// Finds the resource id of the application's own type and loads its stored XAML as a
    /// ResourceDictionary. If nothing is stored, Resources is set to null. Every tracked view is
    /// then reloaded so it picks up the new resources.
    /// </summary>
    private void ReloadApplication(Application app)
    {
      HotReloadAgent.Log("Reload application...");
      ResourceDictionary resources = null;

      var resourceId = GetResourceId(app);
      if (XamlResourceProvider.TryGetResourceContent(resourceId, out var xaml))
      {
        // The as cast yields null if the loader returns something other than a ResourceDictionary,
        // which also leaves the application with null resources.
        resources = XamlLoaderWrapper.LoadResources(xaml, Application.Current) as ResourceDictionary;
      }

      // Runs on the main thread because Xamarin.Forms UI objects are changed there; the calling
      // thread blocks until it is done.
      InvokeOnMainThreadAndWait(() => app.Resources = resources);

      ReloadAllViews();
    }

    /// <summary>
    /// Clears the existing dictionary and loads the XAML back into the same instance, so objects
    /// already referring to it keep a valid reference. All views are then reloaded to pick up the
    /// changed values.
    /// </summary>
    private void ReloadResourceDictionary(ResourceDictionary resourceDictionary, ResourceId id)
    {
      HotReloadAgent.Log("Reload resource dictionary...");
      if (!XamlResourceProvider.TryGetResourceContent(id, out var content))
      {
        HotReloadAgent.Log("There is no content for the resource dictionary, skip reload");

        return;
      }

      InvokeOnMainThreadAndWait(() =>
      {
        CleanRootNode(resourceDictionary, () => { XamlLoaderWrapper.Load(resourceDictionary, content); });
      });

      ReloadAllViews();
    }

    /// <summary>
    /// Covers tracked objects under every id, not only the edited one, since changed resources can
    /// affect any view.
    /// </summary>
    private void ReloadAllViews()
    {
      foreach (var pageObject in XamlResourceProvider.GetTrackedObjects())
      {
        if (pageObject is Application || pageObject is ResourceDictionary)
          continue;

        ReloadView(pageObject);
      }
    }

    /// <summary>
    /// Collects InitializeComponent from the runtime type up through its base types, most-derived
    /// first, so a XAML page derived from another XAML page rebuilds both levels.
    /// </summary>
    private void ReloadView(object view)
    {
      HotReloadAgent.Log("Reload view of type '" + view.GetType().FullName + "'...");
      var initMethods = new List<MethodInfo>();
      for (Type t = view.GetType(); t != null; t = t.BaseType)
      {
        var initMethod = t.GetMethod("InitializeComponent",
          BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
        if (initMethod != null)
        {
          initMethods.Add(initMethod);
        }
      }

      // Objects without any such method, such as views built only in code, are skipped without an
      // error.
      if (initMethods.Count == 0)
      {
        HotReloadAgent.Log("There is no 'InitializeComponent' method in the type, skip reloading");
        return;
      }

      // For a page, the sequence is: fade out over 120 ms, send Disappearing, clear and rebuild,
      // re-apply query attributes, send Appearing, fade back in. All of it runs on the main thread
      // while the caller waits.
      InvokeOnMainThreadAndWait(async () =>
      {
        if (view is Page page)
        {
          await page.FadeTo(0, 120, Easing.CubicOut);
          page.SendDisappearing();
        }

        CleanRootNode(view, () =>
        {
          foreach (var initMethod in initMethods)
          {
            // A failing method is logged and reported, and the loop moves on. These exceptions
            // never reach InvokeOnMainThreadAndWait, so Reload can still return true.
            try
            {
              initMethod.Invoke(view, null);
            }
            catch (Exception e)
            {
              HotReloadAgent.Log(e);

              // Parse errors that mention MarkupExtension get an extra log line pointing to a
              // known library issue for that case.
              if (e.InnerException is XamlParseException pe && pe.Message.Contains("MarkupExtension"))
              {
                HotReloadAgent.Log("See https://github.com/xamarin/Xamarin.Forms/issues/10045");
              }

              mySender?.Message(new RdHotReloadMessage(RdHotReloadMessageLevel.Error,
                "HotReload was not able to reload page", "See Debug View for details"));
            }
          }
        });

        try
        {
          // After the rebuild, the page's query-attribute change handler runs again with its
          // stored attributes, so values received from Shell navigation are applied to the new
          // content. A failure is only logged.
          ReApplyShellQueryAttributes(view);
        }
        catch (Exception e)
        {
          HotReloadAgent.Log(e);
        }

        if (view is Page p)
        {
          p.SendAppearing();
          await p.FadeTo(1, 120, Easing.CubicIn);
        }
      });
    }

    /// <summary>
    /// Calls the non-public static XamlResourceIdAttribute.GetPathForType through reflection to get
    /// the resource path registered for the object's type. It pairs that path with the assembly's
    /// simple name so the result matches request ids, and throws if the method or the path is
    /// missing.
    /// </summary>
    private static ResourceId GetResourceId(object obj)
    {
      var type = obj.GetType();
      var xamlResourceIdAttributeType = typeof(XamlResourceIdAttribute);
      var getPathForTypeMethod = xamlResourceIdAttributeType.GetMethod("GetPathForType",
        BindingFlags.NonPublic | BindingFlags.Static);
      if (getPathForTypeMethod == null)
      {
        throw new Exception("Unable to find 'GetPathForType' method in the type 'XamlResourceIdAttribute'");
      }

      var path = getPathForTypeMethod.Invoke(null, new object[] {type}) as string;
      if (path == null)
      {
        throw new Exception("Unable to get relative path value [string] from XamlResourceIdAttribute.GetPathForType");
      }

      return new ResourceId(type.Assembly.GetName().Name, path);
    }

    /// <summary>
    /// Clears the state the XAML will recreate, so re-running InitializeComponent does not add
    /// children or toolbar items on top of the old ones. It then runs the action and removes Shell
    /// items that existed before it. The dictionary carries those items from the pre step to the
    /// post step.
    /// </summary>
    private static void CleanRootNode(object root, Action action)
    {
      Dictionary<Shell, List<ShellItem>> itemsToCleanup = new Dictionary<Shell, List<ShellItem>>();

      PreCleanRootNode(root, itemsToCleanup);

      action();

      PostCleanRootNode(root, itemsToCleanup);
    }

    private static void PreCleanRootNode(object root, Dictionary<Shell, List<ShellItem>> itemsToCleanup)
    {
      if (root is Shell shell)
      {
        // Copied with ToList because the live Items collection will also contain the items the
        // action adds.
        itemsToCleanup.Add(shell, shell.Items.ToList());
      }

      if (root is ContentPage contentPage)
      {
        contentPage.ClearValue(ContentPage.ContentProperty);
      }

      if (root is Page page)
      {
        page.ClearValue(Page.TitleProperty);
        page.ToolbarItems.Clear();
      }

      if (root is Layout<View> layout)
      {
        layout.Children.Clear();
      }

      if (root is VisualElement visualElement)
      {
        // Clearing Resources and BackgroundColor lets the reloaded XAML set them from scratch; a
        // value the new XAML omits stays cleared.
        visualElement.Resources = null;
        visualElement.ClearValue(VisualElement.BackgroundColorProperty);
      }

      if (root is ResourceDictionary resourceDictionary)
      {
        resourceDictionary.Clear();
      }

      if (root is BindableObject bindableObject)
      {
        // Clearing the name scope keeps names registered by the new load from clashing with those
        // of the previous load.
        bindableObject.ClearValue(NameScope.NameScopeProperty);
      }
    }

    /// <summary>
    /// Removes only the items recorded before the action. Example: a Shell with items A and B is
    /// reloaded and gains A' and B'; removing A and B leaves A' and B'.
    /// </summary>
    private static void PostCleanRootNode(object root, Dictionary<Shell, List<ShellItem>> itemsToCleanup)
    {
      if (root is Shell shell)
      {
        if (itemsToCleanup.TryGetValue(shell, out var items))
        {
          foreach (var item in items)
          {
            shell.Items.Remove(item);
          }

          itemsToCleanup.Remove(shell);
        }
      }
    }

    /// <summary>
    /// Reads the value of the non-public ShellContent.QueryAttributesProperty on the page. It then
    /// invokes that property's non-public PropertyChanged callback with (page, null, attributes),
    /// as if the attributes had just been set. A missing member logs a warning and returns.
    /// </summary>
    private static void ReApplyShellQueryAttributes(object view)
    {
      if (!(view is Page page))
        return;

      var shellContentType = typeof(ShellContent);
      var queryAttributesPropertyField =
        shellContentType.GetField("QueryAttributesProperty", BindingFlags.NonPublic | BindingFlags.Static);
      if (queryAttributesPropertyField == null)
      {
        HotReloadAgent.LogWarning("Unable to find 'QueryAttributesProperty' field in the type 'ShellContent'");
        return;
      }

      var queryAttributesProperty = queryAttributesPropertyField.GetValue(null) as BindableProperty;
      if (queryAttributesProperty == null)
      {
        HotReloadAgent.LogWarning("Unable to get value [BindableProperty] for the 'QueryAttributesProperty'");
        return;
      }

      // Pages with no attribute dictionary stored, such as ones not reached through Shell
      // navigation with a query, return silently.
      if (!(page.GetValue(queryAttributesProperty) is IDictionary<string, string> attributesProperty))
        return;

      var valuePropertyInfo =
        typeof(BindableProperty).GetProperty("PropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic);
      if (valuePropertyInfo == null)
      {
        HotReloadAgent.LogWarning("Unable to find 'PropertyChanged' property in the type 'BindableProperty'");
        return;
      }

      var value = valuePropertyInfo.GetValue(queryAttributesProperty) as
        BindableProperty.BindingPropertyChangedDelegate;
      if (value == null)
      {
        HotReloadAgent.LogWarning(
          "Unable to get value [BindingPropertyChangedDelegate] for the 'BindableProperty.PropertyChanged'");
        return;
      }

      value.Invoke(page, null, attributesProperty);
    }

    /// <summary>
    /// Runs the async action on the main thread and blocks through .Result until it completes,
    /// including its awaits. An exception is logged there and turns into a false result, which is
    /// rethrown here as a generic exception on the calling thread.
    /// </summary>
    private static void InvokeOnMainThreadAndWait(Func<Task> action)
    {
      var result = Device.InvokeOnMainThreadAsync(async () =>
      {
        try
        {
          await action();
          return true;
        }
        catch (Exception e)
        {
          HotReloadAgent.Log(e);
          return false;
        }
      }).Result;

      if (!result)
      {
        throw new Exception("Unable to perform operation on the main device thread");
      }
    }

    /// <summary>
    /// Synchronous counterpart with the same error handling: failures are logged on the main thread
    /// and rethrown here as a generic exception.
    /// </summary>
    private static void InvokeOnMainThreadAndWait(Action action)
    {
      var result = Device.InvokeOnMainThreadAsync(() =>
      {
        try
        {
          action();
          return true;
        }
        catch (Exception e)
        {
          HotReloadAgent.Log(e);
          return false;
        }
      }).Result;
      
      if (!result)
      {
        throw new Exception("Unable to perform operation on the main device thread");
      }
    }
  }

  public class XamarinFormsProviderFactory : IHotReloadProviderFactory
  {
    /// <summary>
    /// Returns null when compatible, otherwise the reason text. The property check also guards
    /// CreateProvider, whose SetValue needs that property to exist.
    /// </summary>
    public string CheckCompatibility()
    {
      if (!XamarinFormsCompatibilityChecker.Check(out var message))
        return message;

      var resourceLoaderType = typeof(ResourceLoader);
      var property = resourceLoaderType.GetProperty(nameof(ResourceLoader.ResourceProvider2));
      if (property == null)
      {
        return
          $"Unable to find property '{nameof(ResourceLoader.ResourceProvider2)}' in the '{nameof(ResourceLoader)}' type";
      }

      return null;
    }

    public IHotReloadProvider CreateProvider()
    {
      // Installs the hook: Xamarin.Forms resource-loading queries are routed to
      // GetResourceAndTrackObject from this point on. XAML loaded before this point did not pass
      // through it.
      Func<ResourceLoader.ResourceLoadingQuery, ResourceLoader.ResourceLoadingResponse> resourceProviderFunc =
        XamlResourceProvider.GetResourceAndTrackObject;

      var resourceLoaderType = typeof(ResourceLoader);
      var property = resourceLoaderType.GetProperty(nameof(ResourceLoader.ResourceProvider2));
      property.SetValue(null, resourceProviderFunc);

      return new XamarinFormsProvider();
    }

    /// <summary>
    /// Looks for MonoTouchDebugConfiguration.txt in the current directory. It returns the first
    /// line starting with "IP:" whose remainder parses as an address, and skips lines that do not
    /// parse. A missing file, no valid line, or a read error gives null.
    /// </summary>
    public IPAddress GetHostAddress()
    {
      var path = Environment.CurrentDirectory + "//MonoTouchDebugConfiguration.txt";
      if (!File.Exists(path))
      {
        return null;
      }

      HotReloadAgent.Log($"Configuration file found in '{path}'");

      try
      {
        var content = File.ReadAllLines(path);
        foreach (var line in content)
        {
          if (line.StartsWith("IP:"))
          {
            var address = line.Replace("IP:", string.Empty).Trim();
            HotReloadAgent.Log($"IP address line found: '{address}'");
            if (IPAddress.TryParse(address, out var raw))
            {
              HotReloadAgent.Log("IP address was parsed successfully");
              return raw;
            }

            HotReloadAgent.Log("IP address was NOT parsed");
          }
        }
      }
      catch (Exception e)
      {
        HotReloadAgent.Log(e);
      }

      return null;
    }
  }

  /// <summary>
  /// Calls XamlLoader methods by reflection, finding the type in the assembly that defines
  /// XamlFilePathAttribute. Each call throws if the type or method cannot be found.
  /// </summary>
  public static class XamlLoaderWrapper
  {
    private const string TypeName = "Xamarin.Forms.Xaml.XamlLoader";

    public static IResourceDictionary LoadResources(string xaml, Application app)
    {
      var methodInfo = GetXamlLoaderType().GetMethod("LoadResources");
      if (methodInfo == null)
      {
        throw new Exception("Unable to find method 'LoadResources' in the type 'Xamarin.Forms.Xaml.XamlLoader'");
      }

      // The as cast yields null when the result is not an IResourceDictionary.
      return methodInfo.Invoke(null, new object[] {xaml, app}) as IResourceDictionary;
    }

    public static void Load(object view, string xaml)
    {
      // The parameter types pick the (object, string) overload of Load explicitly.
      var methodInfo = GetXamlLoaderType().GetMethod("Load", new[] {typeof(object), typeof(string)});
      if (methodInfo == null)
      {
        throw new Exception("Unable to find method 'Load' in the type 'Xamarin.Forms.Xaml.XamlLoader'");
      }

      methodInfo.Invoke(null, new[] {view, xaml});
    }

    private static Type GetXamlLoaderType()
    {
      var xamlFormsAssembly = typeof(XamlFilePathAttribute).Assembly;
      var type = xamlFormsAssembly.GetType(TypeName);
      if (type == null)
      {
        throw new Exception($"Unable to find type '{TypeName}' in the assembly '{xamlFormsAssembly.FullName}'");
      }

      return type;
    }
  }
}
