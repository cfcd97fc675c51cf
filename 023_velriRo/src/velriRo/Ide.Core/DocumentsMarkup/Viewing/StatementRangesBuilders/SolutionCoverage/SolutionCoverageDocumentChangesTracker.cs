/*
 * Keeps, for each project document edited while tracking is on, an ordered history of text states
 * and the edits made after each one. Consumers use it to get the edits made since a given version
 * of the text and the line layout of earlier saved versions. StartTracking subscribes to the
 * pre-change and post-change document events. The pre-change handler starts a document's history
 * on its first edit and adds a saved state when the text about to be edited is found to match a
 * version on disk; the post-change handler appends each edit to the newest state. Consumers look
 * up saved states by checksum or stamp, read changes since a modification stamp, and trim old
 * states through GetChangesHistoryLengthBeforeLastSave and ForgetOldChanges. All maps are shared
 * between the event handlers and these queries and are guarded by one lock object.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Common.Ide.Core.DocumentsMarkup;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.Storage;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
    /// <summary>
    /// The tracker is a solution-level component. IsTracking and DocumentChanged live for the
    /// component lifetime, while the event subscriptions only live for the lifetime passed to
    /// StartTracking.
    /// </summary>
    [SolutionComponent]
    internal class SolutionCoverageDocumentChangesTracker : ISolutionCoverageDocumentChangesTracker
    {
        private readonly ILogger myLogger;

        [NotNull] private readonly DocumentManager myDocumentManager;
        [NotNull] private readonly ChangeManager myChangeManager;
        [NotNull] private readonly IDocumentSavedStatesProvider myDocumentSavedStatesProvider;
        [NotNull] private readonly IDocumentChecksumsCalculator myChecksumsCalculator;
        [NotNull] private readonly IDocumentChecksumsCache myChecksumsCache;
        [NotNull] private readonly IShellLocks myShellLocks;

        /// <summary>
        /// One history per document edited while tracking. A document gets an entry on its first
        /// tracked change and loses it when ForgetOldChanges empties it or on cleanup.
        /// </summary>
        [NotNull] private readonly IDictionary<IDocument, DocumentChangesHistory> myDocumentChangesHistory =
            new Dictionary<IDocument, DocumentChangesHistory>();

        /// <summary>
        /// Reverse of myDocumentToFilePathMap. One disk path can map to several documents, and a
        /// saved-state notification for a path updates every document in its set.
        /// </summary>
        [NotNull] private readonly OneToSetMap<FileSystemPath, IDocument> myFilePathToDocumentsMap =
            new OneToSetMap<FileSystemPath, IDocument>();

        /// <summary>
        /// Path each tracked document was registered with, kept so the path-to-documents map can be
        /// pruned when the document's history is dropped.
        /// </summary>
        [NotNull] private readonly IDictionary<IDocument, FileSystemPath>
            myDocumentToFilePathMap = new Dictionary<IDocument, FileSystemPath>();

        /// <summary>
        /// Guards all maps above and every DocumentChangesHistory; each public query and each event
        /// handler takes it.
        /// </summary>
        [NotNull] private readonly object myDocumentChangesAccess = new object();

        /// <summary>
        /// Checksum of content known to be on disk that the in-memory text has not yet been found
        /// to match. While an entry exists, the next pre-change event compares memory against it
        /// and records a saved state only on a match.
        /// </summary>
        [NotNull]
        private readonly IDictionary<IDocument, DocumentChecksum> myUnchangedDocumentChecksumsOnDisk =
            new Dictionary<IDocument, DocumentChecksum>();

        /// <summary>
        /// Algorithm of the checksum most recently asked for per document. It narrows which
        /// checksums later saved states store, and CleanUpHistory does not clear it.
        /// </summary>
        [NotNull] private readonly WeakToStrongDictionary<IDocument, Guid> myLastRequestedChecksumAlgorithms =
            new WeakToStrongDictionary<IDocument, Guid>();

        public SolutionCoverageDocumentChangesTracker(
            [NotNull] ILogger logger,
            Lifetime lifetime,
            [NotNull] DocumentManager documentManager,
            [NotNull] ChangeManager changeManager,
            [NotNull] IDocumentSavedStatesProvider documentSavedStatesProvider,
            [NotNull] IDocumentChecksumsCalculator checksumsCalculator,
            [NotNull] IDocumentChecksumsCache checksumsCache,
            [NotNull] IShellLocks shellLocks)
        {
            myLogger = logger;
            myDocumentManager = documentManager;
            myChangeManager = changeManager;
            myDocumentSavedStatesProvider = documentSavedStatesProvider;
            myChecksumsCalculator = checksumsCalculator;
            myChecksumsCache = checksumsCache;
            myShellLocks = shellLocks;
            IsTracking = new Property<bool>(lifetime, $"{nameof(SolutionCoverageDocumentChangesTracker)}.{nameof(IsTracking)}");
            DocumentChanged = new Signal<IDocument>(lifetime, $"{nameof(SolutionCoverageDocumentChangesTracker)}.{nameof(DocumentChanged)}");
            // Drops all histories when the component lifetime ends, in addition to the
            // per-tracking cleanup registered in StartTracking.
            lifetime.OnTermination(CleanUpHistory);
        }

        public IProperty<bool> IsTracking { get; }

        /// <summary>
        /// Candidate algorithms used when a document has no last requested algorithm; forbidden
        /// ones are filtered out in CalculateDocumentChecksums.
        /// </summary>
        private static readonly Guid[] ourAllKnownIds = {HashAlgorithms.Md5, HashAlgorithms.Sha1, HashAlgorithms.Sha256};

        /// <summary>
        /// Everything set up here is bound to trackingLifetime. Terminating it resets IsTracking
        /// and discards all histories, so a later call starts from empty maps.
        /// </summary>
        public void StartTracking(Lifetime trackingLifetime)
        {
            trackingLifetime.Bracket(
                () => IsTracking.Value = true,
                () => IsTracking.Value = false);
            trackingLifetime.OnTermination(CleanUpHistory);

            // States are recorded in the pre-change event because the document there still holds
            // the text that may equal the file on disk.
            myDocumentManager.BeforeAnyDocumentChanged.Advise(trackingLifetime, OnBeforeAnyDocumentChanged);

            // Edits are recorded from the change manager after they are applied, so each change
            // carries the new text and the document's stamp after the edit.
            myChangeManager.Changed2.Advise(trackingLifetime, OnAnyChange);
            return;

            void OnAnyChange(ChangeEventArgs args)
            {
                var c = args.ChangeMap.GetChange<ProjectFileDocumentChange>(myDocumentManager.ChangeProvider);
                if (c == null) // не изменение проектного документа
                    return;
                OnAnyDocumentChanged(c);
            }
        }

        public ISignal<IDocument> DocumentChanged { get; }

        private void OnBeforeAnyDocumentChanged(DocumentChange change)
        {
            // Both handlers assert that they run under the shell reentrancy guard.
            myShellLocks.ReentrancyGuard.AssertGuarded();
            var filePath = myDocumentManager.TryGetProjectFile(change.Document)?.Location;

            // Documents without a project file, or whose file is not on disk, are never tracked.
            if (filePath == null || !filePath.ExistsFile)
                return;

            lock (myDocumentChangesAccess)
            {
                // A document already in history normally gets no new state. Only when a disk
                // checksum is pending and memory now matches it is a saved state recorded and the
                // pending entry cleared. Example: after a save the provider reports the file's
                // checksum, and the next keystroke finds memory equal to it, so the pre-edit text
                // becomes a new saved state.
                if (myDocumentChangesHistory.ContainsKey(change.Document))
                {
                    // Файл уже был изменен когда-то раньше
                    if (!myUnchangedDocumentChecksumsOnDisk.TryGetValue(change.Document,
                        out var checksumOnDisk))
                        return;

                    // Hashes the in-memory text with the same algorithm as the pending disk
                    // checksum so the two values are comparable.
                    var currentChecksum = myChecksumsCache.GetOrCalculateChecksum(change.Document,
                        checksumOnDisk.AlgorithmId);

                    if (!currentChecksum.StructuralEquals(checksumOnDisk.Value))
                    {
                        myLogger.Trace()?.Log(
                            $"Document states differ on disk and in memory: file={change.Document.Moniker}, disk={checksumOnDisk.Value.ToHexString()}, mem={currentChecksum.ToHexString()}");
                        // The pending checksum is kept, so a later edit that brings the text back
                        // to the disk version can still record the state.
                        return;
                    }

                    // Файл на диске не изменён относительно состояния в памяти. Можно удалить его из кэша несохраненных.
                    myUnchangedDocumentChecksumsOnDisk.Remove(change.Document);
                }
                else
                {
                    // Это первое изменение файла
                    myLogger.Trace()?.Log($"Document {change.Document.Moniker} is being changed for the first time");

                    // Проверяем, не был ли файл на самом деле уже изменен относительно состояния на диске
                    var sha1 = filePath.ReadStream(stream =>
                        myChecksumsCalculator.Checksum(stream, HashAlgorithms.Sha1));
                    // For an untracked document, the disk SHA-1 read above is compared with the
                    // SHA-1 of the in-memory text; this catches documents whose text already
                    // differed from disk before this edit.
                    var memSha1 = myChecksumsCache.GetOrCalculateChecksum(change.Document, HashAlgorithms.Sha1);

                    if (!memSha1.StructuralEquals(sha1))
                    {
                        myLogger.Trace()?.Log(
                            $"Document states differ on disk and in memory: file={change.Document.Moniker}, disk={sha1.ToHexString()}, mem={memSha1.ToHexString()}");

                        // При самом первом изменении мы не вызываем AdviceDocumentSavedStateChanges перед StartDocumentChangesHistory,
                        // т.к. в этом случае мы проверяем состояние файла на диске по кэшированной на диске контрольной сумме.  
                        StartDocumentChangesHistory(change.Document, filePath,
                            new DocumentState(change.OldModificationStamp));
                        // The history starts with a plain base state at the pre-edit stamp, and
                        // the disk checksum is left pending so a saved state is recorded once
                        // memory matches the disk again.
                        myUnchangedDocumentChecksumsOnDisk[change.Document] =
                            new DocumentChecksum(HashAlgorithms.Sha1, sha1);
                        return;
                    }
                }

                // Both paths that reach here have found memory equal to disk, so the pre-edit text
                // is captured with its checksums and line layout under the pre-edit stamp.
                var checksums = CalculateDocumentChecksums(change.Document);
                var state = new SavedDocumentState(checksums,
                    PdbStatementRangesConverter.GetDocumentLinesInfo(change.Document),
                    change.OldModificationStamp);

                // For a first change whose disk and memory match, this creates the history with
                // the saved state as its base; otherwise the state is appended as a new history
                // item.
                if (!myDocumentChangesHistory.TryGetValue(change.Document,
                    out var document))
                    StartDocumentChangesHistory(change.Document, filePath, state);
                else
                    document.AddState(state);

                myLogger.Trace()?.Log(
                    $"New saved state added for document {change.Document.Moniker}: {checksums.Select(s => s.ToString()).Join()}");
            }
        }

        private void OnAnyDocumentChanged(ProjectFileDocumentChange change)
        {
            // Appends an applied edit to the newest history item of a tracked document.
            myShellLocks.ReentrancyGuard.AssertGuarded();
            lock (myDocumentChangesAccess)
            {
                if (myDocumentChangesHistory.ContainsKey(change.Document))
                {
                    // Изменения независимы от того, был ли документ сохранен или нет. Считается само изменение. Если в документе содержались пустые строки, то они не удаляются.
                    var text = change.NewText.Trim(new[] {'\r', '\n', ' '});
                    // Each change records the replaced range, the inserted length, whether the
                    // inserted text is blank and the stamp after the edit. Only CR, LF and space
                    // are trimmed, so an inserted "\r\n  " counts as blank while a tab does not.
                    var documentChangeInfo = new DocumentChangeInfo(change.OldExtent, change.NewLength, text.IsEmpty(),
                        change.Document.LastModificationStamp);
                    myDocumentChangesHistory[change.Document].AddChange(documentChangeInfo);
                }
            }

            // The signal fires for any project document change, whether or not the document has a
            // history.
            DocumentChanged.Fire(change.Document);
        }

        /// <summary>
        /// Registers a document in the history and both path maps together; ForgetOldChanges relies
        /// on these three entries existing together when it removes them.
        /// </summary>
        private void StartDocumentChangesHistory(IDocument document, FileSystemPath filePath,
            DocumentState documentState)
        {
            var documentHistory = new DocumentChangesHistory(documentState, document.Moniker);
            myDocumentChangesHistory[document] = documentHistory;
            myDocumentToFilePathMap[document] = filePath;
            myFilePathToDocumentsMap.Add(filePath, document);

            // The saved-state subscription is bound to this history's lifetime, so it ends when
            // ForgetOldChanges or CleanUpHistory disposes the history.
            AdviceDocumentSavedStateChanges(documentHistory.Lifetime, filePath);
        }

        private void AdviceDocumentSavedStateChanges(Lifetime lifetime, FileSystemPath filePath)
        {
            // Each time the provider reports a saved state for the path, its checksum becomes the
            // pending disk checksum of every document on that path, to be checked on the next
            // pre-change event.
            myDocumentSavedStatesProvider.AdviceSavedStateChanges(lifetime, filePath, args =>
            {
                lock (myDocumentChangesAccess)
                {
                    // The path may already have been dropped from the map by the time the
                    // notification arrives.
                    if (!myFilePathToDocumentsMap.ContainsKey(args.FilePath))
                        return;

                    foreach (var document in myFilePathToDocumentsMap[args.FilePath])
                    {
                        myUnchangedDocumentChecksumsOnDisk[document] = args.Checksum;
                    }

                    myLogger.Trace()?.Log(
                        $"Unprocessed saved state added for document {args.FilePath}: {args.Checksum}");
                }
            });
        }

        /// <remarks>
        /// Для оптимизации производительности будет кэширована только та контрольная сумма, которая была запрошена последней.
        /// </remarks>
        private DocumentChecksum[] CalculateDocumentChecksums(IDocument document)
        {
            // If the consumer has asked for a specific algorithm for this document and it is
            // allowed, only that checksum is stored. Example: after TryGetDocumentInfoByChecksum
            // with a SHA-256 checksum, later saved states hold just the SHA-256 value.
            if (myLastRequestedChecksumAlgorithms.TryGetValue(document, out var lastRequestedChecksumAlgorithm) &&
                !ChecksumAlgorithmsHelper.IsForbiddenAlgorithm(lastRequestedChecksumAlgorithm))
            {
                return new[]
                {
                    new DocumentChecksum(lastRequestedChecksumAlgorithm,
                        myChecksumsCache.GetOrCalculateChecksum(document, lastRequestedChecksumAlgorithm))
                };
            }

            // Without a prior request, each allowed algorithm among MD5, SHA-1 and SHA-256 is
            // computed. The result is empty if all are forbidden, and such a state can then never
            // be found by checksum.
            var checksums = new List<DocumentChecksum>();
            foreach (var id in ourAllKnownIds)
            {
                if (ChecksumAlgorithmsHelper.IsForbiddenAlgorithm(id))
                    continue;

                checksums.Add(new DocumentChecksum(id,
                    myChecksumsCache.GetOrCalculateChecksum(document, id)));
            }

            return checksums.ToArray();
        }

        /// <summary>
        /// Returns false for untracked documents and for stamps that do not start a history item,
        /// because GetChanges yields nothing for an unknown stamp.
        /// </summary>
        public bool HasChanges(IDocument document, int fromModificationStamp)
        {
            lock (myDocumentChangesAccess)
            {
                // GetChanges is lazy, so Any must run here inside the lock.
                return myDocumentChangesHistory.TryGetValue(document,
                           out var documentHistory)
                       && documentHistory.GetChanges(fromModificationStamp).Any();
            }
        }

        /// <summary>
        /// Returns, in order, the edits made since the history item whose base state has the given
        /// stamp, copied into a list under the lock; an unknown stamp gives an empty list.
        /// </summary>
        public IReadOnlyList<DocumentChangeInfo> GetChanges(IDocument document, int fromModificationStamp)
        {
            lock (myDocumentChangesAccess)
            {
                if (!myDocumentChangesHistory.TryGetValue(document,
                    out var documentHistory))
                    return EmptyList<DocumentChangeInfo>.Instance;

                var changesList = documentHistory.GetChanges(fromModificationStamp).ToList();
                if (changesList.IsEmpty())
                    return changesList;

                // If the newest edit is not yet the base of a state, a plain state is appended at
                // that stamp so a caller can ask again from it. Example: the last state has stamp
                // 5 and edits bring the document to 7; GetChanges(5) returns both edits and adds a
                // state at 7, and a later GetChanges(7) returns only edits made after that.
                var lastModificationStamp = changesList.Last().NewModificationStamp;
                // A non-empty change list implies at least one history item, so the last state
                // exists.
                var lastState = documentHistory.TryGetLastState().NotNull();
                if (lastState.LastModificationStamp != lastModificationStamp)
                {
                    var newState = new DocumentState(changesList.Last().NewModificationStamp);
                    documentHistory.AddState(newState);
                }

                return changesList;
            }
        }

        /// <summary>
        /// Looks up a saved state by checksum and returns the stamp and line layout the document
        /// had in that state.
        /// </summary>
        public bool TryGetDocumentInfoByChecksum(IDocument document, DocumentChecksum checksum,
            out int? modificationStamp,
            out DocumentLineInfo[]? linesInfo)
        {
            lock (myDocumentChangesAccess)
            {
                // Recorded before the lookup, even when it fails, so later saved states are hashed
                // with this algorithm and can then be matched.
                myLastRequestedChecksumAlgorithms[document] = checksum.AlgorithmId;

                if (myDocumentChangesHistory.TryGetValue(document, out var documentHistory))
                {
                    var documentState = documentHistory.TryGetSavedStateByChecksum(checksum);
                    if (documentState != null)
                    {
                        modificationStamp = documentState.LastModificationStamp;
                        linesInfo = documentState.LinesInfo;

                        myLogger.Trace()?.Log($"Document info found by checksum for {document.Moniker}: {checksum}");

                        return true;
                    }
                }

                myLogger.Trace()?.Log($"Document info not found by checksum for {document.Moniker}: {checksum}");

                modificationStamp = null;
                linesInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the stamp and line layout of the newest saved state, scanning back past any
        /// plain states; false if the document has none.
        /// </summary>
        public bool TryGetLastSavedState(IDocument document, out int? modificationStamp,
            out DocumentLineInfo[]? linesInfo)
        {
            lock (myDocumentChangesAccess)
            {
                if (myDocumentChangesHistory.TryGetValue(document, out var documentHistory))
                {
                    var documentState = documentHistory.TryGetLastSavedState();
                    if (documentState != null)
                    {
                        modificationStamp = documentState.LastModificationStamp;
                        linesInfo = documentState.LinesInfo;

                        return true;
                    }
                }

                modificationStamp = null;
                linesInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Reports, for each tracked document, how many leading history items can be dropped while
        /// keeping its last saved state; the pairs are meant to be passed to ForgetOldChanges.
        /// </summary>
        public IEnumerable<Pair<IDocument, int>> GetChangesHistoryLengthBeforeLastSave()
        {
            var result = new List<Pair<IDocument, int>>();
            // Takes the shell read lock before the local lock, the same order as ForgetOldChanges.
            using (myShellLocks.UsingReadLock())
            {
                lock (myDocumentChangesAccess)
                {
                    foreach (var document in myDocumentChangesHistory.Keys)
                    {
                        var documentHistory = myDocumentChangesHistory[document];
                        // A document with a pending disk checksum reports its whole history
                        // length, so its entire history can be dropped.
                        if (myUnchangedDocumentChecksumsOnDisk.ContainsKey(document))
                        {
                            result.Add(Pair.Of(document, documentHistory.HistoryLength));
                            continue;
                        }

                        var lastSavedStateIndex = myDocumentChangesHistory[document].LastSavedStateIndex;
                        // Index 0 means the last saved state is already first, and -1 means there
                        // is none; neither is reported. Example: items [saved, plain, saved] give
                        // index 2, and forgetting 2 items leaves the last saved state at the head.
                        if (lastSavedStateIndex > 0)
                        {
                            result.Add(Pair.Of(document, lastSavedStateIndex));
                        }
                    }
                }
            }

            return result;
        }

        // Тут мы можем только увеличивать историю, но не уменьшать, т.к. changesHistoryLengthToForget актуально
        // только для RangesBuilder-a, который получил его в данных последнего сбора покрытия,
        // который по определению уже не является последним
        public void ForgetOldChanges(IEnumerable<Pair<IDocument, int>> changesHistoryLengthToForget)
        {
            // Each listed document's history is trimmed from the front, and a history that becomes
            // empty is removed entirely along with its path entries, pending checksum and
            // subscription.
            using (myShellLocks.UsingReadLock())
            {
                lock (myDocumentChangesAccess)
                {
                    foreach (var (document, historyLengthToForget) in changesHistoryLengthToForget)
                    {
                        // Можно сократить, но для этого надо еще версии файлов хранить в RangesBuilder,
                        // чего не хочется, т.к. памяти будет съедать.
                        if (historyLengthToForget == 0)
                            continue;

                        var documentHistory =
                            myDocumentChangesHistory.GetValueSafe(document);
                        if (documentHistory == null)
                            continue;

                        // Removes up to the given number of items; a count larger than the history
                        // simply empties it.
                        documentHistory.ForgetOldChanges(historyLengthToForget);
                        if (documentHistory.HistoryLength > 0)
                            continue;

                        myDocumentChangesHistory.Remove(document);
                        // Disposing terminates the history lifetime, which ends its saved-state
                        // subscription.
                        documentHistory.Dispose();

                        // The path entry exists because StartDocumentChangesHistory adds it
                        // together with the history.
                        var filePath = myDocumentToFilePathMap[document];
                        myDocumentToFilePathMap.Remove(document);
                        myFilePathToDocumentsMap.Remove(filePath, document);
                        // With every entry gone, the next edit of this document is handled as a
                        // first change again.
                        myUnchangedDocumentChecksumsOnDisk.Remove(document);

                        myLogger.Trace()?.Log($"Changes history for document {document.Moniker} has been emptied");
                    }
                }
            }
        }

        /// <summary>
        /// Disposes every history, ending their saved-state subscriptions, and empties the maps. It
        /// runs when a tracking lifetime or the component lifetime ends.
        /// </summary>
        private void CleanUpHistory()
        {
            lock (myDocumentChangesAccess)
            {
                foreach (var documentChanges in myDocumentChangesHistory.Values)
                {
                    documentChanges.Dispose();
                }

                myDocumentChangesHistory.Clear();
                myFilePathToDocumentsMap.Clear();
                myDocumentToFilePathMap.Clear();
                myUnchangedDocumentChecksumsOnDisk.Clear();
            }
        }

        /// <summary>
        /// Base of a history item: the document stamp at which that item starts. Plain states are
        /// added when the text differed from disk on the first change, or by GetChanges.
        /// </summary>
        private class DocumentState
        {
            public int LastModificationStamp { get; }

            public DocumentState(int lastModificationStamp)
            {
                LastModificationStamp = lastModificationStamp;
            }
        }

        /// <summary>
        /// A state whose text matched the file on disk, with the checksums it can be found by and
        /// the line layout of that version.
        /// </summary>
        private class SavedDocumentState : DocumentState
        {
            public SavedDocumentState(IEnumerable<DocumentChecksum> checksums, DocumentLineInfo[] linesInfo,
                int lastModificationStamp) : base(lastModificationStamp)
            {
                Checksums = checksums;
                LinesInfo = linesInfo;
            }

            public IEnumerable<DocumentChecksum> Checksums { get; }

            public DocumentLineInfo[] LinesInfo { get; }
        }

        /// <summary>
        /// One history item: a base state and the edits applied after it until the next state was
        /// added.
        /// </summary>
        private class DocumentChangesHistoryItem
        {
            public DocumentChangesHistoryItem(DocumentState baseState)
            {
                BaseState = baseState;
                Changes = new List<DocumentChangeInfo>();
            }

            public DocumentState BaseState { get; }

            public IList<DocumentChangeInfo> Changes { get; }
        }

        /// <summary>
        /// Ordered list of history items for one document, with lookups from modification stamp and
        /// from checksum to list nodes. The list holds at least one item until ForgetOldChanges
        /// removes items from the front.
        /// </summary>
        private class DocumentChangesHistory : IDisposable
        {
            /// <summary>
            /// Its lifetime scopes the saved-state subscription for the document's path.
            /// </summary>
            private readonly LifetimeDefinition myLifetimeDefinition = new LifetimeDefinition();
            private readonly string myDocumentMoniker;
            private readonly ILogger myLogger;
            private readonly LinkedList<DocumentChangesHistoryItem> myHistoryItems;
            /// <summary>
            /// Maps each stored checksum to the newest item whose saved state has it; a later state
            /// with the same checksum overwrites the entry.
            /// </summary>
            private readonly IDictionary<DocumentChecksum, LinkedListNode<DocumentChangesHistoryItem>>
                myChecksumsDictionary;

            /// <summary>
            /// Maps a base-state stamp to the newest item that started at it, which is where
            /// GetChanges begins.
            /// </summary>
            private readonly IDictionary<int, LinkedListNode<DocumentChangesHistoryItem>> myModificationStampsDictionary;

            public DocumentChangesHistory(DocumentState baseDocumentState, string documentMoniker)
            {
                myDocumentMoniker = documentMoniker;
                myLogger = Logger.GetLogger(typeof(SolutionCoverageDocumentChangesTracker));
                myHistoryItems = new LinkedList<DocumentChangesHistoryItem>();
                myChecksumsDictionary = new Dictionary<DocumentChecksum, LinkedListNode<DocumentChangesHistoryItem>>();
                myModificationStampsDictionary = new Dictionary<int, LinkedListNode<DocumentChangesHistoryItem>>();
                // The base state becomes the first item, so AddChange has an item to append to.
                AddState(baseDocumentState);
            }

            public Lifetime Lifetime => myLifetimeDefinition.Lifetime;

            public int HistoryLength => myHistoryItems.Count;

            /// <summary>
            /// Index of the newest saved state in the list, or -1 if there is none.
            /// </summary>
            public int LastSavedStateIndex { get; private set; } = -1;

            public void AddState(DocumentState documentState)
            {
                var newNode = myHistoryItems.AddLast(new DocumentChangesHistoryItem(documentState));
                myModificationStampsDictionary[documentState.LastModificationStamp] = newNode;
                if (!(documentState is SavedDocumentState savedDocumentState))
                    return;

                foreach (var checksum in savedDocumentState.Checksums)
                {
                    myChecksumsDictionary[checksum] = newNode;
                }

                // Set only for saved states, so a plain state appended later leaves it pointing
                // back at the last saved one.
                LastSavedStateIndex = myHistoryItems.Count - 1;
            }

            public void AddChange(DocumentChangeInfo change)
            {
                // Edits always go to the newest item, whatever kind of state it has.
                myHistoryItems.Last.Value.Changes.Add(change);
            }

            /// <summary>
            /// Yields the edits of the item starting at the stamp and of every later item. It is
            /// lazy, so callers must enumerate it under the tracker's lock.
            /// </summary>
            public IEnumerable<DocumentChangeInfo> GetChanges(int fromModificationStamp)
            {
                var historyListNode = myModificationStampsDictionary.GetValueSafe(fromModificationStamp);

                while (historyListNode != null)
                {
                    foreach (var historyItemChange in historyListNode.Value.Changes)
                    {
                        yield return historyItemChange;
                    }

                    historyListNode = historyListNode.Next;
                }
            }

            [CanBeNull]
            public SavedDocumentState? TryGetSavedStateByChecksum(DocumentChecksum checksum)
            {
                return myChecksumsDictionary.GetValueSafe(checksum)?.Value.BaseState as SavedDocumentState;
            }

            [CanBeNull]
            public DocumentState? TryGetLastState()
            {
                // Null only after ForgetOldChanges has emptied the list.
                return myHistoryItems.Count == 0 ? null : myHistoryItems.Last.Value.BaseState;
            }

            [CanBeNull]
            public SavedDocumentState? TryGetLastSavedState()
            {
                if (myHistoryItems.Count == 0)
                    return null;

                for (var node = myHistoryItems.Last; node != null; node = node.Previous)
                {
                    if (node.Value.BaseState is SavedDocumentState state)
                        return state;
                }

                return null;
            }

            /// <summary>
            /// Drops items from the front, keeping LastSavedStateIndex aligned with the shorter
            /// list and removing lookup entries that point at dropped nodes.
            /// </summary>
            public void ForgetOldChanges(int historyLengthToForget)
            {
                if (historyLengthToForget == 0)
                    return;

                myLogger.Trace()
                    ?.Log(
                        $"Removing {historyLengthToForget} of {myHistoryItems.Count} states from changes history for document {myDocumentMoniker}." +
                        $" Last saved state index={LastSavedStateIndex}");

                while (historyLengthToForget > 0 && myHistoryItems.Count > 0)
                {
                    historyLengthToForget--;

                    var first = myHistoryItems.First;
                    myHistoryItems.RemoveFirst();
                    // Shifts the saved-state index with the list. Once it reaches -1 it stays
                    // there, meaning the last saved state was dropped. Example: index 2 with three
                    // items removed goes 1, 0, then -1.
                    if (LastSavedStateIndex >= 0)
                        LastSavedStateIndex--;

                    var modificationStamp = first.Value.BaseState.LastModificationStamp;
                    // A stamp or checksum may have been re-mapped to a newer item, so the entry is
                    // removed only if it still points at the dropped node; lookups for the newer
                    // item keep working.
                    if (ReferenceEquals(myModificationStampsDictionary[modificationStamp], first))
                        myModificationStampsDictionary.Remove(modificationStamp);

                    if (first.Value.BaseState is SavedDocumentState s)
                    {
                        foreach (var checksum in s.Checksums)
                        {
                            if (ReferenceEquals(myChecksumsDictionary[checksum], first))
                                myChecksumsDictionary.Remove(checksum);
                        }

                        myLogger.Trace()
                            ?.Log(
                                $"Saved state removed from changes history for document {myDocumentMoniker}: {s.Checksums.Select(cs => cs.ToString()).Join()}");
                    }
                }
            }

            /// <summary>
            /// Terminating the lifetime ends the subscriptions bound to it; the item lists are left
            /// as they are.
            /// </summary>
            public void Dispose()
            {
                myLifetimeDefinition.Terminate();
            }
        }
    }
}
