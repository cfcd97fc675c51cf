/*
 * Takes the five storages of a build configuration through its constructor, and on LogStatistics
 * has each one log its own figures.
 */
using JetBrains.Annotations;

namespace DPA.Plugin.Dal.Storage.Impl
{
  /// <summary>Logs how much each storage of a build configuration holds.</summary>
  [UsedImplicitly]
  public class StorageStatistics : IStorageStatistics
  {
    private readonly IStringStorage myStringStorage;
    private readonly IMetadataStorage myMetadataStorage;
    private readonly ISuspicionStorage mySuspicionStorage;
    private readonly IIssueStorage myIssueStorage;
    private readonly IOutdaterArchiveStorage myOutdaterArchiveStorage;

    public StorageStatistics(
      [NotNull] IStringStorage stringStorage,
      [NotNull] IMetadataStorage metadataStorage,
      [NotNull] ISuspicionStorage suspicionStorage,
      [NotNull] IIssueStorage issueStorage,
      [NotNull] IOutdaterArchiveStorage outdaterArchiveStorage)
    {
      myStringStorage = stringStorage;
      myMetadataStorage = metadataStorage;
      mySuspicionStorage = suspicionStorage;
      myIssueStorage = issueStorage;
      myOutdaterArchiveStorage = outdaterArchiveStorage;
    }

    /// <summary>
    /// Logs in a fixed order: strings, metadata, suspicions, issues, then the outdater archive. An
    /// exception from one storage stops the ones after it, and nothing is kept between calls.
    /// </summary>
    public void LogStatistics()
    {
      myStringStorage.LogStatistics();
      myMetadataStorage.LogStatistics();
      mySuspicionStorage.LogStatistics();
      myIssueStorage.LogStatistics();
      myOutdaterArchiveStorage.LogStatistics();
    }
  }
}
