/*
 * Holds, in memory only, the latest modified text range, document coordinates and document
 * checksum for each sequence point. Every access first asserts it is on the main thread, which is
 * what keeps the unsynchronized dictionary consistent.
 */
using System.Collections.Generic;
using DPA.Plugin.Model.Id;
using JetBrains.Application.Threading;
using JetBrains.DocumentModel;
using JetBrains.Util;

namespace DPA.Plugin.Dal.Storage.Impl
{
    public class ModifiedRange
    {
        public readonly TextRange Range;
        public readonly DocumentCoords Coords;
        /// <summary>
        /// Kept as the array reference passed in, so later changes to that array show up here.
        /// </summary>
        public readonly byte[] DocumentChecksum;

        public ModifiedRange(TextRange range, DocumentCoords coords, byte[] documentChecksum)
        {
            Range = range;
            DocumentChecksum = documentChecksum;
            Coords = coords;
        }
    }
    
    [ThreadUnsafe]
    public class ModifiedRangeStorage
    {
        private readonly Dictionary<SequencePointId, ModifiedRange> myStorage = new Dictionary<SequencePointId, ModifiedRange>();

        private readonly IShellLocks myLocks;

        public ModifiedRangeStorage(IShellLocks locks)
        {
            myLocks = locks;
        }
        
        public void CreateOrUpdate(SequencePointId spId, TextRange range, DocumentCoords coords, byte[] checksum)
        {
            myLocks.AssertMainThread();
            // Overwrites any earlier range stored for the same sequence point.
            myStorage[spId] = new ModifiedRange(range, coords, checksum);
        }
        
        public bool TryGetValue(SequencePointId spId, out ModifiedRange result)
        {
            myLocks.AssertMainThread();
            return myStorage.TryGetValue(spId, out result);
        }
        
        public void Remove(SequencePointId spId)
        {
            myLocks.AssertMainThread();
            // Removing an id that has no entry does nothing.
            myStorage.Remove(spId);
        }
    }
}
