/*
 * Decrypts and checks a release package stored inside the running executable, unpacks it into a
 * per-user cache slot, and starts the bundled client from there. Main reads the switches and takes
 * a per-slot mutex so that only one bootstrap works on a slot at a time. It then writes a lease
 * file and either clears the cache, verifies it, runs a headless prepare, or hands a
 * RuntimeManager to the preparation form. The RuntimeManager constructor must succeed first: it
 * decrypts the manifest, whose file list, sizes and SHA-256 hashes drive every later cache check.
 * Prepare reuses a valid cache or rebuilds it through a per-process temp folder before Launch
 * runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JALVILOR.BBTClient.ProtectedBootstrap
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Switches match whole arguments without regard to case, so "--VERIFY-ONLY" counts but
            // "--verify-only=1" does not.
            bool verifyOnly = args.Any(a => a.Equals("--verify-only", StringComparison.OrdinalIgnoreCase));
            bool headlessSelfTest = args.Any(a => a.Equals("--headless-self-test", StringComparison.OrdinalIgnoreCase));
            bool clearCache = args.Any(a => a.Equals("--clear-cache", StringComparison.OrdinalIgnoreCase));
            bool selfTest = args.Any(a => a.Equals("--self-test", StringComparison.OrdinalIgnoreCase));
            bool uiTest = args.Any(a => a.Equals("--ui-test", StringComparison.OrdinalIgnoreCase));
            // All three test modes imply no launch, even when "--no-launch" is absent.
            bool noLaunch = args.Any(a => a.Equals("--no-launch", StringComparison.OrdinalIgnoreCase)) || selfTest || headlessSelfTest || uiTest;
            // In these modes no message box is shown on error; the caller sees only the exit code.
            bool hiddenOnly = verifyOnly || headlessSelfTest || clearCache;
            NativeMethods.ApplyProcessHardening();
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            var l10n = L10n.Current();
            try
            {
                var runtime = new RuntimeManager(Application.ExecutablePath);
                bool createdNew;
                // The Local\ prefix scopes the mutex to the current session, and the name includes
                // the slot id, so bootstraps for different slots do not block each other. Passing
                // true requests initial ownership, and createdNew reports whether this process got
                // it.
                using (var primaryMutex = new Mutex(true, @"Local\JALVILOR.BBTClient." + runtime.Manifest.runtimeSlotId, out createdNew))
                {
                    if (!createdNew)
                    {
                        bool acquired = false;
                        // A true result means this process now owns the mutex, because the other
                        // holder released it within 12 seconds. An abandoned mutex also passes
                        // ownership to this process, so both cases continue.
                        try { acquired = primaryMutex.WaitOne(TimeSpan.FromSeconds(12)); }
                        catch (AbandonedMutexException) { acquired = true; }
                        // On timeout another bootstrap still holds the slot, and this one exits
                        // with 0 rather than reporting an error.
                        if (!acquired)
                        {
                            runtime.Log.Write("SECOND_INSTANCE_EXIT_CLEAN reason=primary_bootstrap_running");
                            return 0;
                        }
                    }
                    try
                    {
                        runtime.WriteLease();
                        // Clearing runs before any verification, so it works even when the cache
                        // is damaged.
                        if (clearCache) { runtime.ClearCacheSafe(); runtime.Log.Write("CACHE_CLEARED"); return 0; }
                        if (verifyOnly)
                        {
                            if (!runtime.VerifyEmbeddedPayload()) return 5;
                            runtime.Log.Write("VERIFY_ONLY_EMBEDDED_OK");
                            // A missing cache directory is not a failure here; only an existing
                            // but invalid cache returns 5.
                            if (Directory.Exists(runtime.RuntimeRoot) && !runtime.VerifyCache(runtime.RuntimeRoot)) return 5;
                            return 0;
                        }
                        // Prepare gets a no-op status callback. An integrity failure inside it
                        // throws InvalidDataException and ends as exit code 3, while a cache that
                        // fails the check afterwards returns 7.
                        if (headlessSelfTest) { runtime.Prepare(_ => { }); return runtime.VerifyCache(runtime.RuntimeRoot) ? 0 : 7; }
                        using (var form = new PreparationForm(runtime, noLaunch, uiTest))
                        {
                            Application.Run(form);
                            // The form records any failure in Failure, so a null value maps to 0
                            // and anything else to 6.
                            return form.Failure == null ? 0 : 6;
                        }
                    }
                    finally
                    {
                        // The lease is removed and the mutex released on every path out of the
                        // block, including early returns and exceptions.
                        runtime.RemoveLease();
                        try { primaryMutex.ReleaseMutex(); } catch { }
                    }
                }
            }
            catch (InvalidDataException)
            {
                // InvalidDataException is raised by the manifest, payload and path checks, so it
                // gets its own message and exit code, 3, separate from other errors, which get 4.
                if (!hiddenOnly) MessageBox.Show(l10n.IntegrityError, l10n.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }
            catch (Exception)
            {
                if (!hiddenOnly) MessageBox.Show(l10n.GenericError, l10n.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 4;
            }
        }
    }

    internal sealed class ClientLaunchException : Exception
    {
        internal ClientLaunchException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Holds the decrypted manifest and the cache layout for one slot: the runtime in
    /// BaseDir\r\SLOT, a temp folder BaseDir\r\.x-SLOT-PID, a lease file BaseDir\r\.SLOT.lease, and
    /// a log at BaseDir\l\b.log.
    /// </summary>
    internal sealed class RuntimeManager
    {
        internal readonly RuntimeManifest Manifest;
        internal readonly string ExePath, BaseDir, RuntimeRoot, TempRoot, LogPath, LeasePath;
        internal readonly BootstrapLog Log;
        private readonly byte[] _aes, _hmac;
        private readonly Footer _footer;

        internal RuntimeManager(string exePath)
        {
            ExePath = exePath;
            // Each key is formed by combining two stored byte arrays with Xor; neither array is
            // used alone.
            _aes = CryptoEnvelope.Xor(BuildSecrets.AesA, BuildSecrets.AesB);
            _hmac = CryptoEnvelope.Xor(BuildSecrets.HmacA, BuildSecrets.HmacB);
            _footer = Footer.Read(exePath);
            byte[] manifestPlain = CryptoEnvelope.Decrypt(Footer.ReadRange(exePath, _footer.ManifestOffset, _footer.ManifestLength), _aes, _hmac);
            // The manifest is decrypted and then hashed, and that hash must equal the one recorded
            // in the footer before the JSON is trusted for any path or hash.
            if (!CryptoEnvelope.Sha256(manifestPlain).SequenceEqual(_footer.ManifestSha)) throw new InvalidDataException("manifest sha mismatch");
            Manifest = new JavaScriptSerializer().Deserialize<RuntimeManifest>(Encoding.UTF8.GetString(manifestPlain));
            // The manifest must name the expected product, carry a slot id and list at least one
            // immutable file, because VerifyCache passes vacuously on an empty list.
            if (Manifest == null || Manifest.product != "BBT Client" || string.IsNullOrWhiteSpace(Manifest.runtimeSlotId) || Manifest.immutableFiles == null || Manifest.immutableFiles.Count == 0) throw new InvalidDataException("manifest contract invalid");
            if (!SafeSlot(Manifest.runtimeSlotId)) throw new InvalidDataException("runtime slot invalid");
            // An environment variable can redirect the cache base away from the local application
            // data folder.
            string local = Environment.GetEnvironmentVariable("BBT_PROTECTED_LOCALAPPDATA_OVERRIDE");
            if (string.IsNullOrWhiteSpace(local)) local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            BaseDir = Path.Combine(local, "BBT");
            string rootDir = Path.Combine(BaseDir, "r");
            RuntimeRoot = Path.Combine(rootDir, Manifest.runtimeSlotId);
            // The process id in the temp name keeps concurrent extractions from sharing a folder,
            // and the ".x-SLOT-" prefix lets CleanupStaleTemps find leftovers.
            TempRoot = Path.Combine(rootDir, ".x-" + Manifest.runtimeSlotId + "-" + Process.GetCurrentProcess().Id);
            LogPath = Path.Combine(BaseDir, "l", "b.log");
            LeasePath = Path.Combine(rootDir, "." + Manifest.runtimeSlotId + ".lease");
            Log = new BootstrapLog(LogPath);
        }
        /// <summary>
        /// The slot id must be 6 to 32 characters of A–Z or 0–9, because it becomes part of
        /// directory, file and mutex names. "AB12CD" passes, while "ab12cd" or "AB/12CD" fail.
        /// </summary>
        private static bool SafeSlot(string s) { return s.Length >= 6 && s.Length <= 32 && s.All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')); }

        internal bool VerifyCache(string root)
        {
            try
            {
                // The cache is valid only if every listed file exists, has the exact size and has
                // a matching hash. The cheap size check runs before the file is hashed.
                foreach (var f in Manifest.immutableFiles)
                {
                    string rel = CleanRelative(f.path);
                    string p = Path.Combine(root, rel);
                    var fi = new FileInfo(p);
                    if (!fi.Exists || fi.Length != f.size) return false;
                    if (!string.Equals(HashFile(p), f.sha256, StringComparison.OrdinalIgnoreCase)) return false;
                }
                // An unsafe path from CleanRelative, or any I/O error, is caught and reported as
                // an invalid cache rather than thrown.
                return File.Exists(Path.Combine(root, CleanRelative(Manifest.runtime.entrypoint)));
            }
            catch { return false; }
        }

        internal void ClearCacheSafe()
        {
            SafeDelete(RuntimeRoot);
            try { if (File.Exists(LeasePath)) File.Delete(LeasePath); }
            catch { }
        }

        internal bool VerifyEmbeddedPayload()
        {
            try
            {
                // This repeats the payload check from Prepare, but reports any failure as false
                // instead of throwing. The decrypted hash must match both the footer and the
                // manifest's hex value.
                byte[] payload = CryptoEnvelope.Decrypt(Footer.ReadRange(ExePath, _footer.PayloadOffset, _footer.PayloadLength), _aes, _hmac);
                byte[] sha = CryptoEnvelope.Sha256(payload);
                return sha.SequenceEqual(_footer.PayloadSha) && string.Equals(CryptoEnvelope.Hex(sha), Manifest.payloadZipSha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal void WriteLease()
        {
            // The lease records the process id, the UTC time in round-trip format and the build
            // id. Failure to write it is ignored.
            try { Directory.CreateDirectory(Path.GetDirectoryName(LeasePath)); File.WriteAllText(LeasePath, "pid=" + Process.GetCurrentProcess().Id + "\nutc=" + DateTime.UtcNow.ToString("O") + "\nbuild=" + Manifest.buildId + "\n"); }
            catch { }
        }

        internal void RemoveLease()
        {
            try { if (File.Exists(LeasePath)) File.Delete(LeasePath); }
            catch { }
        }

        private void CleanupStaleTemps()
        {
            try
            {
                string rootDir = Path.GetDirectoryName(RuntimeRoot);
                if (!Directory.Exists(rootDir)) return;
                // Every temp folder for this slot is removed, whichever process made it. The mutex
                // held by Main keeps another bootstrap for the same slot from running at the same
                // time.
                foreach (string d in Directory.GetDirectories(rootDir, ".x-" + Manifest.runtimeSlotId + "-*"))
                    SafeDelete(d);
            }
            catch (Exception ex) { Log.Write("TEMP_CLEANUP_WARNING " + ex.GetType().Name); }
        }

        internal void Prepare(Action<string> status)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RuntimeRoot));
            CleanupStaleTemps();
            status("checking_cached_runtime"); Log.Write("BOOTSTRAP_START buildId=" + Manifest.buildId + " slot=" + Manifest.runtimeSlotId);
            // A valid cache returns early, so decryption and extraction happen only when the cache
            // is missing or damaged.
            if (VerifyCache(RuntimeRoot)) { status("verifying_runtime"); Log.Write("CACHE_VALID_REUSE"); return; }
            if (Directory.Exists(RuntimeRoot))
            {
                status("repairing_runtime"); Log.Write("CACHE_INVALID_REPAIR"); SafeDelete(RuntimeRoot);
            }
            // The process's own temp folder is cleared so extraction starts from an empty
            // directory.
            SafeDelete(TempRoot);
            status("checking_release_integrity");
            byte[] zipBytes = CryptoEnvelope.Decrypt(Footer.ReadRange(ExePath, _footer.PayloadOffset, _footer.PayloadLength), _aes, _hmac);
            byte[] payloadSha = CryptoEnvelope.Sha256(zipBytes);
            if (!payloadSha.SequenceEqual(_footer.PayloadSha) || !string.Equals(CryptoEnvelope.Hex(payloadSha), Manifest.payloadZipSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("payload sha mismatch");
            // Extraction goes into the temp folder, so a partial or failed unpack never sits at
            // RuntimeRoot.
            status("preparing_runtime"); ExtractPayload(zipBytes, TempRoot);
            status("verifying_runtime"); if (!VerifyCache(TempRoot)) throw new InvalidDataException("extracted runtime verification failed");
            // Directory.Move needs RuntimeRoot to be absent, which the earlier delete of a damaged
            // cache provides. The tree is then checked again at its final path.
            Directory.Move(TempRoot, RuntimeRoot);
            if (!VerifyCache(RuntimeRoot)) { SafeDelete(RuntimeRoot); throw new InvalidDataException("promoted runtime verification failed"); }
            Log.Write("CACHE_EXTRACTED_AND_VERIFIED");
        }

        private void ExtractPayload(byte[] zipBytes, string dst)
        {
            Directory.CreateDirectory(dst);
            // The prefix is normalized to forward slashes with one trailing slash. For example, a
            // prefix "Client\" becomes "Client/", so the entry "Client/bin/a.jar" gives the
            // relative path "bin/a.jar".
            string root = (Manifest.runtime.rootPrefix ?? "").Replace('\\', '/').TrimEnd('/') + "/";
            using (var ms = new MemoryStream(zipBytes, false))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read, false))
            {
                foreach (var e in zip.Entries)
                {
                    string n = e.FullName.Replace('\\', '/');
                    if (!n.StartsWith(root, StringComparison.Ordinal)) throw new InvalidDataException("payload root mismatch");
                    string rel = n.Substring(root.Length);
                    // The entry equal to the prefix itself leaves nothing relative and is skipped.
                    if (string.IsNullOrEmpty(rel)) continue;
                    // A directory entry drops its one trailing slash first, since CleanRelative
                    // refuses the empty segment it would leave.
                    string clean = CleanRelative(n.EndsWith("/") ? rel.Substring(0, rel.Length - 1) : rel);
                    // For archives made on Unix, the top four bits of the external attributes hold
                    // the file type, and 0xA marks a symbolic link.
                    if ((e.ExternalAttributes & unchecked((int)0xF0000000)) == unchecked((int)0xA0000000)) throw new InvalidDataException("symlink entry rejected");
                    string outPath = Path.GetFullPath(Path.Combine(dst, clean));
                    string full = Path.GetFullPath(dst), sep = Path.DirectorySeparatorChar + "";
                    // Apart from CleanRelative, the resolved path must lie strictly inside dst,
                    // followed by a separator, so an entry cannot write outside the temp folder.
                    if (!outPath.StartsWith(full + sep, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("zip slip rejected");
                    if (n.EndsWith("/")) { Directory.CreateDirectory(outPath); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    // FileMode.Create overwrites any existing file, so a repeated entry name keeps
                    // the last copy.
                    using (Stream src = e.Open()) using (FileStream dstStream = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None)) src.CopyTo(dstStream);
                }
            }
        }

        internal void Launch()
        {
            string entry = Path.Combine(RuntimeRoot, CleanRelative(Manifest.runtime.entrypoint));
            // Launch requires the bundled javaw.exe in this fixed subfolder as well as the entry
            // point, even though only the entry point is started.
            string javaw = Path.Combine(RuntimeRoot, "BBT Client Engine", "jre", "bin", "javaw.exe");
            if (!File.Exists(javaw)) throw new FileNotFoundException("bundled JRE missing", javaw);
            if (!File.Exists(entry)) throw new FileNotFoundException("entrypoint missing", entry);
            // When the variable equals "1", the start target is replaced by a fixed fixture path
            // inside RuntimeRoot, and the log line records which target was used.
            bool failureFixture = Environment.GetEnvironmentVariable("BBT_PROTECTED_TEST_LAUNCH_FAIL") == "1";
            string launchTarget = failureFixture ? Path.Combine(RuntimeRoot, ".qa-missing-launch-fixture.exe") : entry;
            Log.Write("CLIENT_LAUNCH_REQUEST");
            Log.Write("CLIENT_LAUNCH_ATTEMPT controlled_fixture=" + failureFixture);
            try
            {
                // UseShellExecute opens the entry point through its file association, with
                // RuntimeRoot as the working directory.
                Process.Start(new ProcessStartInfo { FileName = launchTarget, WorkingDirectory = RuntimeRoot, UseShellExecute = true });
                Log.Write("CLIENT_LAUNCHED");
            }
            catch (Exception ex)
            {
                Log.Write("CLIENT_LAUNCH_FAILED type=" + ex.GetType().Name);
                // The original exception is kept as the inner exception, and only its type name is
                // logged.
                throw new ClientLaunchException("client process start failed", ex);
            }
        }

        private void SafeDelete(string path)
        {
            try
            {
                // Deletion is allowed only below BaseDir\r plus a separator. So "r" itself and
                // anything outside it are refused, and a refusal is logged, not thrown.
                string root = Path.GetFullPath(Path.Combine(BaseDir, "r")) + Path.DirectorySeparatorChar;
                string p = Path.GetFullPath(path);
                if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("unsafe delete path");
                if (Directory.Exists(p)) Directory.Delete(p, true);
            }
            catch (Exception ex)
            {
                // Errors never leave this method; logging is skipped only when Log is null.
                if (Log != null) Log.Write("CLEANUP_WARNING " + ex.GetType().Name);
            }
        }
        private static string CleanRelative(string rel)
        {
            // Empty, rooted and colon-containing paths are refused, which covers drive letters and
            // NTFS stream names.
            if (string.IsNullOrWhiteSpace(rel) || Path.IsPathRooted(rel) || rel.Contains(":")) throw new InvalidDataException("unsafe path");
            var parts = rel.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
            // Splitting on both separators means a "..", a ".", or an empty segment from "a//b" or
            // a trailing slash makes the whole path unsafe. For example, "jre/bin/x" comes back as
            // "jre\bin\x" on Windows.
            if (parts.Any(x => x == ".." || x == "." || x.Length == 0)) throw new InvalidDataException("unsafe path");
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
        /// <summary>
        /// The file is hashed as a stream rather than read into memory. Callers compare the hex
        /// result without regard to case.
        /// </summary>
        private static string HashFile(string p) { using (var fs = File.OpenRead(p)) using (var sha = SHA256.Create()) return CryptoEnvelope.Hex(sha.ComputeHash(fs)); }
    }
}
