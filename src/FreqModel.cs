/*
 * Ranks Russian and English words by frequency, using gzip-compressed word lists embedded in the
 * assembly with one word per line. The base tables are built lazily by whichever of List or Rank
 * runs first, and ItWords terms are added at rank 12000. The larger X tables are filled only by
 * LoadX and are keyed by 64-bit hashes rather than strings. Every X method falls back to the base
 * table while its X table is null. Bonus and BonusX turn a rank into a 0..1 score on a log scale,
 * and an unknown word scores 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace KeyReverse
{
    /// <summary>Частотный словарь: позиция в списке (1 = самое частое слово).</summary>
    internal static class FreqModel
    {
        /// <summary>
        /// Map a normalized word (lower-case, ё written as е) to its 1-based rank. The lists hold
        /// the same words sorted by rank.
        /// </summary>
        static Dictionary<string, int> _ru, _en;
        static string[] _ruList, _enList;

        /// <summary>
        /// Null until ReadX returns a table for that language. While null, RankX, BonusX and ListX
        /// use the base table.
        /// </summary>
        static volatile XList _xRu, _xEn;

        public static string[] List(Lang lang)
        {
            if (lang == Lang.Ru)
                return _ruList ?? (_ruList = (_ru ?? (_ru = Load("freq_ru.gz", Lang.Ru))).OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray());
            return _enList ?? (_enList = (_en ?? (_en = Load("freq_en.gz", Lang.En))).OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray());
        }

        static Dictionary<string, int> Load(string name, Lang lang)
        {
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (res == null) return d;
                    using (var gz = new GZipStream(res, CompressionMode.Decompress))
                    using (var sr = new StreamReader(gz, Encoding.UTF8))
                    {
                        string line; int rank = 1;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Rank applies the same normalization to its input, which lets the two
                            // sides match.
                            line = line.Trim().ToLowerInvariant().Replace('ё', 'е');
                            if (line.Length == 0) continue;
                            if (!d.ContainsKey(line)) d[line] = rank;
                            rank++;
                        }
                    }
                }
            }
            catch { }
            try
            {
                foreach (var it in ItWords.Words(lang))
                {
                    if (it.Length < 4) continue;
                    // IT words of four or more characters are raised to 12000 when absent or
                    // ranked worse. A word at rank 30000 becomes 12000, while one at rank 500
                    // stays at 500.
                    int ex; if (!d.TryGetValue(it, out ex) || ex > 12000) d[it] = 12000;
                }
            }
            catch { }
            return d;
        }

        public static int Rank(string word, Lang lang)
        {
            if (string.IsNullOrEmpty(word)) return 0;
            Dictionary<string, int> d = lang == Lang.Ru ? (_ru ?? (_ru = Load("freq_ru.gz", Lang.Ru)))
                                                       : (_en ?? (_en = Load("freq_en.gz", Lang.En)));
            int r;
            // Returns 0 when the word is not found, and Bonus treats that as no bonus.
            return d.TryGetValue(word.ToLowerInvariant().Replace('ё', 'е'), out r) ? r : 0;
        }

        /* ===== X-словарь: freqx (Leipzig) с фоллбэком: слово вне freqx, но из IT-списка,
           ранжируется уровнем core (≈12000): "atomicity", "промпт", "кофе" ===== */

        sealed class XList { public Dictionary<long, int> Rank; public string[] Top; public int Count; }

        public const int ScanX = 150000;

        public static void LoadX()
        {
            // A missing resource leaves the field null, so a later call tries again. ReadX catches
            // nothing, so a read error reaches the caller.
            if (_xRu == null) _xRu = ReadX("freqx_ru.gz", Lang.Ru);
            if (_xEn == null) _xEn = ReadX("freqx_en.gz", Lang.En);
        }

        public static bool HasX(Lang lang) { return (lang == Lang.Ru ? _xRu : _xEn) != null; }

        /// <summary>FNV-1a 64: список словарей мегабайтный, строки в HashSet/Dictionary
        /// аллоцируют каждую; в проверках это миллионы аллокаций.</summary>
        static long Hash(string w)
        {
            ulong h = 14695981039346656037UL;
            // Hashes each UTF-16 char. If two words collide, the later word is skipped and the
            // first rank is kept.
            foreach (char c in w) { h = (h ^ c) * 1099511628211UL; }
            return (long)h;
        }

        static XList ReadX(string name, Lang lang)
        {
            using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (res == null) return null;
                using (var gz = new GZipStream(res, CompressionMode.Decompress))
                using (var sr = new StreamReader(gz, Encoding.UTF8))
                {
                    var d = new Dictionary<long, int>(400000);
                    var top = new List<string>(ScanX);
                    string line; int rank = 0;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;
                        // Counts every non-empty line, duplicates included, so Count is the scale
                        // that BonusX divides by.
                        rank++;
                        long h = Hash(line);
                        if (!d.ContainsKey(h)) d[h] = rank;
                        // Top keeps the first ScanX lines in file order.
                        if (top.Count < ScanX) top.Add(line);
                    }
                    return new XList { Rank = d, Top = top.ToArray(), Count = rank };
                }
            }
        }

        public static int RankX(string word, Lang lang)
        {
            if (string.IsNullOrEmpty(word)) return 0;
            XList x = (lang == Lang.Ru ? _xRu : _xEn);
            // Without an X table, the rank comes from the base table.
            if (x == null) return Rank(word, lang);
            int r;
            string k = word.ToLowerInvariant().Replace('ё', 'е');
            if (x.Rank.TryGetValue(Hash(k), out r)) return r;
            /* не из словаря, но IT-слово: уровень core-списка (≈12000) вместо "нет в
               списке". */
            if (ItWords.Is(word, lang)) return 12000;
            return 0;
        }

        public static double BonusX(string word, Lang lang)
        {
            XList x = (lang == Lang.Ru ? _xRu : _xEn);
            if (x == null) return Bonus(word, lang);
            int r = RankX(word, lang);
            if (r <= 0) return 0;
            // If Count is 999999, the divisor is 6. Rank 1000 then gives 1 − 3/6 = 0.5, and rank 1
            // gives 1.
            double b = 1.0 - Math.Log10(r) / Math.Log10(x.Count + 1.0);
            return b < 0 ? 0 : b;
        }

        public static string[] ListX(Lang lang)
        {
            XList x = (lang == Lang.Ru ? _xRu : _xEn);
            return x == null ? List(lang) : x.Top;
        }

        /// <summary>0..1: чем частотнее слово, тем больше бонус.</summary>
        public static double Bonus(string word, Lang lang)
        {
            int r = Rank(word, lang);
            if (r <= 0) return 0;
            // логарифмический тариф (1 − log10(rank)/log10(45000)).
            double b = 1.0 - Math.Log10(r) / Math.Log10(45000);
            return b < 0 ? 0 : b;
        }
    }
}
