using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace JetBrains.Launcher.Msil
{
    internal static class Constants
    {
        public static class Names
        {
            public static readonly Missing TargetFrameworkName;
        }

        public static readonly uint E_FAIL = 0x80004005;
        public static readonly uint E_INVALIDARG = 0x80070057;
        public static readonly uint S_OK = 0;

        public static readonly string DefaultTargetFrameworkName = ".NETFramework,Version=v10.0";

        public const MethodImplOptions MethodImplOptions_AggressiveInlining = MethodImplOptions.AggressiveInlining;

        [MethodImpl(MethodImplOptions.AggressiveInlining)] // ensure never to have the performance overhead of a method call
        public static bool FAILED(this uint hr) => (hr & 0x80000000) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)] // ensure never to have the performance overhead of a method call
        public static bool FAILED(this int hr) => hr < 0;
    }
}
