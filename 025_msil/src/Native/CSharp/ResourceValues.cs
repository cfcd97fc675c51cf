/*
 * Gives the launcher access to its embedded resources (product name, company, versions and other
 * blobs) from an ordered list of sources. On Windows, the first source is the Win32 resources of
 * the running module. A zip archive at the entry file path is added when it opens. A lookup asks
 * each source in turn, and the first stream found wins. The constructor reads the name, company
 * and version strings once into readonly fields, and strings are decoded as UTF-16
 * (Encoding.Unicode).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JetBrains.Launcher.Msil.BorrowFromShell;
using static JetBrains.Launcher.Msil.BorrowFromShell.Kernel32Dll.Helpers;

namespace JetBrains.Launcher.Msil;

internal class ResourceValues
{
  /// <summary>
  /// Constants for the resources in the managed launcher.
  /// </summary>
  internal static class ResourceIdentifier
  {
    public static readonly NativeResourceTypeAndName IDI_LAUNCHER = new NativeResourceTypeAndName(ResourceTypes.RT_ICON, (ushort)101);
    public const ushort LastIconIndex = 120; //inclusive

    public static readonly NativeResourceTypeAndName IDR_PRODUCT_NAME = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)8766);
    public static readonly NativeResourceTypeAndName IDR_PRODUCT_VERSION_SEMANTIC = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)8769);
    public static readonly NativeResourceTypeAndName IDR_PRODUCT_VERSION_4 = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)8765);
    public static readonly NativeResourceTypeAndName IDR_COMPANY_NAME = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)8767);
    public static readonly NativeResourceTypeAndName IDR_IDENTITY = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)8770);
    public static readonly NativeResourceTypeAndName IDR_COMPILATION_IDENTITY_HASH = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)8771);
    public static readonly NativeResourceTypeAndName IDR_PRODUCT_CONTENT = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)666);
    /// <summary>
    /// This resource is identified by a string name instead of a numeric id.
    /// </summary>
    public static readonly NativeResourceTypeAndName IDR_HOST_COMPONENTS = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, "HOSTCOMP.STG");
    public static readonly NativeResourceTypeAndName IDR_STUFFED_COMMAND_LINE = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)8768);
    public static readonly NativeResourceTypeAndName IDR_MANAGED_CORE                  = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort) 777);
    public static readonly NativeResourceTypeAndName IDB_SPLASH = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)129);
    public static readonly NativeResourceTypeAndName IDB_SPLASH_HIGH_DPI = new NativeResourceTypeAndName(ResourceTypes.RT_RCDATA, (ushort)130);
    public const ushort MainIconIndex = 101;
  }

  /// <summary>
  /// A source returns null when it does not hold the requested resource, and the lookup then moves
  /// on to the next source.
  /// </summary>
  private interface IResSource
  {
    Stream? TryGetResourceStream(NativeResourceTypeAndName id);
  }

  private class NativeResSource : IResSource
  {
    unsafe Stream? IResSource.TryGetResourceStream(NativeResourceTypeAndName id)
    {
      // Looks the resource up in the Win32 resources, passing null as the module.
      return TryGetWin32Resource(null, id);
    }
  }

  private class ZipResSource : IResSource
  {
    private readonly global::ICSharpCode.SharpZipLib.Zip.ZipFile _zipfile;

    private ZipResSource(global::ICSharpCode.SharpZipLib.Zip.ZipFile zipfile)
    {
      _zipfile = zipfile ?? throw new ArgumentNullException(nameof(zipfile));
    }

    /// <summary>
    /// Returns null for a blank path, a missing file or any exception while opening the file. So an
    /// entry file that is not a zip simply adds no source and does not fail construction.
    /// </summary>
    public static ZipResSource? TryCreateOnFile(string? sMaybePathToZipFile)
    {
      try
      {
        if (string.IsNullOrWhiteSpace(sMaybePathToZipFile))
          return null;
        if (!File.Exists(sMaybePathToZipFile))
          return null;
        var zipfile = new global::ICSharpCode.SharpZipLib.Zip.ZipFile(sMaybePathToZipFile);
        if (zipfile == null)
          return null;
        return new ZipResSource(zipfile);
      }
      catch (global::ICSharpCode.SharpZipLib.Zip.ZipException)
      {
        return null;
      }
#pragma warning disable CA1031
      catch (Exception)
      {
        return null;
      }
#pragma warning restore CA1031
    }

    Stream? IResSource.TryGetResourceStream(NativeResourceTypeAndName id)
    {
      // Maps a resource id to a zip entry path, for example "Resources/<type>/HOSTCOMP.STG",
      // matched without regard to case.
      string sRef = $"Resources/{id.Type}/{id.Name}";
      int idx = _zipfile.FindEntry(sRef, true);
      if (idx < 0)
        return null;
      // The stream comes back open, and the caller is responsible for disposing it.
      return _zipfile.GetInputStream(idx);
    }
  }

  /// <summary>
  /// The order of this list is the lookup priority, so native resources shadow zip entries that
  /// have the same id.
  /// </summary>
  private readonly List<IResSource> _ressources = new List<IResSource>();

  /// <summary>
  /// The values are read from the native resources of the running module when under Windows,
  /// and from the entry file when it is a zip archive.
  /// </summary>
  public ResourceValues(bool isRunningUnderWindows)
  {
    if (isRunningUnderWindows)
    {
      _ressources.Add(new NativeResSource());
    }

    string? entrypath = GetEntryFilePath(isRunningUnderWindows);
    var zipsrc = ZipResSource.TryCreateOnFile(entrypath);
    if (zipsrc != null)
    {
      _ressources.Add(zipsrc);
    }

    // These reads must follow the registration of the sources above, or every lookup would return
    // null.
    RawProductName = TryGetResourceString(ResourceIdentifier.IDR_PRODUCT_NAME);
    RawCompanyName = TryGetResourceString(ResourceIdentifier.IDR_COMPANY_NAME);

    var sProductVersion4 = TryGetResourceString(ResourceIdentifier.IDR_PRODUCT_VERSION_4);
    if (!string.IsNullOrEmpty(sProductVersion4))
    {
      // Version.Parse throws on a malformed string, and that exception escapes the constructor. A
      // missing resource just leaves RawProductVersion null.
      RawProductVersion = Version.Parse(sProductVersion4);
    }

    RawProductSemVersion = TryGetResourceString(ResourceIdentifier.IDR_PRODUCT_VERSION_SEMANTIC);
  }

  public Stream? TryGetResourceStream(NativeResourceTypeAndName id)
  {
    foreach (IResSource res in _ressources)
    {
      Stream? stream = res.TryGetResourceStream(id);
      if (stream != null)
        return stream;
    }

    return null;
  }

  public string? TryGetResourceString(NativeResourceTypeAndName id)
  {
    // When no source has the resource, the using statement tolerates the null stream and null is
    // returned.
    using (Stream? stream = TryGetResourceStream(id))
    {
      if (stream == null)
        return null;
      using (var reader = new StreamReader(stream, Encoding.Unicode))
        return reader.ReadToEnd();
    }
  }

  /// <summary>
  /// Off Windows, the file is this launcher's own path from CEnvironment. On Windows, it is the
  /// module path returned by the kernel32 helper for a null module.
  /// </summary>
  private unsafe string? GetEntryFilePath(bool isRunningUnderWindows)
  {
    if (!isRunningUnderWindows)
    {
      return CEnvironment.GetOwnPath();
    }
    return Kernel32Dll.Helpers.GetModulePath(null);
  }
  
  
  /// <summary>
  /// Each of these fields is null when its resource is absent from every source.
  /// </summary>
  public readonly string? RawCompanyName;
  public readonly string? RawProductName;
  public readonly Version? RawProductVersion;
  public readonly string? RawProductSemVersion;
}
