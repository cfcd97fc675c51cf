/*
 * Mode values passed to the configuration editor and the configuration manager to control how
 * arguments are shown.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public enum ShowArgumentsMode
    {
        Show,
        DontShow,
        DontShowDontValidate,
        DoNotShow,
        ForUnitTest,
        Never
    }
}
