/*
 * Builds an id-to-RuntimeModule map from the streaming provider's module load events and raises
 * OnRuntimeModule for each load. When a module's mvid can be read, a single RuntimeModule is
 * reused for every load of that mvid, so loads under different ids can map to the same object. A
 * repeated load id replaces the earlier entry.
 */
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Metadata;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using System;
using System.Collections.Generic;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
    public class SessionModules : ISessionModules
    {
        /// <summary>
        /// Cache of modules by mvid; no code here removes entries, so it keeps the first module
        /// seen for each mvid.
        /// </summary>
        private readonly Dictionary<Guid, RuntimeModule> myModulesByMvid = new Dictionary<Guid, RuntimeModule>();

        public SessionModules(Lifetime lifetime, [NotNull] IStreamingDataProvider streamingDataProvider)
        {
            Modules = new DictionaryEvents<ulong, RuntimeModule>(lifetime, "SessionModules");
            streamingDataProvider.OnModuleLoad.Advise(lifetime, OnModuleLoad);
            OnRuntimeModule = new Signal<RuntimeModule>(lifetime, "OnRuntimeModule");
        }

        private static readonly ILogger ourLogger = Logger.GetLogger(typeof(SessionModules));
        
        private void OnModuleLoad(ModuleLoad moduleLoad)
        {
            ourLogger.Verbose("OnModuleLoad load id:{0} from {1} pdb {2}", moduleLoad.Id, moduleLoad.IlPath, moduleLoad.ManagedPdbBuildPath);
            // A duplicate id is removed first because Add would otherwise throw.
            if (Modules.TryGetValue(moduleLoad.Id, out var runtimeModule))
            {
                ourLogger.Warn("module with id:{0} already loaded with path {1}", moduleLoad.Id, runtimeModule.Path);
                Modules.Remove(moduleLoad.Id);
            }
            RuntimeModule newRuntimeModule;
            var modulePath = FileSystemPath.TryParse(moduleLoad.IlPath);
            if (RuntimeModule.TryGetMvid(modulePath, out var mvid))
            {
                // Example: a file is first loaded as id 5 and then again as id 9; Modules[9]
                // becomes the object built for id 5, carrying that load's id and pdb path.
                if (!myModulesByMvid.TryGetValue(mvid, out newRuntimeModule))
                {
                    newRuntimeModule = new RuntimeModule(moduleLoad.Id, modulePath, FileSystemPath.TryParse(moduleLoad.ManagedPdbBuildPath), mvid);
                    myModulesByMvid.Add(mvid, newRuntimeModule);
                }
            }
            else
            {
                // Without a readable mvid nothing is cached, and each load gets a fresh module
                // holding whatever value the failed TryGetMvid left in the out parameter.
                newRuntimeModule = new RuntimeModule(moduleLoad.Id, modulePath, FileSystemPath.TryParse(moduleLoad.ManagedPdbBuildPath), mvid);
            }

            Modules.Add(moduleLoad.Id, newRuntimeModule);
            // Fires on every load, including loads that reuse a cached module.
            OnRuntimeModule.Fire(newRuntimeModule);
        }

        public IDictionaryEvents<ulong, RuntimeModule> Modules { get; }
        public ISignal<RuntimeModule> OnRuntimeModule { get; }
    }
}
