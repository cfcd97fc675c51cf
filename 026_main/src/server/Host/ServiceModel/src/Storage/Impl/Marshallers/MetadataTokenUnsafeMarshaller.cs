/*
 * Stores a metadata token as its raw unsigned 32-bit value and rebuilds the token from that value
 * when reading.
 */
using JetBrains.Metadata.Access;
using JetBrains.Serialization;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal.Storage.Impl.Marshallers
{
    public class MetadataTokenUnsafeMarshaller : IUnsafeMarshaller<MetadataToken>
    {
        public void Marshal(UnsafeWriter writer, MetadataToken value)
        {
            UnsafeMarshallers.UIntMarshaller.Marshal(writer, value.Value);
        }

        public MetadataToken Unmarshal(UnsafeReader reader)
        {
            return new MetadataToken(UnsafeMarshallers.UIntMarshaller.Unmarshal(reader));
        }
    }
}
