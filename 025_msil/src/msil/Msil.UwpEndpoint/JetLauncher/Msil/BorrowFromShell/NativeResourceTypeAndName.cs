using System;
using System.Diagnostics.CodeAnalysis;

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  ///   A lightweight pair of fields to identify resources in Win32 PE modules.
  /// </summary>
  [Serializable]
  internal struct NativeResourceTypeAndName : IEquatable<NativeResourceTypeAndName>
  {
    /// <summary>
    /// The fields are declared Name then Type, but the constructors take type first.
    /// </summary>
    public IntOrStringResourceId Name;

    public IntOrStringResourceId Type;

    public NativeResourceTypeAndName(IntOrStringResourceId type, IntOrStringResourceId name)
    {
      Type = type;
      Name = name;
    }

    public NativeResourceTypeAndName(ResourceTypes rc, ushort intResource)
      : this(new IntOrStringResourceId(rc), new IntOrStringResourceId(intResource))
    {
    }

    public NativeResourceTypeAndName(ResourceTypes rc, string sResName)
      : this(new IntOrStringResourceId(rc), new IntOrStringResourceId(sResName))
    {
    }

    public void AssertValid()
    {
      Type.AssertValid();
      Name.AssertValid();
    }

    public override bool Equals(object obj) => obj != null && obj is NativeResourceTypeAndName && Equals((NativeResourceTypeAndName)obj);

    public bool Equals(NativeResourceTypeAndName other) => Name.Equals(other.Name) && Type.Equals(other.Type);

    public override int GetHashCode() => (Name.GetHashCode() * 397) ^ Type.GetHashCode();

    public static bool operator ==(NativeResourceTypeAndName left, NativeResourceTypeAndName right) => left.Equals(right);

    public static bool operator !=(NativeResourceTypeAndName left, NativeResourceTypeAndName right) => !left.Equals(right);

    public override string ToString() => string.Format("{0} {1}", Type, Name);

    internal unsafe delegate void WithMakeIntResourceDelegate(
      char* pResType, char* pResName);

    /// <summary>
    ///   Callback to make sure that both members of the resource idntifier can be used with the Win32 API.
    /// </summary>
    [SuppressMessage("ReSharper", "TooWideLocalVariableScope")]
    public unsafe void WithMakeIntResource(WithMakeIntResourceDelegate F)
    {
      if (F == null)
        throw new ArgumentNullException("F");

      // [re]validate the structure to ensure that one, and only one, of our members has a meaningful value
      Type.AssertValid();
      Name.AssertValid();

      Type.AssertValid();
      // An empty string gives something to pin when the id is numeric. The pointer to it is then
      // ignored.
      fixed (char* pt = Type.StringResource ?? "")
      {
        // A numeric id becomes the pointer value itself, so id 3 is passed as the address 3.
        var resType = string.IsNullOrEmpty(Type.StringResource) ? ((char*)Type.IntResource) : pt;
        Name.AssertValid();
        fixed (char* pn = Name.StringResource ?? "")
        {
          var resName = string.IsNullOrEmpty(Name.StringResource) ? ((char*)Name.IntResource) : pn;
          F(resType, resName);
        }
      }
    }
  }
}
