/*
 * Gives each open snapshot its own settings layer, kept in an XML file beside the snapshot file.
 * The constructor derives the file path from the snapshot location, creates the file storage and
 * mounts it as one hidden layer. It then binds the settings store to that layer, so the base-class
 * accessors read and write only that file. A trace message with the path is logged when the
 * lifetime ends, and SaveToDiskNow forces an immediate write.
 */
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.DefaultBody;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.SnapshotCore;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.Settings.Model
{
  [SnapshotClientModelComponent]
  internal class SnapshotSettingsProvider : SettingsProviderBase, ISnapshotSettingsProvider
  {
    private readonly XmlFileSettingsStorage mySettingsStorage;

    public SnapshotSettingsProvider(Lifetime lifetime,
      ISnapshotLocationProvider snapshotLocationProvider, ISettingsStore settingsStore,
      IThreading threading, IFileSystemTracker fileSystemTracker,
      IFileSettingsStorageBehavior fileSettingsStorageBehavior,
      SettingsStorageProvidersCollection settingsStorageProvidersCollection,
      InternKeyPathComponent internKeyPathComponent, ILogger logger)
    {
      // SnapshotLocation is read once, so the settings file path stays fixed for this instance.
      var snapshotFilePath = FileSystemPath.Parse(snapshotLocationProvider.SnapshotLocation.Value);
      var settingsStorageFilePath =
        SnapshotSettingsFilePathBuilder.GetSettingsFilePath(snapshotFilePath);
      // The message is written at termination and is skipped when no logger was injected.
      lifetime.OnTermination(() =>
      {
        var logger1 = logger;
        if (logger1 == null)
          return;
        logger1.Trace("Settings for a snapshot '" + snapshotFilePath.NameWithoutExtension + "' are written to '" +
                      settingsStorageFilePath + "'", (object) null, false);
      });
      mySettingsStorage =
        new XmlFileSettingsStorage(lifetime,
          "Coverage snapshot '" + snapshotFilePath.NameWithoutExtension + "'",
          settingsStorageFilePath, SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.SaveEmptyContent,
          threading, behavior: fileSettingsStorageBehavior,
          internKeyPathComponent: internKeyPathComponent);
      var settingStorageMountPoint = new SettingsStorageMountPoint(mySettingsStorage.Storage,
        SettingsStorageMountPoint.MountPath.Default, MountPointFlags.LocalOverridable,
        SettingsStorageMountPointPriorityClasses.HierarchyStorage * 1.4);
      // The origin text labels where the layer comes from, while the next line hides the layer
      // from user-facing layer lists.
      settingStorageMountPoint.Metadata.Set(UserFriendlySettingsLayers.Origin,
        "*.settings file beside the coverage snapshot file");
      settingStorageMountPoint.Metadata.Set(UserFriendlySettingsLayers.IsHiddenFromUserFriendlyLayers, true);
      var immutableContextBoundMountPoints =
        new ImmutableContextBoundMountPoints(new ISettingsStorageMountPoint[]
        {
          settingStorageMountPoint
        });
      // As in the global provider, the mount-point set does not change after construction.
      var property =
        new Property<ImmutableContextBoundMountPoints>(lifetime, "SnapshotSettingsProvider.MountPoints",
          immutableContextBoundMountPoints);
      ContextBoundSettingsStore = settingsStore.BindToMountPoints(lifetime, property);
    }

    protected override IContextBoundSettingsStoreLive ContextBoundSettingsStore { get; }

    /// <summary>
    /// Makes the XML storage write its current contents to the settings file immediately.
    /// </summary>
    public void SaveToDiskNow()
    {
      mySettingsStorage.SaveToDiskNow();
    }
  }
}
