/*
 * Recovers a dictionary word from a mistyped one, either in the current layout or after converting
 * the keystrokes to the other layout. Word lists from FreqModel are split into buckets by length
 * with letter-set bitmasks; the buckets are built lazily under a shared lock and cached per
 * language. Scan walks the buckets within two letters of the input length, prefilters by mask,
 * checks an edit distance of at most 2 and records the cheapest typing cost. Candidates merges
 * these results with spell-service suggestions and with scans of the word minus one suspicious
 * letter, and Ranked turns costs into scores. Decode, DecodeConverted and DecodeWord examine the
 * six best scores, pass them through budget, rarity, IT-list and layout-margin gates, and return
 * the first survivor or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace KeyReverse
{
    /// <summary>
    /// Распознавание правильно набранного слова, в котором опечатка сделала его
    /// невалидным. Слово может быть написано как в своей раскладке («прумер» → пример),
    /// так и в чужой («ghbdsn» → привет).
    /// </summary>
    internal static class SpellDecoder
    {
        // Включать ли весь разбор.
        public static bool Enabled = true;
        /// <summary>
        /// Thresholds on NgramModel.Worst of the typed text: a rare candidate is rejected when the
        /// worst spot is above BrokenSpot, and a costly IT-list candidate when it is above
        /// ItBroken.
        /// </summary>
        public static double BrokenSpot = -6.0;
        public static double ItBroken = -5.0;
        /// <summary>
        /// Edit budget for words longer than seven letters; see Budget.
        /// </summary>
        public static double LongBudget = 3.3;
        /// <summary>
        /// Enables the extra scans in Candidates of a word of seven or more letters with one letter
        /// removed.
        /// </summary>
        public static bool Deep = true;
        // Редкое слово (нет в списке частотных).
        public static double RareMaxCost = 1;
        /// <summary>
        /// _byLen caches buckets of the working list and _byLenX buckets of the extended list,
        /// keyed by language; both are filled under Lock and are never cleared.
        /// </summary>
        static readonly Dictionary<Lang, Bucket[]> _byLen = new Dictionary<Lang, Bucket[]>();
        static readonly Dictionary<Lang, Bucket[]> _byLenX = new Dictionary<Lang, Bucket[]>();
        static readonly object Lock = new object();

        // Битовая маска состава: быстрый отсев кандидатов одного расстояния.
        sealed class Bucket { public string[] Words; public ulong[] Masks; }

        /// <summary>
        /// When set, T appends an indented diagnostic line for each decision in Decode; null turns
        /// tracing off.
        /// </summary>
        public static StringBuilder Trace;
        static void T(string x) { if (Trace != null) Trace.AppendLine("      " + x); }

        /// <summary>
        /// Sets one bit per distinct letter, so repeated letters count once: Russian а..я map to
        /// bits 0..31, Latin a..z to 0..25, ё to bit 5 (the bit of е), and anything else to bit 63.
        /// For example, «кот» sets bits 10, 14 and 18.
        /// </summary>
        static ulong Mask(string w)
        {
            ulong m = 0;
            foreach (var ch in w)
            {
                int k = ch >= 'а' && ch <= 'я' ? ch - 'а' : ch >= 'a' && ch <= 'z' ? ch - 'a' : ch == 'ё' ? 5 : 63;
                m |= 1UL << k;
            }
            return m;
        }
        /// <summary>
        /// Counts set bits by clearing the lowest one each pass; 0b1011 takes three passes and
        /// gives 3.
        /// </summary>
        static int Bits(ulong x) { int n = 0; while (x != 0) { x &= x - 1; n++; } return n; }

        // Расширенный список слов, если он есть; иначе рабочий.
        static Bucket[] ByLenX(Lang lang)
        {
            // Without an extended list the working-list buckets are returned, so no separate copy
            // is built.
            if (!FreqModel.HasX(lang)) return ByLen(lang);
            lock (Lock)
            {
                Bucket[] b;
                if (_byLenX.TryGetValue(lang, out b)) return b;
                b = Build(FreqModel.ListX(lang), lang);
                _byLenX[lang] = b;
                return b;
            }
        }
        // Заранее строит расширенные списки обеих раскладок.
        public static void WarmX() { ByLenX(Lang.Ru); ByLenX(Lang.En); }

        static Bucket[] ByLen(Lang lang)
        {
            lock (Lock)
            {
                Bucket[] b;
                if (_byLen.TryGetValue(lang, out b)) return b;
                b = Build(FreqModel.List(lang), lang);
                _byLen[lang] = b;
                return b;
            }
        }
        /// <summary>
        /// Sorts words into 32 slots by length, dropping words shorter than three letters, of 32 or
        /// more letters, with non-letters or in another script; slots 0..2 therefore stay empty.
        /// Masks[i] always belongs to Words[i].
        /// </summary>
        static Bucket[] Build(IEnumerable<string> words, Lang lang)
        {
            var tmp = new List<string>[32];
            for (int i = 0; i < tmp.Length; i++) tmp[i] = new List<string>();
            foreach (var w in words)
            {
                if (w.Length < 3 || w.Length >= tmp.Length || !w.All(char.IsLetter) || LayoutConverter.ScriptOf(w) != lang) continue;
                tmp[w.Length].Add(w);
            }
            var a = new Bucket[tmp.Length];
            for (int i = 0; i < tmp.Length; i++)
                a[i] = new Bucket { Words = tmp[i].ToArray(), Masks = tmp[i].Select(Mask).ToArray() };
            return a;
        }

        // Бюджет стоимости правки растёт с длиной слова.
        const double StrayRemoveCost = 0.75;
        /// <summary>
        /// Maximum edit cost by word length: 3 letters → 0.95, 4–5 → 1.6, 6–7 → 2.5, 8 or more →
        /// LongBudget. Candidates found after deleting a letter already carry StrayRemoveCost
        /// (0.75) in their cost.
        /// </summary>
        internal static double Budget(int n) { return n <= 3 ? 0.95 : n <= 5 ? 1.6 : n <= 7 ? 2.5 : LongBudget; }
        /// <summary>
        /// Gain bar in SameLayoutOk for a candidate that is one letter longer and ranked within the
        /// top 20000; other one-letter-longer candidates need −2.0, and all remaining candidates
        /// need 1.0.
        /// </summary>
        public static double MissingFrequentGain = -3.5;
        const double SwitchMargin = 0.8;        // на сколько плаус перекодированного должен быть выше набранного
        const double TypedBad = -4.0;           // набранное считается осмысленным лишь при плаусе не ниже этого
        /// <summary>
        /// Edit cost up to which DecodeConverted accepts a candidate even when the typed text
        /// itself looks plausible.
        /// </summary>
        const double Cheap = 1.0;

        /// <summary>
        /// Characters that DecodeWord accepts, besides letters and ?!, as part of a word typed in
        /// the English layout.
        /// </summary>
        const string LetterSigns = ",.;'[]`<>:\"{}~";

        // Кандидаты словаря для набранного слова со стоимостью правки.
        internal static Dictionary<string, double> Candidates(string s, Lang lang, IList<string> suggestions = null, bool big = false)
        {
            // Maps each candidate to the lowest cost found by any route below.
            var res = new Dictionary<string, double>(StringComparer.Ordinal);
            var byLen = ByLen(lang);
            // big selects the extended list for the main scan only; the deleted-letter scans below
            // always use the working list.
            Scan(s, big ? ByLenX(lang) : byLen, 0, res);
            // подсказки Hunspell
            try
            {
                // Suggestions passed in are used as given; otherwise up to eight are requested.
                // Any exception in this block is swallowed, so the scan results are still
                // returned.
                var sg = suggestions ?? SpellService.Suggest(s, lang, 8);
                foreach (var ws in sg)
                {
                    // Multi-word and hyphenated suggestions are dropped. The rest are lowercased
                    // with ё→е to match the lists, and any equal to the input or more than three
                    // edits away are discarded.
                    if (string.IsNullOrEmpty(ws) || ws.IndexOf(' ') >= 0 || ws.IndexOf('-') >= 0) continue;
                    var h = ws.ToLowerInvariant().Replace('ё', 'е');
                    if (h.Length < 3 || !h.All(char.IsLetter) || h == s) continue;
                    if (SpellGenerator.Distance(s, h, 3) > 3) continue;
                    double hc = SpellService.TypingCost(s, h);
                    double prev;
                    if (!res.TryGetValue(h, out prev) || hc < prev) res[h] = hc;
                }
            }
            catch { }
            // выброшенная лишняя буква («кемпгьютера»): разбор на один символ короче.
            if (Deep && s.Length >= 7)
                for (int i = 0; i < s.Length; i++)
                {
                    // A letter is tried for removal only when it equals a neighbour or
                    // KeysAdjacent holds for it and a neighbour; '\0' stands for a missing
                    // neighbour at either end. E.g. in «приммер» removing either м gives «пример»,
                    // which costs 0.75 plus its typing cost.
                    char ch = s[i], prev = i > 0 ? s[i - 1] : '\0', next = i + 1 < s.Length ? s[i + 1] : '\0';
                    if (ch == prev || ch == next || (prev != 0 && SpellService.KeysAdjacent(ch, prev)) || (next != 0 && SpellService.KeysAdjacent(ch, next)))
                        Scan(s.Remove(i, 1), byLen, StrayRemoveCost, res);
                }
            return res;
        }
        static void Scan(string s, Bucket[] byLen, double extra, Dictionary<string, double> res)
        {
            // Lengths run from s.Length−2 (never below 3) to s.Length+2, stopping before the last
            // bucket index is passed.
            ulong m = Mask(s);
            for (int len = Math.Max(3, s.Length - 2); len <= s.Length + 2 && len < byLen.Length; len++)
            {
                var bk = byLen[len];
                for (int i = 0; i < bk.Words.Length; i++)
                {
                    ulong em = bk.Masks[i];
                    // A word with more than two letters absent from the other cannot be within two
                    // edits, so it is skipped before the costlier Distance call.
                    if (Bits(m & ~em) > 2 || Bits(em & ~m) > 2) continue;
                    string c = bk.Words[i];
                    if (SpellGenerator.Distance(s, c, 2) > 2) continue;
                    // extra is 0 for the input itself and StrayRemoveCost for a shortened input;
                    // the lower cost wins when a word is reached twice.
                    double cost = extra + SpellService.TypingCost(s, c);
                    double prev;
                    if (!res.TryGetValue(c, out prev) || cost < prev) res[c] = cost;
                }
            }
        }
        // Оценка кандидата: правдоподобие, частота и связность. Чем меньше, тем лучше.
        sealed class Cand { public string Text; public double Cost, Score; public bool Switched; }
        /// <summary>
        /// Score = edit cost − frequency bonus − context bonus, so a frequent word can outrank a
        /// cheaper edit. Switched tells Decode which language and text to check against.
        /// </summary>
        static List<Cand> Ranked(Dictionary<string, double> d, Lang lang, bool switched)
        {
            return d.Select(kv => new Cand
            {
                Text = kv.Key, Cost = kv.Value,
                Score = kv.Value - FreqModel.Bonus(kv.Key, lang) - Bigrams.CtxBonus(kv.Key, lang),
                Switched = switched
            }).ToList();
        }
        // Совпадают ли края набранного и кандидата (с учётом созвучия и соседних клавиш).
        static bool EdgesAgree(string t, string c)
        {
            // Both the first and the last letters must either match, sound alike, or be explained
            // by a key slip, where the typed neighbour equals the candidate's letter and
            // KeysAdjacent holds for the two typed letters. Both strings must be non-empty.
            int n = t.Length;
            bool head = t[0] == c[0] || SpellService.SoundAlike(t[0], c[0]) || (n > 1 && t[1] == c[0] && SpellService.KeysAdjacent(t[0], t[1]));
            bool tail = t[n - 1] == c[c.Length - 1] || SpellService.SoundAlike(t[n - 1], c[c.Length - 1]) ||
                        (n > 1 && t[n - 2] == c[c.Length - 1] && SpellService.KeysAdjacent(t[n - 1], t[n - 2]));
            return head && tail;
        }
        // Можно ли исправить слово на кандидата той же раскладки.
        static bool SameLayoutOk(string lw, Cand c, Lang lang, double plaus)
        {
            // Частое набранное слово правится только на слово, которое в десять раз частотнее.
            int self = FreqModel.Rank(lw, lang);
            // A typed word ranked 1..20000 may only become a word ranked at least ten times
            // higher; e.g. with a typed rank of 5000 the candidate needs a rank of 500 or better,
            // and an unranked candidate is refused.
            if (self > 0 && self <= 20000)
            {
                int r = FreqModel.Rank(c.Text, lang);
                if (r == 0 || r * 10 > self) return false;
            }
            // Compares total n-gram scores, with each per-letter score multiplied by length + 1,
            // so words of different lengths can be compared.
            double gain = NgramModel.Score(c.Text, lang) * (c.Text.Length + 1) - plaus * (lw.Length + 1);
            double bar = c.Text.Length == lw.Length + 1 ? -2.0 : 1.0;
            int ra = FreqModel.Rank(c.Text, lang);
            if (c.Text.Length == lw.Length + 1 && ra > 0 && ra <= 20000) bar = MissingFrequentGain;
            // A slip to a common word or a transposition passes even when the gain is below the
            // bar.
            if (gain < bar && !WordProcessor.IsSlipToCommonWord(lw, c.Text, lang) && !SpellService.IsTransposition(lw, c.Text)) return false;
            // A changed first letter is allowed only if it sounds alike, if the typed second
            // letter equals the candidate's first, if the candidate is the typed word with one
            // letter prepended, or if the typed word has seven or more letters.
            if (lw[0] != c.Text[0] && !SpellService.SoundAlike(lw[0], c.Text[0]) &&
                !(lw.Length > 1 && lw[1] == c.Text[0]) && c.Text.Substring(1) != lw && lw.Length < 7) return false;
            return WordProcessor.FixIsSafe(lw, c.Text, lang, false);
        }

        /// <summary>Разбор слова. Возвращает исправление или null.</summary>
        public static string Decode(string core, Lang cur, out bool switched)
        {
            switched = false;
            // Only words of 4..24 letters are decoded, and all-caps words are left alone.
            if (!Enabled || string.IsNullOrEmpty(core) || cur == Lang.None) return null;
            if (core.Length <= 3 || core.Length > 24) return null;
            if (!core.All(char.IsLetter)) return null;
            // Слово целиком в верхнем регистре не трогаем.
            if (core.Length > 1 && core.All(char.IsUpper)) return null;
            // Lowercasing and ё→е match the normalization of the word lists and suggestions.
            string lw = core.ToLowerInvariant().Replace('ё', 'е');
            // Слово только в своём скрипте.
            if (LayoutConverter.ScriptOf(lw) != cur) return null;
            var other = LayoutConverter.Other(cur);
            double plaus = NgramModel.Score(lw, cur);
            var cands = Ranked(Candidates(lw, cur), cur, false);

            // То же набранное в чужой раскладке: его кандидаты оцениваются наравне со своими.
            string conv = LayoutConverter.Convert(lw, cur);
            double so = -99;
            // so stays −99 and no switched candidates are added when the conversion is shorter
            // than four letters, contains non-letters or is not in the other script.
            if (conv.Length >= 4 && conv.All(char.IsLetter) && LayoutConverter.ScriptOf(conv) == other)
            {
                so = NgramModel.Score(conv, other);
                cands.AddRange(Ranked(Candidates(conv, other), other, true));
            }

            T($"Decode «{lw}» plaus={plaus:0.00} so={so:0.00} кандидатов {cands.Count}");
            // Once a candidate of one side fails the final rules, later candidates of that side
            // are skipped, but the other side is still tried.
            bool txtDone = false, swDone = false;
            // Only the six lowest scores are examined in order, and the first accepted one is
            // returned.
            foreach (var c in cands.OrderBy(x => x.Score).Take(6))
            {
                if (c.Switched ? swDone : txtDone) continue;
                T($"  {c.Text} cost={c.Cost:0.00} score={c.Score:0.00}{(c.Switched ? " (раскладка)" : "")}");
                // The 1e-9 tolerance lets a cost exactly on the budget pass despite floating-point
                // error.
                if (c.Cost > Budget(lw.Length) + 1e-9) { T("    > бюджет"); continue; }
                // слово из списка IT принимается только при дешёвой правке
                if (c.Cost > 1.7 + 1e-9 && ItWords.Is(c.Text, c.Switched ? other : cur) &&
                    NgramModel.Worst(c.Switched ? conv : lw, c.Switched ? other : cur) > ItBroken)
                { T("    > слово из списка IT только при дешёвой правке"); continue; }
                // редкое слово (нет его в частотном списке) принимается только при дешёвой опечатке
                if (FreqModel.Rank(c.Text, c.Switched ? other : cur) == 0 &&
                    (c.Cost > RareMaxCost || NgramModel.Worst(c.Switched ? conv : lw, c.Switched ? other : cur) > BrokenSpot)) { T("    > редкое"); continue; }
                // Only an explicit false rejects; any other result lets the candidate through.
                if (SpellService.IsValid(c.Text, c.Switched ? other : cur) == false) continue;
                if (!c.Switched)
                {
                    // Same-layout fixes costing more than 1.6 also need agreeing edges.
                    if (SameLayoutOk(lw, c, cur, plaus) && (c.Cost <= 1.6 + 1e-9 || EdgesAgree(lw, c.Text))) return c.Text;
                    T("    > правила"); txtDone = true; continue;
                }
                // набрано в чужой раскладке, но набранное само осмысленно
                if (!(so - plaus >= SwitchMargin) && !(plaus < TypedBad))
                { T("    > набранное похоже на слово"); swDone = true; continue; }
                // A switched candidate reaches here only if so − plaus ≥ 0.8 or plaus < −4.0; e.g.
                // plaus −3.5 and so −2.5 differ by 1.0, which is enough. It then needs agreeing
                // edges when costlier than 1.6 and a passing FixIsSafe.
                if ((c.Cost > 1.6 + 1e-9 && !EdgesAgree(conv, c.Text)) || !WordProcessor.FixIsSafe(conv, c.Text, other, true))
                { T("    > правила"); swDone = true; continue; }
                switched = c.Switched; return c.Text;
            }
            return null;
        }

        /// <summary>
        /// Разбор уже перекодированного слова: оно набрано не в той раскладке.
        /// Исправлять можно только когда перекодированное явно лучше набранного.
        /// </summary>
        public static string DecodeConverted(string conv, Lang lang, string typed, Lang typedLang, int maxRank)
        {
            // Unlike Decode, a four-letter word is accepted, and the input is assumed to be
            // converted already.
            if (!Enabled || string.IsNullOrEmpty(conv) || conv.Length < 4 || conv.Length > 24) return null;
            if (!conv.All(char.IsLetter)) return null;
            string lw = conv.ToLowerInvariant().Replace('ё', 'е');
            if (LayoutConverter.ScriptOf(lw) != lang) return null;
            string tl = new string((typed ?? "").Where(char.IsLetter).ToArray()).ToLowerInvariant();
            // With no typed letters, so is −9, below TypedBad, so the plausibility check never
            // blocks.
            double so = tl.Length > 0 ? NgramModel.Score(tl, typedLang) : -9;
            double plaus = NgramModel.Score(lw, lang);
            // Every candidate here is marked switched, since the text is already converted.
            foreach (var c in Ranked(Candidates(lw, lang), lang, true).OrderBy(x => x.Score).Take(6))
            {
                if (c.Cost > Budget(lw.Length) + 1e-9) continue;
                // слово из списка IT принимается только при дешёвой правке
                if (c.Cost > 1.7 + 1e-9 && ItWords.Is(c.Text, lang) && NgramModel.Worst(lw, lang) > ItBroken) continue;
                int fr = FreqModel.Rank(c.Text, lang);
                // Unranked candidates are refused; a maxRank of 0 disables the rank cap.
                if (fr == 0) continue;
                if (maxRank > 0 && fr > maxRank) continue;
                // набранное осмысленно, а перекодированное ненамного лучше: не правим
                if (!(plaus - so >= SwitchMargin) && c.Cost > Cheap && !(so < TypedBad))
                    return null;
                // Unlike Decode, failing this or the plausibility check above ends the search with
                // null instead of trying the next candidate; only an IsValid result of false moves
                // on to the next one.
                if ((c.Cost > 1.6 + 1e-9 && !EdgesAgree(lw, c.Text)) ||
                    !WordProcessor.FixIsSafe(lw, c.Text, lang, true)) return null;
                if (SpellService.IsValid(c.Text, lang) != false) return c.Text;
            }
            return null;
        }

        // Разбор слова с окружающей пунктуацией.
        public static string DecodeWord(string word, Lang cur, out bool switched)
        {
            switched = false;
            // Any digit makes the word ineligible.
            if (!Enabled || string.IsNullOrEmpty(word) || word.Any(char.IsDigit)) return null;
            var other = LayoutConverter.Other(cur);
            // В английской раскладке русские буквы на клавишах знаков приходят словом с пунктуацией.
            if (cur == Lang.En && word.All(ch => char.IsLetter(ch) || LetterSigns.IndexOf(ch) >= 0 || "?!".IndexOf(ch) >= 0))
            {
                // The whole word is converted, signs included, so keys that are letters in the
                // other layout become letters, e.g. «[jhjij» converts to «хорошо».
                string conv = LayoutConverter.Convert(word, cur);
                string ctr = WordProcessor.TrimNonLetters(conv);
                if (ctr.Length >= 4 && ctr.All(char.IsLetter) && LayoutConverter.ScriptOf(ctr) == other &&
                    !ctr.All(char.IsUpper))
                {
                    string cbase = WordProcessor.TrimNonLetters(word);
                    // This path is taken only when converting turned signs into letters (the
                    // converted core is longer) or the typed core is not all letters.
                    if (ctr.Length > cbase.Length || !cbase.All(char.IsLetter))
                    {
                        int ix = conv.IndexOf(ctr, StringComparison.Ordinal);
                        // A valid conversion is used as is; otherwise DecodeConverted tries to fix
                        // it with no rank cap.
                        string cf = WordProcessor.Validity(ctr, other) == true ? ctr : DecodeConverted(ctr, other, word, cur, 0);
                        if (cf != null)
                        {
                            switched = true;
                            // Text around the converted core stays as converted, and the case of
                            // the core is copied onto the fix.
                            return conv.Substring(0, ix) + SpellService.MatchCase(ctr, cf) + conv.Substring(ix + ctr.Length);
                        }
                    }
                }
            }
            string bare = WordProcessor.TrimNonLetters(word);
            if (bare.Length == 0 || !bare.All(char.IsLetter)) return null;
            bool sw;
            string c = Decode(bare, cur, out sw);
            if (c == null) return null;
            // Prefix and suffix are cut around the first occurrence of the core.
            int i = word.IndexOf(bare, StringComparison.Ordinal);
            string p = word.Substring(0, i), s = word.Substring(i + bare.Length);
            // On a layout switch the surrounding punctuation is converted too.
            if (sw) { switched = true; p = WordProcessor.ConvertLead(p, cur); s = WordProcessor.ConvertTrail(s, cur); }
            return p + SpellService.MatchCase(bare, c) + s;
        }
    }
}
