// Stand-in for the namespaces of the profiler's and the platform's libraries that the dotTrace parts (015, 017) import and use
// nothing of. Compiled into Plugins (an empty namespace exists only in its own assembly), not into Stubs.
namespace JetBrains.DataStructures { }
namespace JetBrains.Application.Zones { }
namespace JetBrains.Util.Media.Tooltips { }
namespace JetBrains.Util.Storage { }
namespace JetBrains.Util.Threading.Tasks { }
namespace JetBrains.ProfilingInstance.Api { }
namespace JetBrains.ProfilingInstance.Api.Impl { }
namespace JetBrains.ProfilingInstance.Diagnostics { }
namespace JetBrains.Profiler.Windows.Impl { }
namespace JetBrains.Profiler.Windows.HostCommon { }
namespace JetBrains.Profiler.Windows.WinUtil { }
// and that the IDE integration (017, 021) imports
namespace JetBrains.Application.UI.PersistentState { }
namespace JetBrains.Application.UI.PersistentMap { }
namespace JetBrains.IDE.UI.Extensions.Properties { }
namespace JetBrains.IDE.UI.OptionsDialog { }
namespace JetBrains.ReSharper.Feature.Services.Actions { }
namespace JetBrains.Application.Configuration { }
namespace JetBrains.ReSharper.Psi.CSharp.DeclaredElements { }
namespace JetBrains.Common.Util.Goto { }
namespace JetBrains.Profiler.Configuration.HostParameters { }
namespace JetBrains.ProjectModel.ProjectItems.ProjectItemsContainers { }
// and that the coverage IDE core (023) and the Unity coverage service (006, which compiles this file too) import
namespace JetBrains.IDE.UI.Extensions.Icons { }
namespace JetBrains.Profiler.Profile.Bridge { }
namespace JetBrains.ReSharper.Feature.Services.Project { }
namespace JetBrains.ReSharper.UnitTestFramework.RemoteChannel { }
// and that DPA in the IDE (003, 026) imports
namespace JetBrains.UI.Options { }
namespace JetBrains.UI.Options.Generator { }
namespace JetBrains.Rider.Model.Icons.BeIconModels { }
namespace JetBrains.IDE.UI.Extensions.Controls { }
namespace JetBrains.IDE.UI.Automation.Options { }
namespace JetBrains.IDE.UI.Options.MvvmLink { }
namespace JetBrains.ReSharper.Feature.Services.UI.Automation { }
namespace JetBrains.Util.DataStructures.Collections { }
namespace JetBrains.ReSharper.ExternalSources.ILViewer.RangeTree { }
