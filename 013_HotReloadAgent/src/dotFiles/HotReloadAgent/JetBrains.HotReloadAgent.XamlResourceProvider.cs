using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Internals;

namespace JetBrains.HotReloadAgent.XamarinForms
{
  /// <summary>
  /// Hooked into Xamarin.Forms' resource loading: it remembers every object that loads a XAML resource, and hands out
  /// the edited content of a resource in place of the one built into the application.
  /// </summary>
  static class XamlResourceProvider
  {
    private static readonly object ourLocker = new object();
    private static readonly Dictionary<ResourceId, string> ourResources = new Dictionary<ResourceId, string>();
    private static readonly Dictionary<ResourceId, WeakReferenceSet> ourTrackedObjects =
      new Dictionary<ResourceId, WeakReferenceSet>();

    public static ResourceLoader.ResourceLoadingResponse GetResourceAndTrackObject(
      ResourceLoader.ResourceLoadingQuery query)
    {
      var id = new ResourceId(query);
      lock (ourLocker)
      {
        if (query.Instance != null)
        {
          if (!ourTrackedObjects.TryGetValue(id, out var objects))
            ourTrackedObjects[id] = objects = new WeakReferenceSet();
          objects.Add(query.Instance);
        }

        return ourResources.TryGetValue(id, out var content)
          ? new ResourceLoader.ResourceLoadingResponse {ResourceContent = content}
          : null;
      }
    }

    public static void AddOrUpdateResource(ResourceId id, string content)
    {
      lock (ourLocker) ourResources[id] = content;
    }

    public static void RemoveResource(ResourceId id)
    {
      lock (ourLocker) ourResources.Remove(id);
    }

    public static bool TryGetResourceContent(ResourceId id, out string content)
    {
      lock (ourLocker) return ourResources.TryGetValue(id, out content);
    }

    public static bool TryGetTrackedObjects(ResourceId id, out WeakReferenceSet objects)
    {
      lock (ourLocker) return ourTrackedObjects.TryGetValue(id, out objects);
    }

    public static IEnumerable<ResourceId> GetTrackedObjectIds()
    {
      lock (ourLocker) return ourTrackedObjects.Keys.ToList();
    }

    /// <summary>The tracked objects still alive, taken at once: reloading them tracks them again.</summary>
    public static IEnumerable<object> GetTrackedObjects()
    {
      lock (ourLocker) return ourTrackedObjects.Values.SelectMany(objects => objects.ToCollection()).ToList();
    }

    public static void StopTracking()
    {
      ResourceLoader.ResourceProvider2 = null;
      lock (ourLocker)
      {
        ourResources.Clear();
        ourTrackedObjects.Clear();
      }
    }
  }
}
