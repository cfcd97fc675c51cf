/*
 * Parses launcher arguments into an ordered list of namespace/name/value keys, taken from the real
 * arguments and then, unless suppressed, from a UTF-16 stuffed command line stored as a resource.
 * Lookups scan the list case-insensitively and return the first match. Because real arguments are
 * added first, they win over stuffed ones in FindValue. Problems with the stuffed resource go to
 * the error callback instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Launcher.Msil.BorrowFromShell;

namespace JetBrains.Launcher.Msil
{
    internal class CommandLine
    {
        /// <summary>
        /// All three parts are non-null; an empty string marks a part the argument did not have.
        /// </summary>
        private struct CommandKey
        {
            public readonly string Name;
            public readonly string Namespace;
            public readonly string Value;

            public CommandKey(string @namespace, string name, string value)
            {
                Namespace = @namespace ?? throw new ArgumentNullException("namespace");
                Name = name ?? throw new ArgumentNullException("name");
                Value = value ?? throw new ArgumentNullException("value");
            }

            public override string ToString() =>
                LauncherCommandLine.RenderUnescaped(Namespace, Name, Value);
        }

        /// <summary>
        /// Insertion order is kept, which decides which duplicate FindValue returns.
        /// </summary>
        private readonly IList<CommandKey> _commandkeys = new List<CommandKey>();

        /// <summary>
        /// Null real arguments are allowed. The suppression switch is checked after the real
        /// arguments are parsed, so only the real command line can disable the stuffed one.
        /// </summary>
        public CommandLine(string[] argsRealCommandLine, ResourceValues resourcer, Action<string> FOnError)
        {
            if (resourcer == null) throw new ArgumentNullException("resourcer");
            if (FOnError == null) throw new ArgumentNullException("FOnError");

            if (argsRealCommandLine != null)
                FillCommandLineArgs(argsRealCommandLine);

            if (!ContainsKey(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.NoStuffedCmdline))
                FillCommandLineArgs(GetArgsFromStuffedCommandLine(resourcer, FOnError));
        }

        // --- Public Methods

        public bool ContainsKey(LauncherCommandLine.Namespace ns, LauncherCommandLine.Name name)
        {
            string sNsFilter = ns.ToString();
            string sNameFilter = name.ToString();
            foreach (CommandKey key in _commandkeys)
                if (string.Equals(key.Namespace, sNsFilter, StringComparison.InvariantCultureIgnoreCase)
                    && string.Equals(key.Name, sNameFilter, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            return false;
        }

        /// <returns>The value or null if NOT FOUND.</returns>
        public string FindValue(LauncherCommandLine.Namespace @namespace, LauncherCommandLine.Name name)
        {
            string sNsFilter = @namespace.ToString();
            string sNameFilter = name.ToString();
            foreach (CommandKey key in _commandkeys)
            {
                if (string.Equals(key.Namespace, sNsFilter, StringComparison.InvariantCultureIgnoreCase)
                    && string.Equals(key.Name, sNameFilter, StringComparison.InvariantCultureIgnoreCase))
                {
                    return key.Value;
                }
            }

            return null;
        }

        // --- Private Methods

        private void FillCommandLineArgs(string[] args)
        {
            foreach (string s in args)
            {
                string token = s;

                // An empty token fails the length check and is stored as ("", "", "").
                if (token.Length > 0 && (token[0] == LauncherCommandLine.Prefix.Slash || token[0] == LauncherCommandLine.Prefix.Dash))
                {
                    token = token.Substring(1); // strip the prefix

                    // find ":"
                    int iColon = 0;
                    while (iColon < token.Length && token[iColon] != ':')
                        iColon++;

                    if (iColon < token.Length && token[iColon] == ':')
                    {
                        // found the ":": first try to find the second delimiter - "::"
                        if (iColon + 1 < token.Length && token[iColon + 1] == ':')
                        {
                            string strKey = token.Substring(0, iColon);

                            // found the second ":". now find the value
                            int iColon2 = iColon + 2;
                            while (iColon2 < token.Length && token[iColon2] != ':')
                                iColon2++;

                            if (iColon2 < token.Length && token[iColon2] == ':')
                            {
                                // found the ":"
                                string strName = token.Substring(iColon + 2, (iColon2 - (iColon + 2)));
                                // Everything after the third colon is the value, including any
                                // further colons.
                                string strValue = token.Substring(iColon2 + 1);
                                _commandkeys.Add(new CommandKey(strKey, strName, strValue));
                            }
                            else
                            {
                                // no ":" after the name: rest is parameter
                                _commandkeys.Add(new CommandKey(strKey, token.Substring(iColon + 2), ""));
                            }
                        }
                        else
                        {
                            string sKey = token.Substring(0, iColon);
                            _commandkeys.Add(new CommandKey("", sKey, token.Substring(iColon + 1)));
                        }
                    }
                    else
                    {
                        _commandkeys.Add(new CommandKey("", token, ""));
                    }
                }
                else
                {
                    _commandkeys.Add(new CommandKey("", "", token));
                }
            }
        }

        /// <summary>
        /// The resource is a sequence of zero-terminated UTF-16 strings. For example "a\0b\0"
        /// yields ["a", "b"], and adjacent terminators yield an empty argument. A missing resource
        /// silently yields no arguments.
        /// </summary>
        private string[] GetArgsFromStuffedCommandLine(ResourceValues resourcer, Action<string> FOnError)
        {
            using (Stream strm = resourcer.TryGetResourceStream(ResourceValues.ResourceIdentifier.IDR_STUFFED_COMMAND_LINE))
            {
                if (strm == null) // not all launchers-versions have the stuffed command line
                    return new string[0];

                // An odd byte count cannot hold whole UTF-16 chars, and an empty resource cannot
                // carry the required terminator.
                if ((strm.Length % 2) != 0 || strm.Length == 0)
                {
                    FOnError("Cannot read the stuffed command line. The resource size is expected to hold a whole number of UTF16 chars.");
                    return new string[0];
                }

                byte[] resct = new byte[strm.Length];
                strm.Read(resct, 0, resct.Length);

                unsafe
                {
                    fixed (byte* bytearr = resct)
                    {
                        char* ptr = (char*)bytearr;
                        char* maxptr = (char*)(bytearr + resct.Length);
                        // Checking that the last char is zero guarantees that every string read
                        // below stops inside the buffer.
                        if (maxptr[-1] != '\0')
                        {
                            FOnError("Cannot read the stuffed command line. The resource is expected to be zero-char-terminated.");
                            return new string[0];
                        }

                        List<string> args = new List<string>();
                        while (ptr < maxptr)
                        {
                            string arg = new string(ptr);
                            // Skips the string plus its terminator to reach the next argument.
                            ptr += arg.Length + 1;
                            args.Add(arg);
                        }
                        return args.ToArray();
                    }
                }
            }
        }
    }
}
