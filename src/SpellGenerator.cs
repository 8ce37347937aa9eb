/*
 * Finds frequency-list words within one edit of a mistyped word, or two edits for words of six or
 * more letters, and orders them by typing cost minus frequency and context bonuses. Distance is a
 * bounded edit distance that counts adjacent transpositions and uses thread-static rolling rows
 * with an early exit once the bound is exceeded; Candidates uses it as a filter before the
 * costlier TypingCost, and the decoder uses it as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KeyReverse
{
    /// <summary>
    /// Кандидаты правки слова, в котором опечатка сделала его невалидным:
    /// слова частотного списка на расстоянии одной опечатки (в длинном слове — двух):
    /// пропущенная, лишняя, замена или перестановка. Кандидаты упорядочены
    /// по стоимости набора с учётом частоты и контекста.
    /// </summary>
    internal static class SpellGenerator
    {
        public static bool Enabled = true;
        /// <summary>
        /// The buffers are thread-static so concurrent calls never share rows; they grow with eight
        /// spare slots and never shrink.
        /// </summary>
        [ThreadStatic] static int[] _a, _b, _c; // три буфера строк Distance: предыдущая, текущая и позапрошлая
        internal static int Distance(string s, string t, int max)
        {
            int n = s.Length, m = t.Length;
            // A length difference above max already proves the distance exceeds max.
            if (Math.Abs(n - m) > max) return max + 1;
            if (_a == null || _a.Length < m + 1) { _a = new int[m + 1 + 8]; _b = new int[m + 1 + 8]; _c = new int[m + 1 + 8]; }
            int[] pp = _a, prev = _b, cur = _c;
            for (int j = 0; j <= m; j++) prev[j] = j;
            int prevMin = 0;
            for (int i = 1; i <= n; i++)
            {
                cur[0] = i;
                int rowMin = i;
                for (int j = 1; j <= m; j++)
                {
                    int c = s[i - 1] == t[j - 1] ? 0 : 1;
                    int v = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + c);
                    // An adjacent swap costs 1, taken from two rows back; e.g. «мир» vs «мри»
                    // gives 1 rather than 2.
                    if (i > 1 && j > 1 && s[i - 1] == t[j - 2] && s[i - 2] == t[j - 1])
                        v = Math.Min(v, pp[j - 2] + 1);
                    cur[j] = v;
                    if (v < rowMin) rowMin = v;
                }
                // Both the current and previous row minima must exceed max, because a
                // transposition can still draw on the previous row.
                if (Math.Min(rowMin, prevMin) > max) return max + 1;
                prevMin = rowMin;
                // Rotates the rows: the previous row becomes the one two back, the current row
                // becomes the previous one, and the oldest buffer is reused.
                int[] tmp = pp; pp = prev; prev = cur; cur = tmp;
            }
            // prev holds the last computed row; for an empty s this is row 0, giving m.
            return prev[m];
        }
        public static List<string> Candidates(string word, Lang lang, int max)
        {
            var res = new List<string>();
            // Only words of 4..20 letters in the given script are handled; otherwise the list is
            // empty.
            if (!Enabled || string.IsNullOrEmpty(word) || word.Length < 4 || word.Length > 20) return res;
            string s = word.ToLowerInvariant().Replace('ё', 'е');
            if (!s.All(char.IsLetter) || LayoutConverter.ScriptOf(s) != lang) return res;
            var list = FreqModel.List(lang);
            if (list.Length == 0) return res;
            // длинное слово допускает расстояние 2
            int maxDist = s.Length >= 6 ? 2 : 1;
            double maxCost = s.Length >= 6 ? 2.4 : 1.6;
            var scored = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < list.Length; i++)
            {
                string c = list[i];
                if (Math.Abs(c.Length - s.Length) > maxDist || c.Length < 3) continue;
                // The word itself is never its own candidate.
                if (c == s) continue;
                if (Distance(s, c, maxDist) > maxDist) continue;
                double cost = SpellService.TypingCost(s, c);
                if (cost > maxCost + 1e-9) continue;
                scored.Add(new KeyValuePair<string, double>(c, cost - FreqModel.Bonus(c, lang) - Bigrams.CtxBonus(c, lang)));
            }
            // Sorts by ascending adjusted score and keeps at most max words.
            scored.Sort((x, y) => x.Value.CompareTo(y.Value));
            for (int i = 0; i < scored.Count && i < max; i++) res.Add(scored[i].Key);
            return res;
        }
    }
}
