// Stand-in for Microsoft.DiaSymReader.PortablePdb (not served): its COM IMetadataImport, by its IID. This code only hands it
// to the native symbol reader, which calls its methods; none is called here.
using System.Runtime.InteropServices;

namespace Microsoft.DiaSymReader.PortablePdb
{
  [ComImport, Guid("7DAC8207-D3AE-4C75-9B67-92801A497D44"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IMetadataImport
  {
  }
}
