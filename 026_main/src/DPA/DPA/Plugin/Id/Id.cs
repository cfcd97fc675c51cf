/*
 * Defines ten strongly typed identifiers. Each is a readonly 8-byte struct that wraps one long, so
 * ids of different kinds cannot be mixed up even though they share a representation. Every type
 * uses -1 as its Empty sentinel and compares equal only by value within the same type. Each one
 * prints as the plain number and exposes a static marshaller that writes and reads the long
 * through the shared long marshaller. OccurrenceId and SessionId also convert explicitly to long
 * and implement IComparable, and IssueId and SessionId add < and > operators.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util.Caches;
using JetBrains.Util.PersistentMap;
using JetBrains.Util.Storages;

namespace DPA.Plugin.Model.Id
{
  /// <summary>
  /// String Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct StringId : IId, IEquatable<StringId>
  {
    /// <summary>
    /// Any long is accepted, including -1, which makes the result equal to Empty.
    /// </summary>
    public StringId(long value)
    {
      myValue = value;
    }
		
    /// <summary>
    /// Referenced by the StructLayout attribute, so the struct occupies exactly the 8 bytes of its
    /// single long field.
    /// </summary>
    public const int Size = 8;

    /// <summary>
    /// Explicit layout puts the value at byte 0, filling the whole declared size.
    /// </summary>
    [FieldOffset(0)]
    private readonly long myValue;

    /// <summary>
    /// The sentinel is -1 rather than 0, so default(StringId) holds 0 and is not Empty; IsEmpty is
    /// false for an uninitialized value.
    /// </summary>
    public static readonly StringId Empty = new StringId(-1);

    public bool Equals(StringId other)
    {
      return myValue == other.myValue;
    }

    /// <summary>
    /// A boxed id of another kind with the same number returns false, because the pattern match
    /// requires StringId.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      return obj is StringId id && Equals(id);
    }

    /// <summary>
    /// Consistent with Equals: equal values give equal hashes, so these ids work as dictionary
    /// keys.
    /// </summary>
    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public bool IsEmpty => (myValue == Empty.myValue);

    public static bool operator ==(StringId left, StringId right) => left.Equals(right);
    public static bool operator !=(StringId left, StringId right) => !left.Equals(right);

    /// <summary>
    /// Writes the id as its raw long, so a stored Empty is read back as -1 and is still Empty.
    /// </summary>
    public static IUnsafeMarshaller<StringId> UnsafeMarshaller = new StringIdUnsafeMarshaller();

    /// <inheritdoc />
    public override string ToString()
    {
      // Decimal text of the value; Empty renders as -1.
      return myValue.ToString();
    }

    private class StringIdUnsafeMarshaller : IUnsafeMarshaller<StringId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, StringId value)
      {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public StringId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        // Reads exactly what Marshal writes: one long, wrapped without any check, so a read -1
        // becomes Empty.
        return new StringId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }


  /// <summary>
  /// Occurrence Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct OccurrenceId : IId, IEquatable<OccurrenceId>, IComparable<OccurrenceId>
  {
	  /// <summary>
	  /// No validation; callers choose the numbering, and only -1 has a special meaning.
	  /// </summary>
	  public OccurrenceId(long value)
    {
      myValue = value;
    }
		
    public const int Size = 8;

    [FieldOffset(0)]
    private readonly long myValue;

    public static readonly OccurrenceId Empty = new OccurrenceId(-1);

    /// <summary>
    /// Explicit, so a raw number is only obtained deliberately; converting Empty gives -1.
    /// </summary>
    public static explicit operator long(OccurrenceId id)
    {
      return id.myValue;
    }

    public bool Equals(OccurrenceId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      return obj is OccurrenceId id && Equals(id);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public static bool operator ==(OccurrenceId left, OccurrenceId right) => left.Equals(right);
    public static bool operator !=(OccurrenceId left, OccurrenceId right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString()
    {
      return myValue.ToString();
    }

    /// <summary>
    /// Numeric order of the wrapped values: Empty (-1) sorts before every id with a non-negative
    /// value, so Empty.CompareTo(new OccurrenceId(0)) is negative.
    /// </summary>
    public int CompareTo(OccurrenceId other)
    {
      return myValue.CompareTo(other.myValue);
    }

    /// <summary>
    /// True only for -1; any other negative value counts as a regular id.
    /// </summary>
    public bool IsEmpty => (myValue == Empty.myValue);

    /// <summary>
    /// Uses the same 8-byte long format as the other id marshallers, so the written bytes do not
    /// record which kind of id they hold.
    /// </summary>
    public static IUnsafeMarshaller<OccurrenceId> UnsafeMarshaller = new SuspicionIdUnsafeMarshaller();

    private class SuspicionIdUnsafeMarshaller : IUnsafeMarshaller<OccurrenceId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, OccurrenceId value)
      {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public OccurrenceId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        // The reader must be positioned at a value written by the long marshaller; the result is
        // not range checked.
        return new OccurrenceId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }

  /// <summary>
  /// Document Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct DocumentId : IId, IEquatable<DocumentId>
  {
	  public DocumentId(long value)
    {
      myValue = value;
    }
		
    public const int Size = 8;

    [FieldOffset(0)]
    private readonly long myValue;

    /// <summary>
    /// Same -1 sentinel as the other id types; compare with IsEmpty rather than with 0.
    /// </summary>
    public static readonly DocumentId Empty = new DocumentId(-1);

    public bool Equals(DocumentId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      // The type test also rejects null, so the explicit null check above only returns early.
      return obj is DocumentId id && Equals(id);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    /// <summary>
    /// Both operators go through Equals, so == and Equals never disagree.
    /// </summary>
    public static bool operator ==(DocumentId left, DocumentId right) => left.Equals(right);
    public static bool operator !=(DocumentId left, DocumentId right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString()
    {
      return myValue.ToString();
    }

    public bool IsEmpty => (myValue == Empty.myValue);
    
    public static IUnsafeMarshaller<DocumentId> UnsafeMarshaller = new DocumentIdUnsafeMarshaller();

    private class DocumentIdUnsafeMarshaller : IUnsafeMarshaller<DocumentId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, DocumentId value)
      {
        // The value is passed to the long marshaller unchanged, with no tag or length prefix.
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public DocumentId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        return new DocumentId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }

  /// <summary>
  /// Issue Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct IssueId : IId, IEquatable<IssueId>
  {
	  public IssueId(long value)
    {
      myValue = value;
    }
		
    public const int Size = 8;

    [FieldOffset(0)]
    private readonly long myValue;

    /// <summary>
    /// -1 marks a missing issue; because the &lt; operator compares raw values, Empty is less than
    /// any non-negative IssueId.
    /// </summary>
    public static readonly IssueId Empty = new IssueId(-1);

    public bool Equals(IssueId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      return obj is IssueId id && Equals(id);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public static bool operator ==(IssueId left, IssueId right) => left.Equals(right);
    public static bool operator !=(IssueId left, IssueId right) => !left.Equals(right);
    /// <summary>
    /// Orders by the raw value, so new IssueId(2) &lt; new IssueId(7) is true. IssueId does not
    /// implement IComparable, so these operators are its only ordering.
    /// </summary>
    public static bool operator <(IssueId left, IssueId right) => left.myValue < right.myValue;
    public static bool operator >(IssueId left, IssueId right) => left.myValue > right.myValue;

    /// <inheritdoc />
    public override string ToString()
    {
      return myValue.ToString();
    }

    /// <summary>
    /// Checks the exact sentinel, not a sign; new IssueId(-5) is not empty.
    /// </summary>
    public bool IsEmpty => (myValue == Empty.myValue);

    public static IUnsafeMarshaller<IssueId> UnsafeMarshaller = new IssueIdUnsafeMarshaller();

    private class IssueIdUnsafeMarshaller : IUnsafeMarshaller<IssueId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, IssueId value)
      {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public IssueId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        // Round trip of Marshal: the long read back becomes the id unchanged.
        return new IssueId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }

  
  /// <summary>
  /// Method Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct MethodId : IId, IEquatable<MethodId>
  {
	  /// <summary>
	  /// Wraps the value as is; equality with another MethodId depends on this number alone.
	  /// </summary>
	  public MethodId(long value)
    {
      myValue = value;
    }
		
    public const int Size = 8;

    [FieldOffset(0)]
    private readonly long myValue;

    /// <summary>
    /// default(MethodId) wraps 0 and is a regular id, not this sentinel.
    /// </summary>
    public static readonly MethodId Empty = new MethodId(-1);

    public bool Equals(MethodId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      return obj is MethodId id && Equals(id);
    }

    public override int GetHashCode()
    {
      // Delegates to long hashing, so equal MethodIds land in the same hash bucket.
      return myValue.GetHashCode();
    }

    public static bool operator ==(MethodId left, MethodId right) => left.Equals(right);
    public static bool operator !=(MethodId left, MethodId right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString()
    {
      return myValue.ToString();
    }


    public bool IsEmpty => (myValue == Empty.myValue);

    /// <summary>
    /// Exposed as a static instance so storage code can persist MethodId values without boxing
    /// them.
    /// </summary>
    public static IUnsafeMarshaller<MethodId> UnsafeMarshaller = new MethodIdUnsafeMarshaller();

    private class MethodIdUnsafeMarshaller : IUnsafeMarshaller<MethodId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, MethodId value)
      {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public MethodId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        // Reads one long and wraps it; a stored -1 comes back as Empty.
        return new MethodId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }


  /// <summary>
  /// Module Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct ModuleId : IId, IEquatable<ModuleId>
  {
	  public ModuleId(long value)
    {
      myValue = value;
    }
		
    public const int Size = 8;

    [FieldOffset(0)]
    private readonly long myValue;

    /// <summary>
    /// Same sentinel convention as the other ids; a ModuleId built from -1 equals Empty.
    /// </summary>
    public static readonly ModuleId Empty = new ModuleId(-1);
    
    public bool Equals(ModuleId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      // Rejects boxed values of other id types even when their numbers match, keeping kinds apart
      // in untyped collections.
      return obj is ModuleId id && Equals(id);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public static bool operator ==(ModuleId left, ModuleId right) => left.Equals(right);
    public static bool operator !=(ModuleId left, ModuleId right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString()
    {
      return myValue.ToString();
    }
    
    public bool IsEmpty => (myValue == Empty.myValue);
    
    public static IUnsafeMarshaller<ModuleId> UnsafeMarshaller = new ModuleIdUnsafeMarshaller();

    private class ModuleIdUnsafeMarshaller : IUnsafeMarshaller<ModuleId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, ModuleId value)
      {
        // Eight bytes per value, the same layout as every other id here.
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public ModuleId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        return new ModuleId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }

  
  /// <summary>
  /// SequencePoint Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct SequencePointId : IId, IEquatable<SequencePointId>
  {
	  public SequencePointId(long value)
    {
      myValue = value;
    }
		
    public const int Size = 8;

    [FieldOffset(0)]
    private readonly long myValue;

    /// <summary>
    /// -1 marks the absence of a sequence point; 0 is an ordinary id.
    /// </summary>
    public static readonly SequencePointId Empty = new SequencePointId(-1);

    public bool Equals(SequencePointId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      // Only a boxed SequencePointId with the same number compares equal.
      return obj is SequencePointId id && Equals(id);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public static bool operator ==(SequencePointId left, SequencePointId right) => left.Equals(right);
    public static bool operator !=(SequencePointId left, SequencePointId right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString()
    {
      return myValue.ToString();
    }

    /// <summary>
    /// True only when the value is exactly -1.
    /// </summary>
    public bool IsEmpty => (myValue == Empty.myValue);

    public static IUnsafeMarshaller<SequencePointId> UnsafeMarshaller = new SequencePointIdUnsafeMarshaller();

    private class SequencePointIdUnsafeMarshaller : IUnsafeMarshaller<SequencePointId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, SequencePointId value)
      {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public SequencePointId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        // Wraps the long read from the stream without checks.
        return new SequencePointId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }


  /// <summary>
  /// Session Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct SessionId : IId, IEquatable<SessionId>, IComparable<SessionId>
  {
	  public SessionId(long value)
    {
      myValue = value;
    }
		
    public const int Size = 8;

    [FieldOffset(0)]
    private readonly long myValue;

    public static readonly SessionId Empty = new SessionId(-1);

    /// <summary>
    /// Explicit conversion exposes the raw number; Empty converts to -1.
    /// </summary>
    public static explicit operator long(SessionId id)
    {
      return id.myValue;
    }

    public bool Equals(SessionId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      return obj is SessionId id && Equals(id);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public static bool operator ==(SessionId left, SessionId right) => left.Equals(right);
    public static bool operator !=(SessionId left, SessionId right) => !left.Equals(right);

    /// <summary>
    /// Uses long.CompareTo, so the sign follows numeric order; new SessionId(3).CompareTo(new
    /// SessionId(5)) is negative.
    /// </summary>
    public int CompareTo(SessionId other)
    {
      return myValue.CompareTo(other.myValue);
    }

    /// <summary>
    /// Consistent with CompareTo, so sorting and direct comparison agree; Empty &lt; new
    /// SessionId(0) is true.
    /// </summary>
    public static bool operator <(SessionId left, SessionId right) => left.myValue < right.myValue;
    public static bool operator >(SessionId left, SessionId right) => left.myValue > right.myValue;

    /// <inheritdoc />
    public override string ToString()
    {
      return myValue.ToString();
    }

    /// <summary>
    /// Checks only the sentinel value -1.
    /// </summary>
    public bool IsEmpty => (myValue == Empty.myValue);
    
    public static IUnsafeMarshaller<SessionId> UnsafeMarshaller = new SessionIdUnsafeMarshaller();

    private class SessionIdUnsafeMarshaller : IUnsafeMarshaller<SessionId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, SessionId value)
      {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public SessionId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        // Inverse of Marshal: one long in, one SessionId out.
        return new SessionId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }


  /// <summary>
  /// StackFrame Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct StackFrameId : IId, IEquatable<StackFrameId>
  {
	  public StackFrameId(long value)
    {
      myValue = value;
    }
		
    public const int Size = 8;

    [FieldOffset(0)]
    private readonly long myValue;

    /// <summary>
    /// Sentinel -1, matching the other id types; default(StackFrameId) is not empty.
    /// </summary>
    public static readonly StackFrameId Empty = new StackFrameId(-1);

    public bool Equals(StackFrameId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      // Returns false for boxed ids of other kinds with the same number.
      return obj is StackFrameId id && Equals(id);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public static bool operator ==(StackFrameId left, StackFrameId right) => left.Equals(right);
    public static bool operator !=(StackFrameId left, StackFrameId right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString()
    {
      return myValue.ToString();
    }

    public bool IsEmpty => (myValue == Empty.myValue);

    /// <summary>
    /// Writes and reads the raw long, so ids keep their exact values across storage.
    /// </summary>
    public static IUnsafeMarshaller<StackFrameId> UnsafeMarshaller = new StackFrameIdUnsafeMarshaller();

    private class StackFrameIdUnsafeMarshaller : IUnsafeMarshaller<StackFrameId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, StackFrameId value)
      {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public StackFrameId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        // No validation on read; any long, including -1, becomes an id.
        return new StackFrameId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }

  /// <summary>
  /// StackTrace Id
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct StackTraceId : IId, IEquatable<StackTraceId>
  {
	  public StackTraceId(long value)
    {
      myValue = value;
    }
		
    public const int Size = 8;

    [FieldOffset(0)]
    private readonly long myValue;

    /// <summary>
    /// -1 marks a missing stack trace, the same convention as the other ids.
    /// </summary>
    public static readonly StackTraceId Empty = new StackTraceId(-1);

    public bool Equals(StackTraceId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      if (obj is null) return false;
      // The pattern match limits equality to boxed StackTraceId values.
      return obj is StackTraceId id && Equals(id);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public static bool operator ==(StackTraceId left, StackTraceId right) => left.Equals(right);
    public static bool operator !=(StackTraceId left, StackTraceId right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString()
    {
      return myValue.ToString();
    }
    
    /// <summary>
    /// True only when the wrapped value equals Empty's -1.
    /// </summary>
    public bool IsEmpty => (myValue == Empty.myValue);
    
    public static IUnsafeMarshaller<StackTraceId> UnsafeMarshaller = new StackTraceIdUnsafeMarshaller();

    private class StackTraceIdUnsafeMarshaller : IUnsafeMarshaller<StackTraceId>
    {
      /// <inheritdoc />
      public void Marshal(JetBrains.Serialization.UnsafeWriter writer, StackTraceId value)
      {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      /// <inheritdoc />
      public StackTraceId Unmarshal(JetBrains.Serialization.UnsafeReader reader)
      {
        // Reads back the long written by Marshal and wraps it unchanged.
        return new StackTraceId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }
  }
}
