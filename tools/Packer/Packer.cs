/*
 * Writes a release package onto a bare bootstrap exe: Packer EXE CLIENT_DIR SLOT BUILD_ID
 * ENTRYPOINT OUT. The client folder is zipped with every entry under RootPrefix, the manifest lists
 * each file with its size and SHA-256, and both are sealed with the BuildSecrets keys.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: InternalsVisibleTo("Tests")]

namespace JALVILOR.BBTClient.ProtectedBootstrap
{
    internal static class Packer
    {
        /// <summary>
        /// Every zip entry starts with this folder, and the manifest records it as
        /// runtime.rootPrefix.
        /// </summary>
        internal const string RootPrefix = "client";

        private static int Main(string[] args)
        {
            // A wrong argument count returns 2 and writes nothing.
            if (args.Length != 6) { Console.Error.WriteLine("usage: Packer EXE CLIENT_DIR SLOT BUILD_ID ENTRYPOINT OUT"); return 2; }
            // The zip is built once, so its manifest hash and footer hash describe the exact bytes
            // that get sealed.
            byte[] zip = Zip(args[1]);
            Pack(args[0], Manifest(args[1], args[2], args[3], args[4], zip), zip, args[5]);
            Console.WriteLine("packed " + args[5]);
            return 0;
        }

        /// <summary>
        /// Forward slashes and ordinal order keep the zip and the manifest in the same order on
        /// every OS; for example "BBT Client Engine/…" sorts before "BBTClient.exe" because a space
        /// (0x20) is below 'C'.
        /// </summary>
        private static string[] Files(string dir) { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray(); }

        internal static byte[] Zip(string dir)
        {
            var ms = new MemoryStream();
            // The archive must be disposed before ToArray so its central directory is written;
            // leaveOpen keeps ms readable after that.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (string rel in Files(dir))
                    using (var dst = zip.CreateEntry(RootPrefix + "/" + rel).Open()) using (var src = File.OpenRead(Path.Combine(dir, rel))) src.CopyTo(dst);
            return ms.ToArray();
        }

        internal static RuntimeManifest Manifest(string dir, string slot, string buildId, string entrypoint, byte[] zip)
        {
            return new RuntimeManifest
            {
                product = "BBT Client", runtimeSlotId = slot, buildId = buildId, payloadZipSha256 = CryptoEnvelope.Hex(CryptoEnvelope.Sha256(zip)),
                immutableFiles = Files(dir).Select(f => { byte[] b = File.ReadAllBytes(Path.Combine(dir, f)); return new ManifestFile { path = f, size = b.Length, sha256 = CryptoEnvelope.Hex(CryptoEnvelope.Sha256(b)) }; }).ToList(),
                runtime = new RuntimeInfo { entrypoint = entrypoint, rootPrefix = RootPrefix },
            };
        }

        /// <summary>Writes exe, encrypted manifest, encrypted zip and footer to outPath.</summary>
        internal static void Pack(string exe, RuntimeManifest manifest, byte[] zip, string outPath)
        {
            // Each key is the byte-wise XOR of its two 32-byte halves.
            byte[] aes = CryptoEnvelope.Xor(BuildSecrets.AesA, BuildSecrets.AesB), hmac = CryptoEnvelope.Xor(BuildSecrets.HmacA, BuildSecrets.HmacB);
            // IncludeFields is needed because the manifest types use public fields, which
            // System.Text.Json skips by default.
            byte[] bare = File.ReadAllBytes(exe), plain = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { IncludeFields = true });
            byte[] m = CryptoEnvelope.Encrypt(plain, aes, hmac), p = CryptoEnvelope.Encrypt(zip, aes, hmac);
            // The footer hashes are over the plaintext JSON and zip, not the envelopes; with a
            // 1000-byte exe and a 512-byte manifest envelope, the manifest sits at 1000 and the
            // payload at 1512.
            var footer = new Footer { ManifestOffset = bare.Length, ManifestLength = m.Length, ManifestSha = CryptoEnvelope.Sha256(plain), PayloadOffset = bare.Length + m.Length, PayloadLength = p.Length, PayloadSha = CryptoEnvelope.Sha256(zip) };
            // GetFullPath gives a bare file name a real directory; GetDirectoryName of the bare
            // name would be empty, which CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
            File.WriteAllBytes(outPath, bare.Concat(m).Concat(p).Concat(footer.ToBytes()).ToArray());
        }
    }
}
