/*
 * Provides the shared accessors of SettingsProviderBase over a settings store bound to the single
 * global per-product storage layer. The constructor checks both dependencies and wraps the
 * storage's mount point in an immutable mount-point set. It exposes that set through a
 * lifetime-scoped property and binds the store to it, so reads and writes resolve against that
 * layer alone.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation;
using JetBrains.Application.Settings.Storage.DefaultFileStorages;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.Settings.Model
{
  [ShellComponent]
  internal class GlobalSettingsProvider : SettingsProviderBase, IGlobalSettingsProvider
  {
    public GlobalSettingsProvider(Lifetime lifetime, [NotNull] ISettingsStore settingsStore,
      [NotNull] GlobalPerProductStorage globalPerProductStorage)
    {
      // Null checks come first, so no binding is created when a dependency is missing.
      if (settingsStore == null)
        throw new ArgumentNullException(nameof(settingsStore));
      if (globalPerProductStorage == null)
        throw new ArgumentNullException(nameof(globalPerProductStorage));
      var immutableContextBoundMountPoints =
        new ImmutableContextBoundMountPoints(new ISettingsStorageMountPoint[]
        {
          globalPerProductStorage.MountPoint
        });
      var property = new JetBrains.DataFlow.Property<ImmutableContextBoundMountPoints>(lifetime,
        "GlobalSettingsProvider.MountPoints", immutableContextBoundMountPoints);
      ContextBoundSettingsStore = settingsStore.BindToMountPoints(lifetime, property);
    }

    protected override IContextBoundSettingsStoreLive ContextBoundSettingsStore { get; }
  }
}
