/*
 * Stores launcher strings in an AppDomain's named data slots, so a value written by one piece of
 * code can be read back later in the same domain. AppDomains picks a domain: the current one, the
 * process default from the COM runtime host, or any given one. DomainClosure wraps that domain,
 * and its Data indexer reads and writes slots keyed as "JetLauncher::<Key>".
 */
using System;

namespace JetBrains.Launcher.Msil
{
  /// <summary>
  ///   A name-value mapping that can reside in an AppDomain.
  /// </summary>
  /// <remarks>
  ///   We use this to persist the hwnd of the splash window across reruns.
  /// </remarks>
  public static class AppDomainDataStore
  {
    public enum Key
    {
      SplashHwndHex
    }

    public struct DomainsList
    {
      public DomainClosure Current => new DomainClosure(AppDomain.CurrentDomain);

      public DomainClosure Default
      {
        get
        {
          object domain;
          // Asks the unmanaged runtime host for the process's default domain; a null result
          // becomes an exception rather than a wrapper around null.
          BorrowFromShell.CorRuntimeHosts.Current.GetDefaultDomain(out domain);
          if (domain == null)
            throw new InvalidOperationException("Could not get the default domain.");
          return new DomainClosure((AppDomain)domain);
        }
      }

      public DomainClosure this[AppDomain domain] => new DomainClosure(domain);
    }

    public struct DomainClosure
    {
      public readonly AppDomain AppDomain;

      public AppDomainDataStore.Values Data => new Values(AppDomain);

      internal DomainClosure(AppDomain appdomain)
      {
        AppDomain = appdomain;
      }
    }

    public struct Values
    {
      public readonly AppDomain AppDomain;

      public string this[Key key]
      {
        // A default Values with no domain falls back to the current domain; the getter yields null
        // when the slot is unset or holds a non-string.
        get => (AppDomain ?? AppDomain.CurrentDomain).GetData(string.Format("{0}::{1}", nameof(Prefix.JetLauncher), key)) as string;
        set => (AppDomain ?? AppDomain.CurrentDomain).SetData(string.Format("{0}::{1}", nameof(Prefix.JetLauncher), key), value);
      }

      internal Values(AppDomain appDomain)
      {
        AppDomain = appDomain;
      }
    }

    public static DomainsList AppDomains;

    public static class Prefix
    {
      public static readonly System.Reflection.Missing JetLauncher;
    }
  }
}
