/*
 * Maps application kinds to display names and to an editable flag, and recovers a kind from a
 * stored configuration signature by looking at how the signature begins. GuessKind tests a fixed
 * list of prefixes in order and ignores case using the invariant culture. The first prefix that
 * matches decides the kind. A signature that matches no prefix raises an exception instead of
 * falling back to a default kind.
 */
using System;
using JetBrains.Profiler.ProfilingSessions.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class ApplicationKinds
  {
    /// <summary>
    /// Passes the call to ApplicationKindHelper; as an extension method it lets callers write
    /// kind.GetName().
    /// </summary>
    public static string GetName(this ApplicationKind appKind)
    {
      return ApplicationKindHelper.GetName(appKind);
    }
    
    /// <summary>
    /// Unit test kinds and obsolete kinds are read-only, and every other kind is editable. A
    /// silverlight entry that GuessKind maps to Obsolete therefore cannot be edited.
    /// </summary>
    public static bool IsEditable(this ApplicationKind appKind)
    {
      return appKind != ApplicationKind.UnitTests && appKind != ApplicationKind.Obsolete;
    }

    /// <summary>
    /// Only the start of the signature is checked, so "CoreCLR:app" and "coreclrX" both give
    /// CoreClr. No listed prefix begins another, so the order of the checks decides nothing among
    /// them.
    /// </summary>
    public static ApplicationKind GuessKind(string configSignature)
    {
      if (configSignature.StartsWith("standalone", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.StandaloneApp;
      if (configSignature.StartsWith("coreclr", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.CoreClr;
      if (configSignature.StartsWith("wcf", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.WcfLibrary;
      if (configSignature.StartsWith("windowsservice", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.WindowsService;
      if (configSignature.StartsWith("iisexpress", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.IISExpressApp;
      if (configSignature.StartsWith("iisargument", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.IISServer;
      if (configSignature.StartsWith("everything", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.AnyProcess;
      if (configSignature.StartsWith("attach", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.Attach;
      // The windows8 and metro prefixes both lead to the single MetroApp kind.
      if (configSignature.StartsWith("windows8", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.MetroApp;
      if (configSignature.StartsWith("metro", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.MetroApp;
      if (configSignature.StartsWith("mono", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.Mono;
      if (configSignature.StartsWith("unity", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.Unity;
      
      // seems to be silverlight, but we don't support such argument type anymore,
      // recognize it to display it as an obsolete one in history
      if (configSignature.StartsWith("silverlight", true, System.Globalization.CultureInfo.InvariantCulture))
        return ApplicationKind.Obsolete;
      
      // Any unrecognized signature ends here, and so does an empty one, because an empty string
      // starts with none of the prefixes. Callers reading stored history must be ready for
      // ApplicationException.
      throw new ApplicationException("Profiling mode description is corrupted - no mode is identified: [" + configSignature + "]");
    }
  }
}
