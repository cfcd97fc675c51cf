// Stand-in for the namespaces of the Rd and platform libraries that generated Rd models import and use nothing of.
// Compiled into the programs whose generated models need them (an empty namespace exists only in its own assembly).
namespace JetBrains.Platform.Unsafe { }
namespace JetBrains.Rd.Attributes { }
namespace JetBrains.Rd.Reflection { }
namespace JetBrains.Util.dataStructures.TypedIntrinsics { }
