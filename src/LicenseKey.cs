/*
 * Packs a buyer name and issue day into a byte payload and signs it with ECDSA over SHA-256.
 * Payload plus signature is written as Crockford Base32 after the prefix, in dash-separated groups
 * of five. Verify reverses this: Decode strips separators and rebuilds the bytes, the layout and
 * version are checked, and the signature is tested against the built-in or supplied public key
 * before the name and date are read back. Any decode, length, version, import or signature failure
 * yields null instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace KeyReverse
{
    /// <summary>
    /// Ключ лицензии: «<c>KR1-XXXXX-XXXXX-...</c>».<br/>
    /// Подписанный ключ: «KR1-» + Base32(Crockford) от
    /// <c>[версия][дата выпуска][длина имени][имя][подпись]</c>. Подпись — ECDSA P-256 (SHA-256) от данных
    /// «[версия][дата выпуска][длина имени][имя]».
    /// <para/>
    /// Дата выпуска <b>зашита в состав данных и защищена подписью</b> — её нельзя передвинуть.
    /// Перестановка символов в ключе портит подпись: ключ не проходит.
    /// <para/>
    /// Открытый ключ прошит в программу. Закрытый лежит у продавца
    /// и в программу не попадает: подделать ключ, не имея его, невозможно.
    /// </summary>
    internal static class LicenseKey
    {
        public const string Prefix = "KR1";
        public const string PublicKey = "RUNTMSAAAABhOrBJ9w5S1EvaLiI7CR6OfhhEK2rLr7HcxPneUlzvcwD3B7kg2eX2sQAsTPDv0HYpF1klzEbmF0nboswRNao+";
        /// <summary>
        /// Written as the first payload byte; Verify rejects any other value there.
        /// </summary>
        private const byte Version = 1;
        /// <summary>
        /// Issue dates are stored as whole days counted from this epoch.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(2026, 1, 1);
        /// <summary>
        /// 32 symbols, so each character carries exactly 5 bits.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford Base32

        public sealed class Info
        {
            public string Name;       // имя владельца
            public DateTime Issued;   // дата выпуска (защищена подписью)
        }

        /// <summary>Данные для подписи: версия, дата выпуска и имя покупателя.</summary>
        public static byte[] Payload(string name, DateTime issued)
        {
            var n = Encoding.UTF8.GetBytes((name ?? "").Trim());
            // The length has to fit the single length byte at p[3]; an empty or whitespace-only
            // name throws.
            if (n.Length == 0 || n.Length > 120) throw new ArgumentException("Имя покупателя: от 1 до 120 байт (примерно до 60 русских букв).");
            // Clamped to fit two bytes. Dates before the epoch become day 0, and day 100 is stored
            // big-endian as p[1]=0x00, p[2]=0x64.
            int day = Math.Max(0, Math.Min(65535, (int)(issued.Date - Epoch).TotalDays));
            var p = new byte[4 + n.Length];
            p[0] = Version;
            p[1] = (byte)(day >> 8); p[2] = (byte)day;
            p[3] = (byte)n.Length;
            Array.Copy(n, 0, p, 4, n.Length);
            return p;
        }

        /// <summary>Собрать ключ: имя покупателя + закрытый ключ продавца.</summary>
        public static string Make(string name, DateTime issued, CngKey privateKey)
        {
            var payload = Payload(name, issued);
            byte[] sig;
            // For a P-256 key, SignData returns r and s of 32 bytes each, 64 in all, which is the
            // fixed signature length Verify expects.
            using (var dsa = new ECDsaCng(privateKey) { HashAlgorithm = CngAlgorithm.Sha256 })
                sig = dsa.SignData(payload);
            return Encode(payload.Concat(sig).ToArray());
        }

        /// <summary>null — ключ не подходит (неверный/подделка/чужой).</summary>
        public static Info Verify(string key, string publicKeyB64 = null)
        {
            try
            {
                var blob = Decode(key);
                // Minimum blob: version, two day bytes and the length byte, then a one-byte name
                // and a 64-byte signature.
                if (blob == null || blob.Length < 1 + 3 + 1 + 64) return null;
                int nameLen = blob[3];
                // The length must match exactly. A 3-byte name needs 4+3+64 = 71 bytes, so extra
                // or missing bytes reject the key.
                if (blob[0] != Version || blob.Length != 1 + 3 + nameLen + 64) return null;
                var payload = blob.Take(4 + nameLen).ToArray();
                var sig = blob.Skip(4 + nameLen).ToArray();
                using (var pub = CngKey.Import(Convert.FromBase64String(publicKeyB64 ?? PublicKey), CngKeyBlobFormat.EccPublicBlob))
                using (var dsa = new ECDsaCng(pub) { HashAlgorithm = CngAlgorithm.Sha256 })
                    if (!dsa.VerifyData(payload, sig)) return null;
                // Rebuilds the big-endian day written by Payload.
                int day = (payload[1] << 8) | payload[2];
                return new Info { Name = Encoding.UTF8.GetString(payload, 4, nameLen), Issued = Epoch.AddDays(day) };
            }
            catch { return null; }
        }

        // ---------- Base32 (Crockford) ----------
        private static string Encode(byte[] data)
        {
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (var b in data)
            {
                // Bits are pushed in most-significant first; characters are taken from the top
                // while at least 5 bits wait.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // Leftover bits are padded with zeros on the right. A 71-byte blob is 568 bits, giving
            // 113 full characters plus one padded character, 114 in all.
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            var outp = new StringBuilder(Prefix);
            for (int i = 0; i < sb.Length; i++)
            {
                // A dash comes before every fifth character, including the first, so the output
                // reads as the prefix followed by groups of five.
                if (i % 5 == 0) outp.Append('-');
                outp.Append(sb[i]);
            }
            return outp.ToString();
        }

        private static byte[] Decode(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            // Whitespace and dashes are removed and case is folded before the prefix check, so
            // grouping and letter case in the pasted key do not matter.
            var s = new string(key.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
            if (!s.StartsWith(Prefix)) return null;
            s = s.Substring(Prefix.Length);
            var outb = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (var ch in s)
            {
                char c = ch == 'O' ? '0' : (ch == 'I' || ch == 'L' ? '1' : ch);
                int v = Alphabet.IndexOf(c);
                if (v < 0) return null;
                buffer = (buffer << 5) | v;
                bits += 5;
                // Once 8 bits collect, a byte is emitted. The mask keeps only the unconsumed bits.
                // Trailing bits below 8, which are the encoder's padding, are dropped: 114
                // characters give 570 bits, so 71 bytes and 2 leftover bits.
                if (bits >= 8) { outb.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
                buffer &= (1 << bits) - 1;
            }
            return outb.ToArray();
        }

    }
}
