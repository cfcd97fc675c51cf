/*
 * Lists the origins from which a profiling configuration can be requested; the configuration
 * manager's methods each take one of these values.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public enum ConfigurationSource
    {
        CustomApplication,
        StartupProject,
        Tests,
        UnitTestPerformance,
        Attach,
        Process,
        StandaloneProfile,
        FromAs,
        FromFeature
    }
}
