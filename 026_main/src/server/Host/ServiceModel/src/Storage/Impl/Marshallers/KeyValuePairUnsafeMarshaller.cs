/*
 * Serializes a key-value pair by writing the key with one marshaller and then the value with
 * another, and reads them back in that same order.
 */
using System.Collections.Generic;
using JetBrains.Serialization;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal.Storage.Impl.Marshallers 
{
	public class KeyValuePairUnsafeMarshaller<TKey, TValue> : IUnsafeMarshaller<KeyValuePair<TKey, TValue>>
	{
		private readonly IUnsafeMarshaller<TKey> myKeyMarshaller;
		private readonly IUnsafeMarshaller<TValue> myValueMarshaller;

		public KeyValuePairUnsafeMarshaller(IUnsafeMarshaller<TKey> keyMarshaller, IUnsafeMarshaller<TValue> valueMarshaller)
		{
			myKeyMarshaller = keyMarshaller;
			myValueMarshaller = valueMarshaller;
		}

		/// <summary>
		/// Nothing separates the two parts, so each inner marshaller must read back exactly the
		/// bytes it wrote.
		/// </summary>
		public void Marshal(UnsafeWriter writer, KeyValuePair<TKey, TValue> value)
		{
			myKeyMarshaller.Marshal(writer, value.Key);
			myValueMarshaller.Marshal(writer, value.Value);
		}

		public KeyValuePair<TKey, TValue> Unmarshal(UnsafeReader reader)
		{
			var key = myKeyMarshaller.Unmarshal(reader);
			var value = myValueMarshaller.Unmarshal(reader);
			return new KeyValuePair<TKey, TValue>(key, value);
		}
	}
}
