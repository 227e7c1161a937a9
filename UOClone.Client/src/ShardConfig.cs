namespace UOClone.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using UOClone.UOData;
    using UnityEngine;

    /// <summary>
    /// <para>
    /// Where the client looks for the shard to connect to.
    /// </para>
    /// <para>
    /// The search order, first hit wins:
    /// </para>
    /// <para>
    /// 1. <c> -shard host[:port] </c> on the command line,
    /// </para>
    /// <para>
    /// 2. <c> UO_SHARD </c> in the environment,
    /// </para>
    /// <para>
    /// 3. a file named <c> shard.txt </c>, as the first line which gives one, comments allowed,
    /// looked for under each candidate root in turn:
    /// </para>
    /// <para>
    /// a. <c> UserSettings/shard.txt </c>, and
    /// </para>
    /// <para>
    /// b. <c> shard.txt </c>.
    /// </para>
    /// <para>
    /// 4. the default, <c> localhost </c> port <c> 7777 </c>.
    /// </para>
    /// </summary>
    public static class ShardConfig
    {
        public const string EnvVar = "UO_SHARD";
        public const string FileName = "shard.txt";
        public const ushort DefaultPort = 7777;
        private static string _host = "localhost";
        private static ushort _port = DefaultPort;
        private static string _source = "built-in default";
        private static bool _resolved;
        private static bool _devTools;
        private static bool _devToolsChecked;
        private static bool _fileDevTools;
        private static bool _fileDevToolsSet;
        private static string _fileDevToolsSource;
        private static readonly char[] Separators = { ' ', '\t', '=' };
        private static readonly string[] ConfigSubdirs = { "UserSettings", "" };

        public static string Host { get { Resolve(); return _host; } }
        public static ushort Port { get { Resolve(); return _port; } }

        /// <summary>
        /// Where the address came from, and what the fallback was.
        /// </summary>
        public static string Source { get { Resolve(); return _source; } }

        /// <summary>
        /// <para>
        /// "host:port", as the line the operator reads.
        /// </para>
        /// </summary>
        public static string Display { get { return String.Format("{0}:{1}", Host, Port); } }

        /// <summary>
        /// <para>
        /// The Development tools gate: true in the Unity editor, with <c> -uohost </c> on the
        /// command line, with <c> UO_HOST=1 </c> in the environment, or when a shard.txt
        /// turns it on with a <c> uohost </c> line.
        /// </para>
        /// </summary>
        public static bool DevTools
        {
            get
            {
                if (!_devToolsChecked)
                {
                    Resolve();
                    // Resolve first so the file directive is known; the result is cached, so later
                    // environment changes are not seen.
                    _devTools = Application.isEditor || HasFlag("-uohost")
                        || Environment.GetEnvironmentVariable("UO_HOST") == "1" || _fileDevTools;
                    _devToolsChecked = true;
                }
                return _devTools;
            }
        }

        /// <summary>
        /// Which file turned the gate on, or empty if none did.
        /// </summary>
        public static string DevToolsSource { get { Resolve(); return _fileDevToolsSource ?? ""; } }

        private static void Resolve()
        {
            if (_resolved)
                return;
            // Set before the search so it runs at most once, even if a step below throws.
            _resolved = true;

            // Short-circuits: the environment is read only when -shard is absent or unusable.
            bool have = TryApply(ArgValue("-shard"), "-shard argument")
                     || TryApply(Environment.GetEnvironmentVariable(EnvVar),
                                 "UO_SHARD environment variable");

            bool sawFile = false;
            // Case-insensitive, so a path reached twice through repeated roots is read only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var folders = new List<string>();
            try
            {
                // If this fails, no file is searched and the source reads "no shard.txt found".
                folders.AddRange(UOClientFiles.CandidateRoots());
            }
            catch (Exception e)
            {
                Debug.LogWarning("shard config: could not list config locations: " + e.Message);
            }

            // Files are read even when an address is already known, because uohost directives are
            // taken from every file; passing have keeps a later file from replacing the address.
            foreach (var root in folders)
            foreach (var sub in ConfigSubdirs)
            {
                string path = null;
                try
                {
                    path = sub.Length == 0
                        ? Path.Combine(root, FileName)
                        : Path.Combine(root, sub, FileName);
                    if (!seen.Add(path) || !File.Exists(path))
                        continue;
                    sawFile = true;

                    if (ReadFile(File.ReadAllText(path), path, have))
                        have = true;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("shard config at " + (path ?? root) + " could not be read: " + e.Message);
                }
            }

            if (!have)
                _source = sawFile
                    ? "built-in default (shard.txt names no address)"
                    : "built-in default (no shard.txt found)";
        }

        /// <summary>
        /// Only the first line that is neither blank, a comment nor a <c> uohost </c> directive
        /// is taken as the address, and only when no address was found earlier.  Directives
        /// are read on every line.  Returns whether the file named an address.
        /// </summary>
        private static bool ReadFile(string text, string source, bool haveAddress)
        {
            bool named = false;
            bool haveWord = false;
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                if (TryDirective(line, source))
                    continue;

                // Only the first candidate line counts, even when it fails to parse or the address
                // was already found; later lines are never tried.
                if (haveWord)
                    continue;
                haveWord = true;

                if (!haveAddress)
                    named = TryApply(line, source);
            }
            return named;
        }

        /// <summary>
        /// Recognises <c> uohost 1 </c> / <c> uohost 0 </c>; the first such line decides.
        /// </summary>
        private static bool TryDirective(string line, string source)
        {
            // Only directive lines lose a trailing '#' comment here; an address line reaches
            // TryApply with it.
            int hash = line.IndexOf('#');
            string stripped = hash < 0 ? line : line.Substring(0, hash).TrimEnd();

            int sep = stripped.IndexOfAny(Separators);
            // Splits at space, tab or '=', so "uohost 1", "uohost=1" and a bare "uohost" all
            // match.
            string key = sep < 0 ? stripped : stripped.Substring(0, sep);

            if (!key.Equals("uohost", StringComparison.OrdinalIgnoreCase))
                return false;

            // "uohost = on" leaves "= on" after the key, which trims to "on".
            string value = sep < 0 ? "" : stripped.Substring(sep).Trim(Separators).Trim();

            bool on = value.Length == 0 || IsWord(value, "1", "on", "true", "yes");
            bool off = IsWord(value, "0", "off", "false", "no");
            if (!on && !off)
            {
                Debug.LogWarning("shard config at " + source + ": '" + line
                    + "' — uohost wants 1 or 0 (true/false, yes/no, on/off). Line ignored.");
                // An unreadable value still returns true, so the line is never mistaken for an
                // address.
                return true;
            }
            // The first valid directive across all files wins, so an early "uohost 0" keeps a
            // later file from turning it on.
            if (_fileDevToolsSet)
                return true;
            _fileDevTools = on;
            _fileDevToolsSet = true;
            if (on)
                _fileDevToolsSource = source;
            return true;
        }

        private static bool IsWord(string value, params string[] words)
        {
            foreach (var word in words)
                if (value.Equals(word, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static bool TryApply(string value, string source)
        {
            value = value?.Trim();
            if (string.IsNullOrEmpty(value))
                return false;

            string host = value;
            string portText = null;

            // Brackets allow IPv6 with a port: "[::1]:2593" gives host "::1" and port 2593.
            if (value.StartsWith("[", StringComparison.Ordinal))
            {
                int close = value.IndexOf(']');
                if (close < 0)
                    return false;
                host = value.Substring(1, close - 1);
                if (close + 1 < value.Length && value[close + 1] == ':')
                    portText = value.Substring(close + 2);
            }
            else if (value.IndexOf(':') >= 0 && value.IndexOf(':') == value.LastIndexOf(':'))
            {
                int colon = value.IndexOf(':');
                host = value.Substring(0, colon);
                portText = value.Substring(colon + 1);
            }

            ushort port = DefaultPort;
            // Port 0, text, or anything above 65535 warns and falls back; "host:" gets the default
            // silently.
            if (!string.IsNullOrEmpty(portText) && (!ushort.TryParse(portText, out port) || port == 0))
            {
                Debug.LogWarning("shard config from " + source + ": '" + portText
                    + "' is not a port; using " + DefaultPort + ".");
                port = DefaultPort;
            }

            // Checked after the port, so ":7777" is rejected without a warning and the next source
            // is tried.
            if (host.Length == 0)
                return false;

            _host = host;
            _port = port;
            _source = source;
            return true;
        }

        private static string ArgValue(string name)
        {
            // Exact, case-sensitive match; a trailing "-shard" with nothing after it is ignored.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == name && i + 1 < args.Length)
                    return args[i + 1];
                if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
                    return args[i].Substring(name.Length + 1);
            }
            return null;
        }

        private static bool HasFlag(string name)
        {
            foreach (var arg in Environment.GetCommandLineArgs())
                if (arg == name)
                    return true;
            return false;
        }
    }
}
