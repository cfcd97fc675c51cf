/*
 * Defines the wire model for a set of remote calls about provided types, each a JetBrains.Rd
 * RdCall that sends a serialized request and gets back a serialized response. The public
 * constructor builds every call with its request and response serializers and hands them to a
 * private constructor. That constructor checks them for null, stores them and registers each as a
 * named bindable child. Read and Write move the model through a stream as its RdId followed by the
 * twenty calls in one fixed order, and the two must stay in step. Print and ToString render the
 * calls for diagnostics.
 */
using System;
using System.Collections.Generic;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Serialization;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
using JetBrains.Rd.Base;
using JetBrains.Rd.Tasks;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Client;
 // ReSharper disable InconsistentNaming

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
	/// <summary>
	/// A bindable container of twenty RdCall endpoints; it holds no state of its own beyond those
	/// calls and the RdId that the base class carries, and the type is sealed so the serializer
	/// below covers every field it has.
	/// </summary>
	public sealed class RdProvidedTypeProcessModel : RdBindableBase
	{
		/// <summary>
		/// Most calls carry only integers across the wire: an Int32 or Int32[] request, answered
		/// either by another Int32, an Int32[] or by an array of descriptor objects, so richer data
		/// moves only in the responses typed as Rd descriptor classes.
		/// </summary>
		private readonly RdCall<Int32, RdOutOfProcessProvidedType> _GetProvidedType;
		private readonly RdCall<Int32[], RdOutOfProcessProvidedType[]> _GetProvidedTypes;
		private readonly RdCall<Int32, Int32[]> _GetAllNestedTypes;
		private readonly RdCall<Int32, Int32[]> _GetInterfaces;
		/// <summary>
		/// These Int32-to-Int32 calls all share the same four integer serializers, so their
		/// requests and responses look alike on the wire; only their position in the serialized
		/// order and their child names tell them apart.
		/// </summary>
		private readonly RdCall<Int32, Int32> _GetGenericTypeDefinition;
		private readonly RdCall<Int32, Int32> _GetElementType;
		private readonly RdCall<Int32, Int32> _GetArrayRank;
		private readonly RdCall<Int32, Int32> _GetEnumUnderlyingType;
		private readonly RdCall<Int32, Int32> _GenericParameterPosition;
		/// <summary>
		/// GetStaticParameters answers with an array of parameter descriptors, and
		/// ApplyStaticArguments takes a composite ApplyStaticArgumentsParameters request,
		/// serialized by that type's own Read and Write, and returns a single Int32.
		/// </summary>
		private readonly RdCall<Int32, RdProvidedParameterInfo[]> _GetStaticParameters;
		private readonly RdCall<ApplyStaticArgumentsParameters, Int32> _ApplyStaticArguments;
		private readonly RdCall<Int32, Int32> _MakePointerType;
		private readonly RdCall<Int32, Int32> _MakeByRefType;
		/// <summary>
		/// MakeArrayType and MakeGenericType need more than one input, so their requests are the
		/// MakeArrayTypeArgs and MakeGenericTypeArgs structures rather than a bare Int32.
		/// </summary>
		private readonly RdCall<MakeArrayTypeArgs, Int32> _MakeArrayType;
		private readonly RdCall<MakeGenericTypeArgs, Int32> _MakeGenericType;
		private readonly RdCall<Int32, RdProvidedFieldInfo[]> _GetFields;
		private readonly RdCall<Int32, RdProvidedConstructorInfo[]> _GetConstructors;
		private readonly RdCall<Int32, RdProvidedMethodInfo[]> _GetMethods;
		private readonly RdCall<Int32, RdProvidedPropertyInfo[]> _GetProperties;
		private readonly RdCall<Int32, RdProvidedEventInfo[]> _GetEvents;
		/// <summary>
		/// The properties hand out each call through the IRdCall interface while the serializer and
		/// printer below use the concrete private fields directly; each property returns the same
		/// instance every time.
		/// </summary>
		public IRdCall<Int32, RdOutOfProcessProvidedType> GetProvidedType { get { return _GetProvidedType;} }
		public IRdCall<Int32[], RdOutOfProcessProvidedType[]> GetProvidedTypes { get { return _GetProvidedTypes;} }
		public IRdCall<Int32, Int32[]> GetAllNestedTypes { get { return _GetAllNestedTypes;} }
		public IRdCall<Int32, Int32[]> GetInterfaces { get { return _GetInterfaces;} }
		public IRdCall<Int32, Int32> GetGenericTypeDefinition { get { return _GetGenericTypeDefinition;} }
		public IRdCall<Int32, Int32> GetElementType { get { return _GetElementType;} }
		public IRdCall<Int32, Int32> GetArrayRank { get { return _GetArrayRank;} }
		public IRdCall<Int32, Int32> GetEnumUnderlyingType { get { return _GetEnumUnderlyingType;} }
		public IRdCall<Int32, Int32> GenericParameterPosition { get { return _GenericParameterPosition;} }
		public IRdCall<Int32, RdProvidedParameterInfo[]> GetStaticParameters { get { return _GetStaticParameters;} }
		public IRdCall<ApplyStaticArgumentsParameters, Int32> ApplyStaticArguments { get { return _ApplyStaticArguments;} }
		public IRdCall<Int32, Int32> MakePointerType { get { return _MakePointerType;} }
		public IRdCall<Int32, Int32> MakeByRefType { get { return _MakeByRefType;} }
		public IRdCall<MakeArrayTypeArgs, Int32> MakeArrayType { get { return _MakeArrayType;} }
		public IRdCall<MakeGenericTypeArgs, Int32> MakeGenericType { get { return _MakeGenericType;} }
		public IRdCall<Int32, RdProvidedFieldInfo[]> GetFields { get { return _GetFields;} }
		public IRdCall<Int32, RdProvidedConstructorInfo[]> GetConstructors { get { return _GetConstructors;} }
		public IRdCall<Int32, RdProvidedMethodInfo[]> GetMethods { get { return _GetMethods;} }
		public IRdCall<Int32, RdProvidedPropertyInfo[]> GetProperties { get { return _GetProperties;} }
		public IRdCall<Int32, RdProvidedEventInfo[]> GetEvents { get { return _GetEvents;} }
		#region Constructors
		
		/// <summary>
		/// Shared by the public constructor and by Read, so a model built locally and a model
		/// rebuilt from a stream go through the same checks and the same child registration.
		/// </summary>
		private RdProvidedTypeProcessModel(RdCall<Int32, RdOutOfProcessProvidedType> getProvidedType, RdCall<Int32[], RdOutOfProcessProvidedType[]> getProvidedTypes, RdCall<Int32, Int32[]> getAllNestedTypes, RdCall<Int32, Int32[]> getInterfaces, RdCall<Int32, Int32> getGenericTypeDefinition, RdCall<Int32, Int32> getElementType, RdCall<Int32, Int32> getArrayRank, RdCall<Int32, Int32> getEnumUnderlyingType, RdCall<Int32, Int32> genericParameterPosition, RdCall<Int32, RdProvidedParameterInfo[]> getStaticParameters, RdCall<ApplyStaticArgumentsParameters, Int32> applyStaticArguments, RdCall<Int32, Int32> makePointerType, RdCall<Int32, Int32> makeByRefType, RdCall<MakeArrayTypeArgs, Int32> makeArrayType, RdCall<MakeGenericTypeArgs, Int32> makeGenericType, RdCall<Int32, RdProvidedFieldInfo[]> getFields, RdCall<Int32, RdProvidedConstructorInfo[]> getConstructors, RdCall<Int32, RdProvidedMethodInfo[]> getMethods, RdCall<Int32, RdProvidedPropertyInfo[]> getProperties, RdCall<Int32, RdProvidedEventInfo[]> getEvents)
		{
			// Any null call stops construction with ArgumentNullException naming the parameter,
			// before any field is assigned or any child is registered, so a partly built model
			// never exists.
			if (getProvidedType == null) throw new System.ArgumentNullException("getProvidedType");
			if (getProvidedTypes == null) throw new System.ArgumentNullException("getProvidedTypes");
			if (getAllNestedTypes == null) throw new System.ArgumentNullException("getAllNestedTypes");
			if (getInterfaces == null) throw new System.ArgumentNullException("getInterfaces");
			if (getGenericTypeDefinition == null) throw new System.ArgumentNullException("getGenericTypeDefinition");
			if (getElementType == null) throw new System.ArgumentNullException("getElementType");
			if (getArrayRank == null) throw new System.ArgumentNullException("getArrayRank");
			if (getEnumUnderlyingType == null) throw new System.ArgumentNullException("getEnumUnderlyingType");
			if (genericParameterPosition == null) throw new System.ArgumentNullException("genericParameterPosition");
			if (getStaticParameters == null) throw new System.ArgumentNullException("getStaticParameters");
			if (applyStaticArguments == null) throw new System.ArgumentNullException("applyStaticArguments");
			if (makePointerType == null) throw new System.ArgumentNullException("makePointerType");
			if (makeByRefType == null) throw new System.ArgumentNullException("makeByRefType");
			if (makeArrayType == null) throw new System.ArgumentNullException("makeArrayType");
			if (makeGenericType == null) throw new System.ArgumentNullException("makeGenericType");
			if (getFields == null) throw new System.ArgumentNullException("getFields");
			if (getConstructors == null) throw new System.ArgumentNullException("getConstructors");
			if (getMethods == null) throw new System.ArgumentNullException("getMethods");
			if (getProperties == null) throw new System.ArgumentNullException("getProperties");
			if (getEvents == null) throw new System.ArgumentNullException("getEvents");
			// Fields are readonly, so these assignments are the only place the calls are set; a
			// model keeps the same twenty call objects for its whole life.
			_GetProvidedType = getProvidedType;
			_GetProvidedTypes = getProvidedTypes;
			_GetAllNestedTypes = getAllNestedTypes;
			_GetInterfaces = getInterfaces;
			_GetGenericTypeDefinition = getGenericTypeDefinition;
			_GetElementType = getElementType;
			_GetArrayRank = getArrayRank;
			_GetEnumUnderlyingType = getEnumUnderlyingType;
			_GenericParameterPosition = genericParameterPosition;
			_GetStaticParameters = getStaticParameters;
			_ApplyStaticArguments = applyStaticArguments;
			_MakePointerType = makePointerType;
			_MakeByRefType = makeByRefType;
			_MakeArrayType = makeArrayType;
			_MakeGenericType = makeGenericType;
			_GetFields = getFields;
			_GetConstructors = getConstructors;
			_GetMethods = getMethods;
			_GetProperties = getProperties;
			_GetEvents = getEvents;
			// Registering each call as a bindable child under a string name means binding this
			// model also binds every call; the name strings are how each child is identified, so
			// changing one changes how that call is matched with the same call on the other side.
			BindableChildren.Add(new KeyValuePair<string, object>("getProvidedType", _GetProvidedType));
			BindableChildren.Add(new KeyValuePair<string, object>("getProvidedTypes", _GetProvidedTypes));
			BindableChildren.Add(new KeyValuePair<string, object>("getAllNestedTypes", _GetAllNestedTypes));
			BindableChildren.Add(new KeyValuePair<string, object>("getInterfaces", _GetInterfaces));
			BindableChildren.Add(new KeyValuePair<string, object>("getGenericTypeDefinition", _GetGenericTypeDefinition));
			BindableChildren.Add(new KeyValuePair<string, object>("getElementType", _GetElementType));
			BindableChildren.Add(new KeyValuePair<string, object>("getArrayRank", _GetArrayRank));
			BindableChildren.Add(new KeyValuePair<string, object>("getEnumUnderlyingType", _GetEnumUnderlyingType));
			BindableChildren.Add(new KeyValuePair<string, object>("genericParameterPosition", _GenericParameterPosition));
			BindableChildren.Add(new KeyValuePair<string, object>("getStaticParameters", _GetStaticParameters));
			BindableChildren.Add(new KeyValuePair<string, object>("applyStaticArguments", _ApplyStaticArguments));
			BindableChildren.Add(new KeyValuePair<string, object>("makePointerType", _MakePointerType));
			BindableChildren.Add(new KeyValuePair<string, object>("makeByRefType", _MakeByRefType));
			BindableChildren.Add(new KeyValuePair<string, object>("makeArrayType", _MakeArrayType));
			BindableChildren.Add(new KeyValuePair<string, object>("makeGenericType", _MakeGenericType));
			BindableChildren.Add(new KeyValuePair<string, object>("getFields", _GetFields));
			BindableChildren.Add(new KeyValuePair<string, object>("getConstructors", _GetConstructors));
			BindableChildren.Add(new KeyValuePair<string, object>("getMethods", _GetMethods));
			BindableChildren.Add(new KeyValuePair<string, object>("getProperties", _GetProperties));
			BindableChildren.Add(new KeyValuePair<string, object>("getEvents", _GetEvents));
		}
		/// <summary>
		/// Builds fresh calls for a locally created model; the arguments must stay in the private
		/// constructor's parameter order, because several neighbouring parameters share a type and
		/// a swap would compile but wire the wrong serializers to a name.
		/// </summary>
		public RdProvidedTypeProcessModel() : this(
			new RdCall<Int32, RdOutOfProcessProvidedType>(Serializers.ReadInt, Serializers.WriteInt, RdOutOfProcessProvidedType.Read, RdOutOfProcessProvidedType.Write),
			new RdCall<Int32[], RdOutOfProcessProvidedType[]>(Serializers.ReadIntArray, Serializers.WriteIntArray, ReadRdOutOfProcessProvidedTypeArray, WriteRdOutOfProcessProvidedTypeArray),
			new RdCall<Int32, Int32[]>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadIntArray, Serializers.WriteIntArray),
			new RdCall<Int32, Int32[]>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadIntArray, Serializers.WriteIntArray),
			new RdCall<Int32, Int32>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<Int32, Int32>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<Int32, Int32>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<Int32, Int32>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<Int32, Int32>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<Int32, RdProvidedParameterInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray),
			new RdCall<ApplyStaticArgumentsParameters, Int32>(ApplyStaticArgumentsParameters.Read, ApplyStaticArgumentsParameters.Write, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<Int32, Int32>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<Int32, Int32>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<MakeArrayTypeArgs, Int32>(MakeArrayTypeArgs.Read, MakeArrayTypeArgs.Write, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<MakeGenericTypeArgs, Int32>(MakeGenericTypeArgs.Read, MakeGenericTypeArgs.Write, Serializers.ReadInt, Serializers.WriteInt),
			new RdCall<Int32, RdProvidedFieldInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedFieldInfoArray, WriteRdProvidedFieldInfoArray),
			new RdCall<Int32, RdProvidedConstructorInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedConstructorInfoArray, WriteRdProvidedConstructorInfoArray),
			new RdCall<Int32, RdProvidedMethodInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedMethodInfoArray, WriteRdProvidedMethodInfoArray),
			new RdCall<Int32, RdProvidedPropertyInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedPropertyInfoArray, WriteRdProvidedPropertyInfoArray),
			new RdCall<Int32, RdProvidedEventInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedEventInfoArray, WriteRdProvidedEventInfoArray)
		) { }
		#endregion
		#region Serializer
		
		
		/// <summary>
		/// Rebuilds a model from a stream: the RdId comes first, then each call in the same order
		/// Write emits them; each RdCall.Read is given the same serializers the public constructor
		/// uses, so a call read here handles requests and responses the same way as one built
		/// locally.
		/// </summary>
		public static CtxReadDelegate<RdProvidedTypeProcessModel> Read = (ctx, reader) => {
			// The id is read before the calls because Write puts it first; reading it later would
			// misread every field that follows.
			var id = RdId.Read(reader);
			var getProvidedType = RdCall<Int32, RdOutOfProcessProvidedType>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, RdOutOfProcessProvidedType.Read, RdOutOfProcessProvidedType.Write);
			var getProvidedTypes = RdCall<Int32[], RdOutOfProcessProvidedType[]>.Read(ctx, reader, Serializers.ReadIntArray, Serializers.WriteIntArray, ReadRdOutOfProcessProvidedTypeArray, WriteRdOutOfProcessProvidedTypeArray);
			var getAllNestedTypes = RdCall<Int32, Int32[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadIntArray, Serializers.WriteIntArray);
			var getInterfaces = RdCall<Int32, Int32[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadIntArray, Serializers.WriteIntArray);
			var getGenericTypeDefinition = RdCall<Int32, Int32>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt);
			var getElementType = RdCall<Int32, Int32>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt);
			var getArrayRank = RdCall<Int32, Int32>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt);
			var getEnumUnderlyingType = RdCall<Int32, Int32>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt);
			var genericParameterPosition = RdCall<Int32, Int32>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt);
			var getStaticParameters = RdCall<Int32, RdProvidedParameterInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray);
			var applyStaticArguments = RdCall<ApplyStaticArgumentsParameters, Int32>.Read(ctx, reader, ApplyStaticArgumentsParameters.Read, ApplyStaticArgumentsParameters.Write, Serializers.ReadInt, Serializers.WriteInt);
			var makePointerType = RdCall<Int32, Int32>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt);
			var makeByRefType = RdCall<Int32, Int32>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt);
			var makeArrayType = RdCall<MakeArrayTypeArgs, Int32>.Read(ctx, reader, MakeArrayTypeArgs.Read, MakeArrayTypeArgs.Write, Serializers.ReadInt, Serializers.WriteInt);
			var makeGenericType = RdCall<MakeGenericTypeArgs, Int32>.Read(ctx, reader, MakeGenericTypeArgs.Read, MakeGenericTypeArgs.Write, Serializers.ReadInt, Serializers.WriteInt);
			var getFields = RdCall<Int32, RdProvidedFieldInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedFieldInfoArray, WriteRdProvidedFieldInfoArray);
			var getConstructors = RdCall<Int32, RdProvidedConstructorInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedConstructorInfoArray, WriteRdProvidedConstructorInfoArray);
			var getMethods = RdCall<Int32, RdProvidedMethodInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedMethodInfoArray, WriteRdProvidedMethodInfoArray);
			var getProperties = RdCall<Int32, RdProvidedPropertyInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedPropertyInfoArray, WriteRdProvidedPropertyInfoArray);
			var getEvents = RdCall<Int32, RdProvidedEventInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedEventInfoArray, WriteRdProvidedEventInfoArray);
			// Goes through the private constructor so a call read from the stream is null-checked
			// and registered as a child just like a locally built one.
			var _result = new RdProvidedTypeProcessModel(getProvidedType, getProvidedTypes, getAllNestedTypes, getInterfaces, getGenericTypeDefinition, getElementType, getArrayRank, getEnumUnderlyingType, genericParameterPosition, getStaticParameters, applyStaticArguments, makePointerType, makeByRefType, makeArrayType, makeGenericType, getFields, getConstructors, getMethods, getProperties, getEvents);
			// WithId attaches the RdId read at the start to the new model and returns it, so the
			// copy carries the same id as the model that was written.
			return _result.WithId(id);
		};
		
		/// <summary>
		/// Array readers built once from each element type's Read by SerializersEx.Array; the Read
		/// lambda above only looks these fields up when it runs, so the fact that it is declared
		/// earlier in the file does not leave it with null serializers.
		/// </summary>
		public static CtxReadDelegate<RdOutOfProcessProvidedType[]> ReadRdOutOfProcessProvidedTypeArray = SerializersEx.Array(RdOutOfProcessProvidedType.Read);
		public static CtxReadDelegate<RdProvidedParameterInfo[]> ReadRdProvidedParameterInfoArray = SerializersEx.Array(RdProvidedParameterInfo.Read);
		public static CtxReadDelegate<RdProvidedFieldInfo[]> ReadRdProvidedFieldInfoArray = SerializersEx.Array(RdProvidedFieldInfo.Read);
		public static CtxReadDelegate<RdProvidedConstructorInfo[]> ReadRdProvidedConstructorInfoArray = SerializersEx.Array(RdProvidedConstructorInfo.Read);
		public static CtxReadDelegate<RdProvidedMethodInfo[]> ReadRdProvidedMethodInfoArray = SerializersEx.Array(RdProvidedMethodInfo.Read);
		public static CtxReadDelegate<RdProvidedPropertyInfo[]> ReadRdProvidedPropertyInfoArray = SerializersEx.Array(RdProvidedPropertyInfo.Read);
		public static CtxReadDelegate<RdProvidedEventInfo[]> ReadRdProvidedEventInfoArray = SerializersEx.Array(RdProvidedEventInfo.Read);
		
		/// <summary>
		/// Mirror of Read: writes the model's RdId and then each call through its RdCall.Write, in
		/// exactly the order Read consumes them; adding, removing or reordering a call has to be
		/// done in both places or the other side misparses the stream.
		/// </summary>
		public static CtxWriteDelegate<RdProvidedTypeProcessModel> Write = (ctx, writer, value) =>
		{
			// Uses the id the model already has; the order here, id first, is what lets Read take
			// the id before any call.
			value.RdId.Write(writer);
			RdCall<Int32, RdOutOfProcessProvidedType>.Write(ctx, writer, value._GetProvidedType);
			RdCall<Int32[], RdOutOfProcessProvidedType[]>.Write(ctx, writer, value._GetProvidedTypes);
			RdCall<Int32, Int32[]>.Write(ctx, writer, value._GetAllNestedTypes);
			RdCall<Int32, Int32[]>.Write(ctx, writer, value._GetInterfaces);
			RdCall<Int32, Int32>.Write(ctx, writer, value._GetGenericTypeDefinition);
			RdCall<Int32, Int32>.Write(ctx, writer, value._GetElementType);
			RdCall<Int32, Int32>.Write(ctx, writer, value._GetArrayRank);
			RdCall<Int32, Int32>.Write(ctx, writer, value._GetEnumUnderlyingType);
			RdCall<Int32, Int32>.Write(ctx, writer, value._GenericParameterPosition);
			RdCall<Int32, RdProvidedParameterInfo[]>.Write(ctx, writer, value._GetStaticParameters);
			RdCall<ApplyStaticArgumentsParameters, Int32>.Write(ctx, writer, value._ApplyStaticArguments);
			RdCall<Int32, Int32>.Write(ctx, writer, value._MakePointerType);
			RdCall<Int32, Int32>.Write(ctx, writer, value._MakeByRefType);
			RdCall<MakeArrayTypeArgs, Int32>.Write(ctx, writer, value._MakeArrayType);
			RdCall<MakeGenericTypeArgs, Int32>.Write(ctx, writer, value._MakeGenericType);
			RdCall<Int32, RdProvidedFieldInfo[]>.Write(ctx, writer, value._GetFields);
			RdCall<Int32, RdProvidedConstructorInfo[]>.Write(ctx, writer, value._GetConstructors);
			RdCall<Int32, RdProvidedMethodInfo[]>.Write(ctx, writer, value._GetMethods);
			RdCall<Int32, RdProvidedPropertyInfo[]>.Write(ctx, writer, value._GetProperties);
			RdCall<Int32, RdProvidedEventInfo[]>.Write(ctx, writer, value._GetEvents);
		};
		
		/// <summary>
		/// Array writers paired one to one with the array readers above, each built from the
		/// element type's Write; a reader and its writer must agree on the element type or round
		/// trips break.
		/// </summary>
		public static CtxWriteDelegate<RdOutOfProcessProvidedType[]> WriteRdOutOfProcessProvidedTypeArray = SerializersEx.Array(RdOutOfProcessProvidedType.Write);
		public static CtxWriteDelegate<RdProvidedParameterInfo[]> WriteRdProvidedParameterInfoArray = SerializersEx.Array(RdProvidedParameterInfo.Write);
		public static CtxWriteDelegate<RdProvidedFieldInfo[]> WriteRdProvidedFieldInfoArray = SerializersEx.Array(RdProvidedFieldInfo.Write);
		public static CtxWriteDelegate<RdProvidedConstructorInfo[]> WriteRdProvidedConstructorInfoArray = SerializersEx.Array(RdProvidedConstructorInfo.Write);
		public static CtxWriteDelegate<RdProvidedMethodInfo[]> WriteRdProvidedMethodInfoArray = SerializersEx.Array(RdProvidedMethodInfo.Write);
		public static CtxWriteDelegate<RdProvidedPropertyInfo[]> WriteRdProvidedPropertyInfoArray = SerializersEx.Array(RdProvidedPropertyInfo.Write);
		public static CtxWriteDelegate<RdProvidedEventInfo[]> WriteRdProvidedEventInfoArray = SerializersEx.Array(RdProvidedEventInfo.Write);
		#endregion
		#region Print
		
		/// <summary>
		/// Prints one line per call, each as its child name followed by that call's own PrintEx
		/// output, inside parentheses; the names match the ones passed to BindableChildren, so
		/// printed output lines up with the registered children.
		/// </summary>
		public override void Print(PrettyPrinter printer)
		{
			printer.Println("RdProvidedTypeProcessModel (");
			// Disposing the indent cookie at the end of the block restores the earlier
			// indentation, so the closing parenthesis lines up with the type name.
			using (printer.IndentCookie())
			{
			printer.Print("getProvidedType = "); _GetProvidedType.PrintEx(printer); printer.Println();
			printer.Print("getProvidedTypes = "); _GetProvidedTypes.PrintEx(printer); printer.Println();
			printer.Print("getAllNestedTypes = "); _GetAllNestedTypes.PrintEx(printer); printer.Println();
			printer.Print("getInterfaces = "); _GetInterfaces.PrintEx(printer); printer.Println();
			printer.Print("getGenericTypeDefinition = "); _GetGenericTypeDefinition.PrintEx(printer); printer.Println();
			printer.Print("getElementType = "); _GetElementType.PrintEx(printer); printer.Println();
			printer.Print("getArrayRank = "); _GetArrayRank.PrintEx(printer); printer.Println();
			printer.Print("getEnumUnderlyingType = "); _GetEnumUnderlyingType.PrintEx(printer); printer.Println();
			printer.Print("genericParameterPosition = "); _GenericParameterPosition.PrintEx(printer); printer.Println();
			printer.Print("getStaticParameters = "); _GetStaticParameters.PrintEx(printer); printer.Println();
			printer.Print("applyStaticArguments = "); _ApplyStaticArguments.PrintEx(printer); printer.Println();
			printer.Print("makePointerType = "); _MakePointerType.PrintEx(printer); printer.Println();
			printer.Print("makeByRefType = "); _MakeByRefType.PrintEx(printer); printer.Println();
			printer.Print("makeArrayType = "); _MakeArrayType.PrintEx(printer); printer.Println();
			printer.Print("makeGenericType = "); _MakeGenericType.PrintEx(printer); printer.Println();
			printer.Print("getFields = "); _GetFields.PrintEx(printer); printer.Println();
			printer.Print("getConstructors = "); _GetConstructors.PrintEx(printer); printer.Println();
			printer.Print("getMethods = "); _GetMethods.PrintEx(printer); printer.Println();
			printer.Print("getProperties = "); _GetProperties.PrintEx(printer); printer.Println();
			printer.Print("getEvents = "); _GetEvents.PrintEx(printer); printer.Println();
			}
			// The closing parenthesis is printed without a line break, leaving the caller to
			// decide what follows on the same line.
			printer.Print(")");
		}
		
		/// <summary>
		/// Reuses Print with a SingleLinePrettyPrinter, so the same field-by-field layout as Print
		/// comes back as one string for logs and debugger views.
		/// </summary>
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			// Print fills the printer's buffer; ToString on the printer then returns everything
			// that was printed.
			Print(printer);
			return printer.ToString();
		}
		#endregion
	}
}
