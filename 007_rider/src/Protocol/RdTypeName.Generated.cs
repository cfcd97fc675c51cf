namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
	/// <summary>
	/// <p>The type of a static argument's value</p>
	/// </summary>
	public enum RdTypeName
	{
		SByte,
		Int16,
		Int32,
		Int64,
		Byte,
		UInt16,
		UInt32,
		UInt64,
		Decimal,
		Single,
		Double,
		Char,
		Boolean,
		String
	}
}
