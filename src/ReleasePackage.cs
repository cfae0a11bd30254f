/*
 * The release package format, compiled by both the bootstrap and tools/Packer. A packed exe is the
 * bare exe, then the encrypted manifest, then the encrypted payload zip, then a fixed 104-byte
 * footer. Each encrypted block is an envelope: a 16-byte IV, AES-256-CBC ciphertext, and a 32-byte
 * HMAC-SHA256 tag over IV and ciphertext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace JALVILOR.BBTClient.ProtectedBootstrap
{
    internal static class BuildSecrets
    {
        internal static readonly byte[] AesA = { 0xED, 0x59, 0xED, 0x2D, 0x00, 0x30, 0x9D, 0x56, 0xF6, 0xEB, 0xF6, 0x6F, 0x0C, 0x2F, 0xC7, 0xDE, 0x87, 0xEA, 0xDD, 0x1C, 0x22, 0xBD, 0x81, 0xFD, 0x62, 0xD9, 0xBD, 0x5A, 0xA0, 0x5E, 0x9C, 0x77 };
        internal static readonly byte[] AesB = { 0x01, 0x20, 0xE3, 0x09, 0x20, 0x12, 0x61, 0x01, 0x1C, 0xB1, 0xAA, 0x47, 0x16, 0xA8, 0xCC, 0xFC, 0xD1, 0xD0, 0x0B, 0x07, 0xEE, 0x70, 0x56, 0x70, 0x73, 0x24, 0x82, 0x71, 0xA3, 0xCB, 0x96, 0x00 };
        internal static readonly byte[] HmacA = { 0x38, 0xAB, 0xA0, 0xBB, 0xDD, 0xAE, 0x58, 0x82, 0x8E, 0xFD, 0x0D, 0x12, 0xEE, 0xB3, 0x23, 0x19, 0x14, 0x81, 0xD4, 0x51, 0x5C, 0x21, 0x64, 0x12, 0x67, 0xA7, 0xE7, 0x59, 0x5E, 0xB3, 0xC4, 0x78 };
        internal static readonly byte[] HmacB = { 0xCF, 0x6B, 0x0B, 0x93, 0xA6, 0x7D, 0xA0, 0xBC, 0xB6, 0xA2, 0xEF, 0xFF, 0x74, 0xDF, 0x8C, 0x22, 0x5B, 0x79, 0x29, 0xCA, 0xC2, 0xD2, 0x1B, 0x5D, 0x8B, 0xE0, 0x83, 0x76, 0x46, 0x2D, 0x32, 0xF2 };
    }

    internal static class CryptoEnvelope
    {
        internal static byte[] Xor(byte[] a, byte[] b) { return a.Select((x, i) => (byte)(x ^ b[i])).ToArray(); }
        internal static byte[] Sha256(byte[] data) { using (var sha = SHA256.Create()) return sha.ComputeHash(data); }
        internal static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }

        internal static byte[] Encrypt(byte[] plain, byte[] aesKey, byte[] hmacKey)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = aesKey; aes.GenerateIV();
                byte[] cipher; using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                byte[] body = aes.IV.Concat(cipher).ToArray();
                using (var h = new HMACSHA256(hmacKey)) return body.Concat(h.ComputeHash(body)).ToArray();
            }
        }

        internal static byte[] Decrypt(byte[] data, byte[] aesKey, byte[] hmacKey)
        {
            // The tag is checked over the whole envelope before any byte is decrypted, and every
            // bad envelope ends as InvalidDataException.
            if (data.Length < 64 || data.Length % 16 != 0) throw new InvalidDataException("envelope malformed");
            byte[] tag; using (var h = new HMACSHA256(hmacKey)) tag = h.ComputeHash(data, 0, data.Length - 32);
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= tag[i] ^ data[data.Length - 32 + i];
            if (diff != 0) throw new InvalidDataException("envelope tag mismatch");
            using (var aes = Aes.Create())
            {
                aes.Key = aesKey; aes.IV = data.Take(16).ToArray();
                try { using (var dec = aes.CreateDecryptor()) return dec.TransformFinalBlock(data, 16, data.Length - 48); }
                catch (CryptographicException) { throw new InvalidDataException("envelope padding invalid"); }
            }
        }
    }

    internal sealed class Footer
    {
        internal const int Size = 104;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BBTPKG01");
        internal long ManifestOffset, ManifestLength, PayloadOffset, PayloadLength;
        internal byte[] ManifestSha, PayloadSha;

        /// <summary>
        /// Reads the footer from the last 104 bytes: manifest offset, length and SHA-256, payload
        /// offset, length and SHA-256, then the marker. Both ranges must lie before the footer.
        /// </summary>
        internal static Footer Read(string path)
        {
            long fileLength = new FileInfo(path).Length;
            if (fileLength < Size) throw new InvalidDataException("footer missing");
            byte[] b = ReadRange(path, fileLength - Size, Size);
            if (!b.Skip(Size - Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("footer missing");
            var f = new Footer { ManifestOffset = BitConverter.ToInt64(b, 0), ManifestLength = BitConverter.ToInt64(b, 8), ManifestSha = b.Skip(16).Take(32).ToArray(), PayloadOffset = BitConverter.ToInt64(b, 48), PayloadLength = BitConverter.ToInt64(b, 56), PayloadSha = b.Skip(64).Take(32).ToArray() };
            foreach (var r in new[] { new[] { f.ManifestOffset, f.ManifestLength }, new[] { f.PayloadOffset, f.PayloadLength } })
                if (r[0] < 0 || r[1] < 0 || r[1] > int.MaxValue || r[0] > fileLength - Size - r[1]) throw new InvalidDataException("footer range invalid");
            return f;
        }

        internal byte[] ToBytes()
        {
            return BitConverter.GetBytes(ManifestOffset).Concat(BitConverter.GetBytes(ManifestLength)).Concat(ManifestSha).Concat(BitConverter.GetBytes(PayloadOffset)).Concat(BitConverter.GetBytes(PayloadLength)).Concat(PayloadSha).Concat(Magic).ToArray();
        }

        internal static byte[] ReadRange(string path, long offset, long length)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var b = new byte[length];
                fs.Position = offset;
                for (int n = 0, r; n < length; n += r)
                    if ((r = fs.Read(b, n, (int)length - n)) == 0) throw new InvalidDataException("range past end");
                return b;
            }
        }
    }

    /// <summary>
    /// The decrypted manifest JSON. The fields keep the JSON names, so JavaScriptSerializer and the
    /// packer's serializer bind them directly.
    /// </summary>
    internal sealed class RuntimeManifest
    {
        public string product, runtimeSlotId, buildId, payloadZipSha256;
        public List<ManifestFile> immutableFiles;
        public RuntimeInfo runtime;
    }

    internal sealed class ManifestFile { public string path, sha256; public long size; }

    internal sealed class RuntimeInfo { public string entrypoint, rootPrefix; }
}
