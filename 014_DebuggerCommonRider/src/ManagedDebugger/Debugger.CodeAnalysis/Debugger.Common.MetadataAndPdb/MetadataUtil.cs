/*
 * Reads module identity and builds Roslyn metadata from files on disk.
 * RoslynMetadataReferenceCache hands out PortableExecutableReference objects per path and
 * lifetime. When a lifetime ends, its AssemblyMetadata moves into a weak cache, so a later request
 * for an unchanged file (same MVID) can reuse it while the garbage collector has not reclaimed it.
 * A background loop every five minutes forces a full collection while weak entries are alive, logs
 * memory before and after, and prunes dead entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.DataStructures.Caches;
using Microsoft.CodeAnalysis;
using JetBrains.Util.Logging;

namespace Debugger.Common.MetadataAndPdb {
  public static class MetadataUtil {
    /// <summary>
    /// Any failure, including a missing or non-PE file, gives Guid.Empty. Two unreadable files
    /// therefore compare as equal MVIDs.
    /// </summary>
    public static Guid TryReadMvid([NotNull] FileSystemPath filePath) {
      try {
        return ReadMvid(filePath);
      }

      catch {
        return Guid.Empty;
      }
    }

    public static Guid ReadMvid([NotNull] FileSystemPath filePath) {
      using (var stream = filePath.OpenFileForReading()) {
        using (var peReader = new PEReader(stream)) {
          var reader = peReader.GetMetadataReader();
          var moduleDefinition = reader.GetModuleDefinition();

          return reader.GetGuid(moduleDefinition.Mvid);
        }
      }
    }

    [NotNull]
    public static ModuleMetadata CreateModuleMetadata(Lifetime lifetime, [NotNull] FileSystemPath file) {
      using (var executeCookie = lifetime.UsingExecuteIfAlive()) {
        // A lifetime that has already ended throws rather than opening the file.
        if (!executeCookie.Succeed) throw new LifetimeCanceledException(lifetime);
        using (var fileReader = file.OpenFileForReading()) {
          // PrefetchMetadata reads the metadata up front, before the using block closes the file.
          return ModuleMetadata.CreateFromStream(fileReader, PEStreamOptions.PrefetchMetadata).WithLifetime(lifetime);
        }
      }
    }

    [NotNull]
    public static AssemblyMetadata CreateAssemblyMetadata(Lifetime lifetime, [NotNull] FileSystemPath path) {
      using (var cookie = lifetime.UsingExecuteIfAlive()) {
        if (!cookie.Succeed) throw new LifetimeCanceledException(lifetime);
        // Extra modules of a multi-module assembly are looked up by name in the main file's
        // directory and bound to the same lifetime.
        return RoslynMetadataUtil.CreateAssemblyMetadata(CreateModuleMetadata(lifetime, path), moduleName => {
          var modulePath = path.Directory / moduleName;
          return CreateModuleMetadata(lifetime, modulePath);
        }).WithLifetime(lifetime);

      }
    }
  }

  public class RoslynMetadataReferenceCache {
    private static readonly ILogger ourLogger = Logger.GetLogger<RoslynMetadataReferenceCache>();
    /// <summary>
    /// Holds only holders whose lifetime has ended, because an entry is removed on reuse and added
    /// back on termination. All access is under a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<FileSystemPath, WeakHolder> myWeakCache;
    private readonly LifetimeAwareCache<FileSystemPath, PortableExecutableReference> myCache;

    public RoslynMetadataReferenceCache(Lifetime lifetime) {
      myCache = new LifetimeAwareCache<FileSystemPath, PortableExecutableReference>(lifetime);
      myWeakCache = new Dictionary<FileSystemPath, WeakHolder>();
      lifetime.StartAsync(TaskScheduler.Default, async () => {
        var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        while (lifetime.IsAlive) {
          await System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(5));
          // The forced collection lets weakly held metadata that nothing else references be
          // reclaimed, so the prune that follows can drop it.
          if (HasAliveReferences()) {
            ourLogger.Info("Weak cache is not empty. Force GC");
            ourLogger.Info(DumpMemory(currentProcess, "Total memory before force GC"));
            GC.GetTotalMemory(forceFullCollection: true);
            ourLogger.Info(DumpMemory(currentProcess, "Total memory after force GC"));
          }

          CleanupWeakCache();
        }
      });
    }

    private bool HasAliveReferences() {
      lock (myWeakCache) {
        return !myWeakCache.IsEmpty() && myWeakCache.Values.Any(x => x.IsAlive);
      }
    }

    private void CleanupWeakCache() {
      void DumpAliveReferences() {
        if (myWeakCache.IsEmpty()) {
          return;
        }

        if (ourLogger.IsTraceEnabled()) {
          var sb = new System.Text.StringBuilder("Alive references:").AppendLine();
          foreach (var weakHolder in myWeakCache.Values) {
            sb.AppendLine("  " + weakHolder.DisplayName);
          }
          sb.AppendLine();
          ourLogger.Trace(sb.ToString());
        }
        else {
          ourLogger.Verbose($"Number of alive references: {myWeakCache.Count}");
        }
      }

      lock (myWeakCache) {
        if (myWeakCache.IsEmpty()) {
          return;
        }

        // ToArray takes a snapshot so entries can be removed while iterating. Logging runs after
        // pruning, so it lists only holders that were still alive at that moment.
        foreach (var kvp in myWeakCache.Where(x => !x.Value.IsAlive).ToArray()) {
          myWeakCache.Remove(kvp.Key);
        }

        DumpAliveReferences();
      }
    }

    private static string DumpMemory(System.Diagnostics.Process process, string description) {
      return new System.Text.StringBuilder(description)
        .AppendLine()
        .AppendLine($"  PrivateMemorySize64 = {process.PrivateMemorySize64}")
        .AppendLine($"  VirtualMemorySize64 = {process.VirtualMemorySize64}")
        .AppendLine($"  WorkingSet64 = {process.WorkingSet64}")
        .AppendLine($"  TotalManagedMemory = {GC.GetTotalMemory(forceFullCollection: false)}")
        .AppendLine()
        .ToString();
    }

    [CanBeNull]
    public PortableExecutableReference GetMetadataReference(Lifetime lifetime, [NotNull] FileSystemPath path) {
      // Same as the overload below with no extern aliases.
      return GetMetadataReference(lifetime, path, System.Collections.Immutable.ImmutableArray<string>.Empty);
    }
    
    [CanBeNull]
    public PortableExecutableReference GetMetadataReference(Lifetime lifetime, 
                                                            [NotNull] FileSystemPath path,
                                                            System.Collections.Immutable.ImmutableArray<string> aliases) {
      // A null result (missing file or load failure) stays null. Otherwise the cached reference
      // gets the given aliases.
      return GetMetadataAssembly(lifetime, path)?.WithAliases(aliases);
    }

    [CanBeNull]
    private PortableExecutableReference GetMetadataAssembly(Lifetime lifetime, [NotNull] FileSystemPath path) {
      // One reference per path per lifetime. Creation runs only on a cache miss.
      return myCache.GetOrCreate(lifetime, path, (lf, p) => CreateAssemblyMetadata(lf, p));
    }

    [CanBeNull]
    private PortableExecutableReference CreateAssemblyMetadata(Lifetime lifetime, [NotNull] FileSystemPath path) {
      try {
        if (!path.IsValidAndExistFile()) {
          return null;
        }

        // Bracket runs the first function now and the second when the lifetime terminates, handing
        // the holder back to the weak cache for later reuse.
        return lifetime.Bracket(() => {
          var mvid = MetadataUtil.TryReadMvid(path);
          lock (myWeakCache) {
            if (myWeakCache.TryGetValue(path, out var weakHolder)) {
              // Reuse requires an unchanged MVID. After a rebuild the MVID differs, so new
              // metadata is loaded, and on termination it overwrites the old entry.
              if (weakHolder.Mvid == mvid && weakHolder.TryKeepAlive(lifetime)) {
                myWeakCache.Remove(path);
                return weakHolder;
              }
            }
          }

          return new WeakHolder(lifetime, path, mvid);
        }, res => {
          lock (myWeakCache) {
            myWeakCache[path] = res;
          }
        })
          .Reference;
      }
      catch (Exception ex) {
        ourLogger.Error(ex, "Failed to create assembly metadata");
        return null;
      }
    }

    /// <summary>
    /// Holds AssemblyMetadata only weakly. The strong references come from the lifetimes that
    /// called KeepAlive, so the metadata stays collectable once all of them end.
    /// </summary>
    private class WeakHolder {
      private readonly WeakReference<AssemblyMetadata> myWeakMetadata;
      private readonly FileSystemPath myPath;
      [CanBeNull]
      private AssemblyMetadata Metadata {
        get {
          if (!myWeakMetadata.TryGetTarget(out var res)) {
            return null;
          }

          return res;
        }
      }

      public Guid Mvid { get; }
      public bool IsAlive => Metadata != null;
      public string DisplayName { get; }

      public PortableExecutableReference Reference
        => Metadata.NotNull().GetReference(filePath: myPath.FullPath, display: DisplayName);

      public WeakHolder(Lifetime lifetime, FileSystemPath path, Guid mvid) {
        // Created under Lifetime.Eternal so ending the caller's lifetime does not dispose it. The
        // caller's lifetime only keeps it reachable, which is what makes later reuse possible.
        var assemblyMetadata = MetadataUtil.CreateAssemblyMetadata(Lifetime.Eternal, path);
        lifetime.KeepAlive(assemblyMetadata);
        myPath = path;
        Mvid = mvid;
        DisplayName = assemblyMetadata.GetAssembly()?.Identity.GetDisplayName() ?? path.FullPath;
        myWeakMetadata = new WeakReference<AssemblyMetadata>(assemblyMetadata);
      }

      /// <summary>
      /// Takes a strong reference first, so the check and the pinning refer to the same object even
      /// if a collection runs in between.
      /// </summary>
      public bool TryKeepAlive(Lifetime lifetime) {
        var metadata = Metadata;
        if (metadata != null) {
          lifetime.KeepAlive(metadata);
          return true;
        }

        return false;
      }
    }
  }
}
