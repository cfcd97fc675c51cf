// Stand-in for the namespaces of the platform and Rider host libraries that the Rider plug-ins (009) import and use
// nothing of. Compiled into Plugins (an empty namespace exists only in its own assembly), not into Stubs.
namespace JetBrains.Application.UI.BindableLinq.Impl { }
namespace JetBrains.Application.UI.Options.PropertyGrid { }
namespace JetBrains.Host.Features.BackgroundTasks { }
namespace JetBrains.ReSharper.Host.Features.Dotnet2.Actions { }
namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.Actions { }
namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.State.Phase.Build { }
// the Unity coverage service's common namespace (006), which nothing of 006 here defines
namespace JetBrains.velriRo.UnityService.Common { }
// the coverage engine's unit testing namespaces, whose types here stand in the workspace's contract
namespace JetBrains.velriRo.UnitTesting.Common.Extensions { }
namespace JetBrains.velriRo.UnitTesting.Contract.SnapshotCore { }
namespace JetBrains.velriRo.UnitTesting.Contract.UnitTesting { }
namespace JetBrains.velriRo.UnitTesting.Engine.Host.Model.Interface.Snapshot { }
