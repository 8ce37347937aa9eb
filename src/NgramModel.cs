/*
 * Loads one letter n-gram table per language from embedded resources, preferring gzip-compressed
 * four-letter tables and falling back to raw ones. It then scores words by looking up each run of
 * letters. Each letter maps to its alphabet index plus one, with 0 used as word-boundary padding,
 * and a table byte b scores as -b/16. Worst returns the lowest single window score and works only
 * with a four-letter table. Score averages over all windows and also accepts a three-letter table.
 * Both return -99 for a missing table, an empty word or a character outside the alphabet.
 */
using System;
using System.IO;
using System.Reflection;

namespace KeyReverse
{
    /// <summary>Статистика правдоподобности слов: насколько часто такие сочетания букв
    /// встречаются в хороших образцах. По ней угадывают ошибки, которых нет в словаре.</summary>
    internal static class NgramModel
    {
        /// <summary>
        /// Lowercase letters without ё; the scorers fold ё into е before lookup.
        /// </summary>
        private const string RuAlpha = "абвгдежзийклмнопрстуфхцчшщъыьэюя";   // строчные
        private const string EnAlpha = "abcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Remains null when neither resource for that language exists, and IsAvailable then
        /// reports false.
        /// </summary>
        private static byte[] _ru, _en;
        private static bool _loaded;

        private static byte[] Read(string name)
        {
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    var buf = new byte[s.Length];
                    int got = 0;
                    // Stream.Read may return fewer bytes than asked, so reading repeats; if the
                    // stream ends early, the rest of the buffer stays zero.
                    while (got < buf.Length)
                    {
                        int r = s.Read(buf, got, buf.Length - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    return buf;
                }
            }
            catch { return null; }
        }

        private static void Load()
        {
            if (_loaded) return;
            _ru = ReadGz("ngram4_ru.gz") ?? Read("ngram_ru.bin");
            _en = ReadGz("ngram4_en.gz") ?? Read("ngram_en.bin");
            // Set even when both reads failed, so missing resources are not searched again on
            // later calls.
            _loaded = true;
        }

        private static byte[] ReadGz(string name)
        {
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    using (var gz = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress))
                    using (var mem = new MemoryStream())
                    {
                        gz.CopyTo(mem);
                        return mem.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        public static bool IsAvailable { get { Load(); return _ru != null && _en != null; } }

        /// <summary>Худшая оценка самой «неправдоподобной» четвёрки подряд — точнее отделяет ошибку от слова.</summary>
        public static double Worst(string word, Lang lang)
        {
            Load();
            string alpha = lang == Lang.Ru ? RuAlpha : EnAlpha;
            byte[] table = lang == Lang.Ru ? _ru : _en;
            if (table == null || string.IsNullOrEmpty(word)) return -99;
            int n = alpha.Length + 1;
            // A four-letter table has n^4 entries: 33^4 = 1,185,921 bytes for Russian and 27^4 =
            // 531,441 for English.
            if (table.Length != n * n * n * n) return -99; // таблица не из четвёрок — на ней считать нельзя
            var idx = new int[word.Length + 4];
            // Three leading zeros act as start padding; one trailing zero marks the end.
            int m = 3;
            foreach (char raw in word)
            {
                char c = char.ToLowerInvariant(raw); if (c == 'ё') c = 'е';
                int i = alpha.IndexOf(c); if (i < 0) return -99;
                idx[m++] = i + 1;
            }
            idx[m++] = 0;
            double worst = 0;
            for (int p = 3; p < m; p++)
            {
                // The four indices form a base-n number. Scores are never above 0, so the minimum
                // is tracked. For "да" the indices are 0,0,0,5,1,0, giving windows that end at p =
                // 3, 4 and 5.
                double s = -table[((idx[p - 3] * n + idx[p - 2]) * n + idx[p - 1]) * n + idx[p]] / 16.0;
                if (s < worst) worst = s;
            }
            return worst;
        }

        /// <summary>Средняя оценка по всем четвёркам (или тройкам) букв слова.</summary>
        public static double Score(string word, Lang lang)
        {
            Load();
            string alpha = lang == Lang.Ru ? RuAlpha : EnAlpha;
            byte[] table = lang == Lang.Ru ? _ru : _en;
            if (table == null || string.IsNullOrEmpty(word)) return -99;
            int n = alpha.Length + 1;
            // Any other table size is treated as a three-letter table, with no further size check.
            bool quad = table.Length == n * n * n * n;   // таблица из четвёрок букв
            int pad = quad ? 3 : 2;
            var idx = new int[word.Length + pad + 1];
            int m = pad;
            foreach (char raw in word)
            {
                char c = char.ToLowerInvariant(raw);
                if (c == 'ё') c = 'е';
                int i = alpha.IndexOf(c);
                if (i < 0) return -99;   // неизвестный символ (цифра/пробел) — не угадывать
                idx[m++] = i + 1;
            }
            idx[m++] = 0;
            double s = 0;
            if (quad)
            {
                for (int p = 3; p < m; p++)
                    s += -table[((idx[p - 3] * n + idx[p - 2]) * n + idx[p - 1]) * n + idx[p]] / 16.0;
                // Divides by the window count, which is the word length plus one, so words of
                // different length stay comparable.
                return s / (m - 3);
            }
            for (int p = 2; p < m; p++)
                s += -table[(idx[p - 2] * n + idx[p - 1]) * n + idx[p]] / 16.0;
            // The same average for three-letter windows, which use two start zeros instead of
            // three.
            return s / (m - 2);
        }
    }
}
