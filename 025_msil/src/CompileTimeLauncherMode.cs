/*
 * Fixes the launcher mode; IsNoConsole treats anything but Console as lacking a console on
 * Windows.
 */
using System.Runtime.CompilerServices;

namespace JetBrains.Launcher.Msil
{
    public static class CompileTimeLauncherMode
    {
        public enum LauncherMode
        {
            Core,
            Console,
            Windows
        }

        public static readonly LauncherMode Value = LauncherMode.Windows;
    }
}
