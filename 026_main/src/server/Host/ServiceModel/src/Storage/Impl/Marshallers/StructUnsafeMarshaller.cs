/*
 * Writes an unmanaged struct as its raw in-memory bytes and reads it back by copying the same
 * number of bytes into a default value. Stored data therefore depends on the struct's exact field
 * layout.
 */
using JetBrains.Serialization;
using JetBrains.Util.Internal;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal.Storage.Impl.Marshallers 
{
    public class StructUnsafeMarshaller<TValue> : IUnsafeMarshaller<TValue> where TValue : unmanaged
    {
        /// <summary>
        /// Computed once per struct type; every read and write uses exactly this many bytes.
        /// </summary>
        private static readonly unsafe int ourSize = sizeof(TValue);
        
        private unsafe StructUnsafeMarshaller()
        {
        }
        
        // ReSharper disable once StaticMemberInGenericType
        public static StructUnsafeMarshaller<TValue> Instance = new StructUnsafeMarshaller<TValue>(); 

        public unsafe void Marshal(UnsafeWriter writer, TValue value)
        {
            writer.Write((byte*) &value, ourSize);
        }

        public unsafe TValue Unmarshal(UnsafeReader reader)
        {
            TValue result = default;
            Memory.CopyMemory(reader.ReadRaw(ourSize), (byte*) &result, ourSize);
            return result;
        }
    }
}
