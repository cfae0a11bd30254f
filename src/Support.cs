using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace JALVILOR.BBTClient.ProtectedBootstrap
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// An empty string removes the current directory from the DLL search path. Where kernel32
        /// is missing, as under Mono on Linux, nothing changes and nothing is thrown, because Main
        /// calls this before its try.
        /// </summary>
        internal static void ApplyProcessHardening()
        {
            try { SetDllDirectory(""); }
            catch { }
        }
    }

    internal sealed class L10n
    {
        internal readonly string Title = "BBT Client";
        internal readonly string IntegrityError = "The release package is damaged or incomplete. Please download BBT Client again.";
        internal readonly string GenericError = "BBT Client could not be prepared. Please try again.";
        private readonly Dictionary<string, string> _status = new Dictionary<string, string>
        {
            { "checking_cached_runtime", "Checking the installed files..." },
            { "verifying_runtime", "Verifying the installed files..." },
            { "repairing_runtime", "Repairing the installed files..." },
            { "checking_release_integrity", "Checking the release package..." },
            { "preparing_runtime", "Unpacking BBT Client..." },
        };

        /// <summary>Only English texts exist, so every culture gets them.</summary>
        internal static L10n Current() { return new L10n(); }

        /// <summary>An unknown status key is shown as it is.</summary>
        internal string Status(string key) { string s; return _status.TryGetValue(key, out s) ? s : key; }
    }

    internal sealed class BootstrapLog
    {
        private readonly string _path;
        private readonly object _gate = new object();

        internal BootstrapLog(string path) { _path = path; }

        /// <summary>
        /// Appends one line with the UTC time in round-trip format. The lock orders writes from the
        /// form's worker thread, and an I/O error is dropped, since callers include catch blocks.
        /// </summary>
        internal void Write(string line)
        {
            try { lock (_gate) { Directory.CreateDirectory(Path.GetDirectoryName(_path)); File.AppendAllText(_path, DateTime.UtcNow.ToString("O") + " " + line + Environment.NewLine); } }
            catch { }
        }
    }
}
