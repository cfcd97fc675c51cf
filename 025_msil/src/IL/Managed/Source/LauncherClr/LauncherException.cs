using System;
using System.Runtime.Serialization;
using JetBrains.Util;

namespace JetBrains.Launcher.Msil;

/// <summary>Something went wrong, handle this exception at the top level, so that we can render it to the user ourselves.</summary>
[Serializable]
internal class LauncherException : ApplicationException
{
    public LauncherException(string message, Exception exNested) : base(message, exNested)
    {
    }

    protected LauncherException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }

    /// <summary>
    /// Returns the shared renderer's full text instead of the default CLR format, so logs match
    /// what the launcher shows.
    /// </summary>
    public override string ToString()
    {
        return ExceptionRenderer.RenderException(this, null).FullText;
    }
}
