// Stand-in for the namespaces of the platform and Rider host libraries that the Rider plug-ins (009) import and use
// nothing of. Compiled into Plugins (an empty namespace exists only in its own assembly), not into Stubs.
namespace JetBrains.Application.UI.BindableLinq.Impl { }
namespace JetBrains.Application.UI.Options.PropertyGrid { }
// the Unity coverage service's common namespace (006), which nothing of 006 here defines
namespace JetBrains.velriRo.UnityService.Common { }
