using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace KeyReverse
{
    /// <summary>
    /// Wraps the Windows spell checkers for Russian and English. Every call into them goes through
    /// one STA worker thread, so the checker objects and the _cache dictionary are touched from
    /// that thread alone; callers get a fallback value when the worker is slow.
    /// </summary>
    internal static class SpellService
    {
        /// <summary>
        /// Rows three to five are the Latin rows; KeysAdjacent only compares keys inside the same
        /// script's three rows.
        /// </summary>
        private static readonly string[] KeyRows = { "йцукенгшщзхъ", "фывапролджэ", "ячсмитьбю", "qwertyuiop", "asdfghjkl", "zxcvbnm" };

        // Буквы, которые в речи звучат одинаково: оглушённая/звонкая, шипящая/своя.
        private static readonly string[] SoundPairs =
            { "зс", "бп", "дт", "гк", "жш", "вф", "ао", "еи", "иы", "ея", "аы", "ёо", "ёе", "щш", "ъь", "яа" };

        /// <summary>
        /// Cost per differing letter when two equal-length words differ only in sound-alike
        /// letters, so three such swaps (2.1) still beat an ordinary edit path.
        /// </summary>
        public static double SoundCost = 0.7;

        public static double DupCost = 0.9;

        private static readonly Dictionary<Lang, ISpellChecker> _checkers = new Dictionary<Lang, ISpellChecker>();

        /// <summary>
        /// A negative value selects the default rank penalty of 0.05 per position in LikelyFix.
        /// </summary>
        public static double PosWeight = -1;

        private static readonly SpellThread Worker = new SpellThread();
        private static readonly HashSet<Lang> _failed = new HashSet<Lang>();
        private static readonly Dictionary<string, bool> _cache = new Dictionary<string, bool>();
        /// <summary>
        /// Keys hold the language, the requested maximum and the word, so different max values
        /// never share an entry.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _suggCache = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private static readonly object _suggLock = new object();
        /// <summary>
        /// Cost for dropping a stray first or last letter whose key sits next to its neighbour's,
        /// cheaper than the usual 1.2 deletion.
        /// </summary>
        public const double StrayCost = 0.75;
        public static bool Legacy;

        public static bool NoPhonetic;

        public const string SourceNote =
            "Словари берутся из самой Windows и лежат на этом компьютере.";
        public const string MissingHint =
            "Если словаря нет, добавьте язык в «Параметры Windows → Время и язык → "
            + "Язык и регион». Автопереключение раскладки без словаря работает по "
            + "упрощённым правилам и ошибается чаще.";
        public const string Edition = "";

        private static ISpellCheckerFactory _factory;
        private static bool _factoryTried;

        /// <summary>
        /// Returns a copy of the cached list, so callers may change it. Empty results are not
        /// cached, so a word is asked again after a timeout or a missing dictionary.
        /// </summary>
        public static List<string> Suggest(string word, Lang lang, int max = 9)
        {
            if (string.IsNullOrEmpty(word)) return new List<string>();
            string ck = (lang == Lang.Ru ? "r" : "e") + max + ":" + word;
            lock (_suggLock)
            {
                List<string> hit;
                if (_suggCache.TryGetValue(ck, out hit)) return new List<string>(hit);
            }
            var list = SuggestUncached(word, lang, max);
            if (list.Count > 0) lock (_suggLock)
                {
                    // The whole cache is dropped once it passes 2000 entries instead of evicting
                    // single ones.
                    if (_suggCache.Count > 2000) _suggCache.Clear();
                    _suggCache[ck] = new List<string>(list);
                }
            return list;
        }

        public static bool HasCaseVariant(string word, Lang lang)
        {
            return CaseVariant(word, lang) != null;
        }

        public static string CaseVariant(string word, Lang lang)
        {
            foreach (var r in Suggest(word, lang, 8))
                if (string.Equals(r, word, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(r, word, StringComparison.Ordinal)) return r;
            return null;
        }

        /// <summary>
        /// A case-only change is used for words of four letters or more. A known frequent word
        /// returns it at once; otherwise a likely fix wins only when it ranks within the top 20000,
        /// and the case change is the fallback.
        /// </summary>
        public static string PickFix(string word, Lang lang, IList<string> list, bool tie, string caseRep)
        {
            string swap = caseRep;
            if (swap == null && word.Length >= 4)
                foreach (var r in list)
                    if (string.Equals(r, word, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(r, word, StringComparison.Ordinal)) { swap = r; break; }
            if (word.Length < 4) swap = null;
            if (swap != null && FreqModel.Rank(word, lang) > 0) return swap;

            if (word.Length >= 3)
            {
                string like = LikelyFix(word, list, lang, tie);
                if (like != null)
                {
                    int lrk = FreqModel.Rank(like, lang);
                    if (swap == null || (lrk > 0 && lrk <= 20000)) return MatchCase(word, like);
                }
                if (swap != null) return swap;
            }
            return null;
        }

        /// <summary>
        /// Order of preference: PickFix, then the first suggestion if it is one edit away for words
        /// of three letters or more, then for shorter words only a suggestion one letter longer;
        /// aggressive mode accepts any one-edit suggestion.
        /// </summary>
        private static string AutoCorrectBySuggestions(string word, Lang lang, bool aggressive, string caseRep = null)
        {
            var list = Suggest(word, lang, 8);
            string lw = word.ToLowerInvariant();
            string prim = PickFix(word, lang, list, false, caseRep);
            if (prim != null) return prim;
            if (list.Count == 0) return null;
            if (word.Length >= 3)
            {
                if (IsOneEdit(lw, list[0].ToLowerInvariant()))
                    return MatchCase(word, list[0]);
            }
            else
            {
                foreach (var r in list)
                    if (r.Length == word.Length + 1 && IsOneEdit(lw, r.ToLowerInvariant()))
                        return MatchCase(word, r);
            }
            if (aggressive)
                foreach (var r in list)
                    if (IsOneEdit(lw, r.ToLowerInvariant()))
                        return MatchCase(word, r);
            return null;
        }


        internal static bool SoundAlike(char a, char b)
        {
            foreach (var p in SoundPairs)
                if ((p[0] == a && p[1] == b) || (p[0] == b && p[1] == a)) return true;
            return false;
        }

        /// <summary>
        /// Keys count as adjacent when their rows differ by at most one and their positions by at
        /// most one, with rows compared by index and no stagger.
        /// </summary>
        internal static bool KeysAdjacent(char a, char b)
        {
            for (int rp = 0; rp < KeyRows.Length; rp++)
            {
                int i = KeyRows[rp].IndexOf(a);
                if (i < 0) continue;
                int off = rp < 3 ? 0 : 3;
                for (int rq = off; rq < off + 3; rq++)
                {
                    int j = KeyRows[rq].IndexOf(b);
                    if (j >= 0 && Math.Abs(rp - rq) <= 1 && Math.Abs(i - j) <= 1) return true;
                }
                return false;
            }
            return false;
        }

        internal static List<char> Neighbors(char c)
        {
            var r = new List<char>();
            foreach (var row in KeyRows)
                foreach (var x in row)
                    if (x != c && KeysAdjacent(c, x)) r.Add(x);
            return r;
        }

        /// <summary>
        /// Weighted edit distance from what was typed to a candidate. Example: "ошипка" against
        /// "ошибка" differs only in the pair "пб", so the cost is 1 × SoundCost = 0.7 without
        /// running the table.
        /// </summary>
        public static double TypingCost(string typed, string target)
        {
            if (!NoPhonetic && typed.Length == target.Length && typed.Length >= 4)
            {
                int d = 0; bool ok = true;
                for (int i = 0; i < typed.Length && ok; i++)
                    if (typed[i] != target[i]) { if (SoundAlike(typed[i], target[i])) d++; else ok = false; }
                if (ok && d > 0 && d <= 3) return d * SoundCost;
            }
            int n = typed.Length, m = target.Length;
            var dp = new double[n + 1, m + 1];
            for (int i = 0; i <= n; i++)
                dp[i, 0] = i == 0 ? 0
                    : dp[i - 1, 0] + (!Legacy && i == 1 && n > 1 && KeysAdjacent(typed[0], typed[1])
                        ? StrayCost : 1.2);
            for (int j = 0; j <= m; j++) dp[0, j] = j * 0.9;
            for (int i = 1; i <= n; i++)
                for (int j = 1; j <= m; j++)
                {
                    // Substitution costs: equal letters 0, sound-alike 1.0, neighbouring keys 1.1,
                    // any other letter 1.6.
                    double sub = typed[i - 1] == target[j - 1] ? 0
                        : SoundAlike(typed[i - 1], target[j - 1]) ? 1.0
                        : KeysAdjacent(typed[i - 1], target[j - 1]) ? 1.1 : 1.6;
                    // Deleting a letter that doubles a neighbour costs DupCost; the last letter
                    // gets StrayCost when its key adjoins the one before.
                    double dup = i > 1 && typed[i - 1] == typed[i - 2] || i < n && typed[i - 1] == typed[i]
                        ? DupCost : 1.2;
                    if (!Legacy && i == n && n > 1 && KeysAdjacent(typed[n - 1], typed[n - 2]))
                        dup = Math.Min(dup, StrayCost);
                    double v = Math.Min(dp[i - 1, j - 1] + sub, Math.Min(dp[i - 1, j] + dup, dp[i, j - 1] + 0.9));
                    // Swapping two adjacent letters costs 0.9, less than two substitutions.
                    if (i > 1 && j > 1 && typed[i - 1] == target[j - 2] && typed[i - 2] == target[j - 1])
                        v = Math.Min(v, dp[i - 2, j - 2] + 0.9);
                    dp[i, j] = v;
                }
            return dp[n, m];
        }

        private sealed class Cand
        {
            public string Text;
            public int Index;
            public double Penalty;
            public double Cost;
            public double Bonus;
            public bool Generated;
            public bool Both;
        }

        /// <summary>
        /// Ranks suggestions plus generated candidates by typing cost plus list-position penalty
        /// minus frequency and context bonus. Suggestions are returned directly; generated words
        /// must pass IsValid, and at most five generated words are checked in each pass.
        /// </summary>
        public static string LikelyFix(string word, IList<string> candidates, Lang lang, bool tieByLetterPatterns)
        {
            string lw = word.ToLowerInvariant();
            double posWeight = PosWeight >= 0 ? PosWeight : 0.05;
            var pool = new List<Cand>();
            var seen = new HashSet<string>();
            // Generated candidates are produced only for words of four letters or more.
            var generated = lw.Length >= 4
                ? SpellGenerator.Candidates(word, lang, 8) : new List<string>();
            var generatedSet = new HashSet<string>(generated);
            for (int i = 0; i < candidates.Count; i++)
            {
                string c = candidates[i];
                if (string.IsNullOrEmpty(c) || c.IndexOf(' ') >= 0
                    || string.Equals(c, word, StringComparison.OrdinalIgnoreCase)
                    || !seen.Add(c.ToLowerInvariant())) continue;
                // Both marks a suggestion that the generator also produced, comparing with ё read
                // as е.
                pool.Add(new Cand { Text = c, Index = i, Penalty = posWeight * i,
                    Both = !Legacy && generatedSet.Contains(c.ToLowerInvariant().Replace('ё', 'е')) });
            }
            foreach (var w in generated)
                if (seen.Add(w)) pool.Add(new Cand { Text = w, Index = -1, Penalty = posWeight * 3, Generated = true });
            foreach (var p in pool) { p.Cost = TypingCost(lw, p.Text.ToLowerInvariant()); p.Bonus = FreqModel.Bonus(p.Text, lang) + Bigrams.CtxBonus(p.Text, lang); }
            if (SpellDecoder.Trace != null)
                foreach (var p in pool.OrderBy(x => x.Cost + x.Penalty - x.Bonus).Take(6))
                    SpellDecoder.Trace.AppendLine("      подбор: " + p.Text + " цена " + p.Cost.ToString("0.00")
                        + " штраф " + p.Penalty.ToString("0.00") + " бонус " + p.Bonus.ToString("0.00") + (p.Generated ? " (свой)" : ""));

            int spent = 0;
            // The first pass only accepts candidates whose cost is within 1.6, one plain
            // substitution.
            foreach (var p in pool.Where(x => x.Cost <= 1.6 + 1e-9).OrderBy(x => x.Cost + x.Penalty - x.Bonus))
            {
                if (!p.Generated) return p.Text;
                if (spent++ >= 4) break;
                if (IsValid(p.Text, lang) == true) return p.Text;
            }

            // The looser second pass (cost within 2.4) is limited to words of six letters or more
            // whose first and last letters agree with the candidate.
            if (lw.Length >= 6)
            {
                int used = 0;
                foreach (var p in pool.Where(x => x.Cost <= 2.4 + 1e-9 && x.Text.Length >= 6
                    && (x.Generated || x.Both || x.Index < 2) && (FreqModel.Rank(x.Text, lang) > 0 || (x.Index == 0 && !Legacy)) && EdgesAgree(lw, x.Text.ToLowerInvariant()))
                    .OrderBy(x => x.Cost - x.Bonus))
                {
                    if (!p.Generated) return p.Text;
                    if (used++ >= 4) break;
                    if (IsValid(p.Text, lang) == true) return p.Text;
                }
            }
            return null;
        }

        /// <summary>
        /// Both edges must match exactly, sound alike, or be explained by a stray neighbouring key
        /// before or after the word.
        /// </summary>
        private static bool EdgesAgree(string typed, string cand)
        {
            int n = typed.Length;
            if (Legacy) return typed[0] == cand[0] && typed[n - 1] == cand[cand.Length - 1];
            bool head = typed[0] == cand[0] || (!NoPhonetic && SoundAlike(typed[0], cand[0]))
                || (n > 1 && typed[1] == cand[0] && KeysAdjacent(typed[0], typed[1]));
            bool tail = typed[n - 1] == cand[cand.Length - 1] || (!NoPhonetic && SoundAlike(typed[n - 1], cand[cand.Length - 1]))
                || (n > 1 && typed[n - 2] == cand[cand.Length - 1] && KeysAdjacent(typed[n - 1], typed[n - 2]));
            return head && tail;
        }

        /// <summary>
        /// Ties keep the earliest candidate because only a strictly lower cost replaces it.
        /// </summary>
        public static string BestByTypingCost(string word, IList<string> candidates, double limit)
        {
            string lw = word.ToLowerInvariant();
            string best = null;
            double bestCost = double.MaxValue;
            foreach (var c in candidates)
            {
                if (string.IsNullOrEmpty(c) || c.IndexOf(' ') >= 0) continue;
                double cost = TypingCost(lw, c.ToLowerInvariant());
                if (cost < bestCost - 1e-9) { bestCost = cost; best = c; }
            }
            if (best == null || bestCost > limit + 1e-9) return null;
            return best;
        }

        /// <summary>
        /// True only for one swap of neighbouring letters, with everything else equal.
        /// </summary>
        public static bool IsTransposition(string a, string b)
        {
            if (a.Length != b.Length || a.Length < 2 || a == b) return false;
            int i = 0;
            while (i < a.Length && a[i] == b[i]) i++;
            // The strings differ only at the last position, so no neighbour remains to swap with.
            if (i + 1 >= a.Length) return false;
            return a[i] == b[i + 1] && a[i + 1] == b[i]
                && a.Substring(i + 2) == b.Substring(i + 2);
        }

        /// <summary>
        /// An all-caps original longer than one letter makes the fix all caps; a capital first
        /// letter capitalizes the fix. Words that ItWords.CanonOf returns keep their own
        /// spelling unless the original is all caps.
        /// </summary>
        internal static string MatchCase(string original, string fix)
        {
            if (fix.Length == 0) return fix;
            if (Features.ItList && fix[0] < 128)
            {
                var it = ItWords.CanonOf(fix, Lang.En);
                if (it != null)
                {
                    if (original.Length <= 1 || !original.All(ch => !char.IsLetter(ch) || char.IsUpper(ch)))
                        return it;
                    return it.ToUpperInvariant();
                }
            }
            if (original.Length > 1 && original.All(ch => !char.IsLetter(ch) || char.IsUpper(ch)))
                return fix.ToUpperInvariant();
            if (char.IsUpper(original[0]) && char.IsLower(fix[0]))
                return char.ToUpperInvariant(fix[0]) + fix.Substring(1);
            return fix;
        }

        /// <summary>
        /// True for one substitution, insertion, deletion or swap of neighbouring letters; equal
        /// strings return false.
        /// </summary>
        public static bool IsOneEdit(string a, string b)
        {
            if (a == b) return false;
            int n = a.Length, m = b.Length;
            if (Math.Abs(n - m) > 1) return false;
            int i = 0;
            while (i < n && i < m && a[i] == b[i]) i++;
            if (n == m)
            {
                if (a.Substring(i + 1) == b.Substring(i + 1)) return true;
                if (i + 1 < n && a[i] == b[i + 1] && a[i + 1] == b[i]
                    && a.Substring(i + 2) == b.Substring(i + 2)) return true;
                return false;
            }
            return n > m ? a.Substring(i + 1) == b.Substring(i) : b.Substring(i + 1) == a.Substring(i);
        }

        public static void Warmup()
        {
            Worker.Post(() => { Get(Lang.Ru); Get(Lang.En); });
        }

        private static string Tag(Lang l) { return l == Lang.Ru ? "ru-RU" : "en-US"; }

        /// <summary>
        /// Must run on the worker thread. The factory is created once; a language that failed is
        /// never tried again until restart.
        /// </summary>
        private static ISpellChecker Get(Lang lang)
        {
            if (lang == Lang.Unknown) return null;
            ISpellChecker c;
            if (_checkers.TryGetValue(lang, out c)) return c;
            if (_failed.Contains(lang)) return null;
            try
            {
                if (!_factoryTried)
                {
                    _factoryTried = true;
                    _factory = (ISpellCheckerFactory)new SpellCheckerFactoryClass();
                }
                if (_factory == null || _factory.IsSupported(Tag(lang)) == 0) { _failed.Add(lang); return null; }
                c = _factory.CreateSpellChecker(Tag(lang));
                _checkers[lang] = c;
                return c;
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex);
                _failed.Add(lang);
                return null;
            }
        }

        public static bool IsAvailable(Lang lang)
        {
            return Worker.Call(() => Get(lang) != null, false, 1500);
        }

        /// <summary>
        /// Returns true when no error is reported, false when the checker flags the word (with its
        /// replacement if it offers a replace action), and null when the checker call throws.
        /// </summary>
        private static bool? CheckExact(ISpellChecker c, string word, out string replacement)
        {
            replacement = null;
            try
            {
                if (c.Check(word).Next(out var err) == 0 && err != null)
                {
                    try { if (err.CorrectiveAction == CORRECTIVE_ACTION.CORRECTIVE_ACTION_REPLACE) replacement = err.Replacement; }
                    catch { }
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex);
                return null;
            }
        }

        /// <summary>
        /// Empty words and words known to ItWords count as valid without asking the checker; null
        /// means no answer in time or no dictionary.
        /// </summary>
        public static bool? IsValid(string word, Lang lang)
        {
            if (string.IsNullOrEmpty(word)) return true;
            if (ItWords.Is(word, lang)) return true;
            return Worker.Call(() => IsValidCore(word, lang), null);
        }

        public static bool? IsValidExact(string word, Lang lang)
        {
            if (string.IsNullOrEmpty(word)) return null;
            return Worker.Call(() =>
            {
                var c = Get(lang);
                if (c == null) return (bool?)null;
                // Upper-case prefixes store exact-spelling results; IsValidCore uses lower-case
                // prefixes for its case-tolerant result, so both live in one dictionary.
                string ck = (lang == Lang.Ru ? "R:" : "E:") + word;
                bool cached;
                if (_cache.TryGetValue(ck, out cached)) return (bool?)cached;
                var r = CheckExact(c, word, out _);
                if (!r.HasValue) return (bool?)null;
                if (_cache.Count > 60000) _cache.Clear();
                _cache[ck] = r.Value;
                return r;
            }, null);
        }

        private static bool? IsValidCore(string word, Lang lang)
        {
            var c = Get(lang);
            if (c == null) return null;
            string ck = (lang == Lang.Ru ? "r:" : "e:") + word;
            bool cached;
            if (_cache.TryGetValue(ck, out cached)) return cached;
            var r = CheckExact(c, word, out _);
            if (!r.HasValue) return null;
            _cache[(lang == Lang.Ru ? "R:" : "E:") + word] = r.Value;
            // A flagged word is tried again in lower case and then with only its first letter
            // capitalized, so "МОСКВА" can pass as "Москва".
            if (r == false)
            {
                string low = word.ToLowerInvariant();
                if (low != word) r = CheckExact(c, low, out _);
                if (r == false && low.Length > 0)
                {
                    string cap = char.ToUpperInvariant(low[0]) + low.Substring(1);
                    if (cap != word) r = CheckExact(c, cap, out _);
                }
            }
            if (r == null) return null;
            if (_cache.Count > 60000) _cache.Clear();
            _cache[ck] = r.Value;
            return r;
        }

        private static List<string> SuggestUncached(string word, Lang lang, int max)
        {
            if (string.IsNullOrEmpty(word)) return new List<string>();
            return Worker.Call(() => SuggestCore(word, lang, max), new List<string>(), 1500);
        }

        private static List<string> SuggestCore(string word, Lang lang, int max)
        {
            var results = new List<string>();
            var c = Get(lang);
            if (c == null) return results;
            try
            {
                var en = c.Suggest(word);
                string[] one = new string[1];
                while (results.Count < max && en.Next(1, one, System.IntPtr.Zero) == 0)
                    if (!string.IsNullOrEmpty(one[0])) results.Add(one[0]);
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
            return results;
        }

        // Returns the replacement for a misspelled word, or null when there is none
        public static string AutoCorrect(string word, Lang lang, bool aggressive)
        {
            if (string.IsNullOrEmpty(word)) return null;
            // "\x01" marks no answer: no dictionary, a correct word, a checker failure or a
            // timeout after 600 ms.
            string rep = Worker.Call(() =>
            {
                var c = Get(lang);
                if (c == null) return "\x01";     // no Dict
                string r;
                var ok = CheckExact(c, word, out r);
                if (ok != false) return "\x01";    // It is correct or dict fails
                return r ?? "";
            }, "\x01", 600);
            if (rep == "\x01") return null;
            string swapRep = null;
            if (rep.Length > 0 && !string.Equals(rep, word, StringComparison.Ordinal))
            {
                // A replacement that differs in more than case, has capitals after its first
                // letter, or belongs to a known frequent word is taken directly; a plain case
                // change goes on to PickFix.
                if (!string.Equals(rep, word, StringComparison.OrdinalIgnoreCase)
                    || rep.Skip(1).Any(char.IsUpper) || FreqModel.Rank(word, lang) > 0)
                    return MatchCase(word, rep);
                swapRep = rep;   // точное расхождение только в регистре — см. PickFix
            }
            return AutoCorrectBySuggestions(word, lang, aggressive, swapRep);
        }

        public static void ClearCache()
        {
            Worker.Post(() => { _cache.Clear(); });
        }
    }

    /// <summary>
    /// Single background STA thread that runs queued actions in order; exceptions are logged and
    /// the loop continues.
    /// </summary>
    internal sealed class SpellThread
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public SpellThread()
        {
            var t = new System.Threading.Thread(Loop) { IsBackground = true, Name = "KeyReverse.Spell" };
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
        }

        private void Loop()
        {
            foreach (var act in _queue.GetConsumingEnumerable())
                try { act(); }
                catch (Exception ex) { ErrorLog.Write(ex); }
        }

        public void Post(Action a)
        {
            _queue.Add(a);
        }

        /// <summary>
        /// Waits up to timeoutMs and then returns fallback; the queued action still runs later, and
        /// its result is then dropped.
        /// </summary>
        public T Call<T>(Func<T> f, T fallback, int timeoutMs = 150)
        {
            using (var done = new System.Threading.ManualResetEventSlim(false))
            {
                T result = fallback;
                bool abandoned = false;
                _queue.Add(() =>
                {
                    try
                    {
                        var r = f();
                        if (!abandoned) result = r;
                    }
                    finally { try { done.Set(); } catch (ObjectDisposedException) { } }
                });
                if (!done.Wait(timeoutMs))
                {
                    abandoned = true;
                    return fallback;
                }
                return result;
            }
        }
    }
}
