/*
 * Keeps issues in a persistent store and maintains two persistent side maps next to it. The first
 * is an index from the integer hash code of each issue's matcher hash to the ids of the issues
 * carrying it; the second is a set of excluded issue ids. CreateIssue writes the issue and then
 * indexes it, and RemoveIssue clears all three. GetIssues reads the index and then loads each
 * listed issue from the main store, so the index and the store must stay in step for lookups to
 * succeed.
 */
using System.Collections.Generic;
using DPA.Plugin.Dal.Storage.Impl.Util;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Application.PersistentMap;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal.Storage.Impl
{
    [UsedImplicitly]
    public class IssueStorage : IIssueStorage
    {
        private static readonly ILogger ourLogger = Logger.GetLogger<IssueStorage>();
        private readonly PersistentStorage<IssueId, Issue> myIssueStorage;
        private readonly HashStorage<IssueId> myMatcherHashStorage;
        /// <summary>
        /// Used as a set: each excluded id maps to itself, so calling ExcludeIssue again just
        /// rewrites the same entry.
        /// </summary>
        private readonly OptimizedPersistentSortedMap<IssueId, IssueId> myExcludedIssueStorage;

        public IssueStorage(Lifetime lifetime, [NotNull] IStorageScope storageScope, [NotNull] IIdGenerator idGenerator)
        {
            myIssueStorage = new PersistentStorage<IssueId, Issue>(
                lifetime,
                storageScope,
                nameof(Issue),
                IssueId.UnsafeMarshaller,
                Marshallers.StructUnsafeMarshaller<Issue>.Instance,
                idGenerator.NextIssueId);

            myExcludedIssueStorage =new OptimizedPersistentSortedMap<IssueId, IssueId>(
                lifetime,
                storageScope.GetMap<IssueId, IssueId>(nameof(myExcludedIssueStorage), IssueId.UnsafeMarshaller,
                    IssueId.UnsafeMarshaller));

            // Bucket keys are plain int hash codes, so one bucket holds every issue whose
            // IssueMatcherHash yields that code.
            myMatcherHashStorage = new HashStorage<IssueId>(new OptimizedPersistentSortedMap<int, IssueId[]>(
                lifetime,
                storageScope.GetMap<int, IssueId[]>("MatcherHashes",
                    UnsafeMarshallers.IntMarshaller,
                    UnsafeMarshallers.GetArrayMarshaller(IssueId.UnsafeMarshaller.Unmarshal,
                        IssueId.UnsafeMarshaller.Marshal))));
        }

        public IssueId CreateIssue(Issue issue)
        {
            var issueId = myIssueStorage.Persist(issue);
            myMatcherHashStorage.Add(issue.IssueMatcherHash.GetHashCode(), issueId);
            return issueId;
        }


        public void UpdateIssueOccurrence(IssueId issueId, OccurrenceId newOccurrenceId, StackTraceId stacktraceId)
        {
            var oldIssue = myIssueStorage.Load(issueId);
            // Only the occurrence and stack trace change. The matcher hash is carried over, which
            // is why the hash index needs no update here.
            var newIssue = new Issue(oldIssue.Type, newOccurrenceId, stacktraceId, oldIssue.IssueMatcherHash, oldIssue.TypeName);
            myIssueStorage.Update(issueId, newIssue);
        }

        public Issue GetIssue(IssueId issueId)
        {
            return myIssueStorage.Load(issueId);
        }

        public void ExcludeIssue(IssueId issueId)
        {
            myExcludedIssueStorage[issueId] = issueId;
        }
        
        public void UnexcludeIssue(IssueId issueId)
        {
            myExcludedIssueStorage.Remove(issueId);
        }

        /// <summary>
        /// The caller supplies the matcher hash because the index bucket is found from it rather
        /// than from the stored issue. It has to be the hash the issue was created with.
        /// </summary>
        public void RemoveIssue(IssueMatcherHash issueMatcherHash, IssueId issueId)
        {
            // The key is checked first, so for an issue that was never excluded the exclusion map
            // is left untouched.
            if (myExcludedIssueStorage.ContainsKey(issueId))
                myExcludedIssueStorage.Remove(issueId);
            
            myMatcherHashStorage.Delete(issueMatcherHash.GetHashCode(), issueId);
            myIssueStorage.Remove(issueId);
        }

        public ICollection<IssueId> GetExcludedIssues()
        {
            return myExcludedIssueStorage.Keys;
        }
        
        public IKeyValueEnumerator<IssueId, Issue> GetIssuesEnumerator()
        {
            return myIssueStorage.GetEnumerator();
        }

        public KeyValuePair<IssueId, Issue>[] GetIssues(IssueMatcherHash hash)
        {
            var issueIds = myMatcherHashStorage.Load(hash.GetHashCode());

            var result = new KeyValuePair<IssueId, Issue>[issueIds.Length];

            for (var i = 0; i < issueIds.Length; i++)
                result[i] = new KeyValuePair<IssueId, Issue>(issueIds[i], GetIssue(issueIds[i]));

            return result;
        }

        public void LogStatistics()
        {
            ourLogger.Verbose($"Stored {nameof(Issue)} count: {myIssueStorage.Count}");
            ourLogger.Verbose($"Stored {nameof(IssueMatcherHash)} count: {myMatcherHashStorage.Count}");
            ourLogger.Verbose($"Stored excluded {nameof(Issue)} count: {myExcludedIssueStorage.Count}");
        }
    }
}
