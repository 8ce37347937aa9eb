/*
 * Picks what to do with one typed word by scoring every candidate reading against a fixed weight
 * vector. TryDecide first rejects words it does not handle. It then derives sources: the word
 * itself, plus readings of it converted from the other keyboard layout with different amounts of
 * edge punctuation pulled in. From these it builds candidates: keep as typed, layout conversions,
 * spelling fixes, two-word splits, caller proposals and the result of the older steps. Each
 * candidate gets a 34-slot feature vector; U is its weighted sum with W. The candidates are
 * de-duplicated in descending U order, and the softmax probability of the winner decides between a
 * replacement, a hint list or leaving the word alone. LoadWeights may replace W and HintProb, and
 * Dump/DumpIndex are per-thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>
    /// Встроенный выбор правки по весам.
    /// Выключатель — Features.Ranker.
    /// </summary>
    static class Ranker
    {
        /// <summary>
        /// Indices into Cand.F and W; each constant must equal the position of its name in Names,
        /// or LoadWeights and the dump will read the wrong slots.
        /// </summary>
        public const int F_CHANGE = 0, F_SWITCH = 1, F_COST = 2, F_EDITS = 3;
        public const int F_FREQ = 4, F_NOFREQ = 5, F_INVALID = 6, F_CTX = 7;
        public const int F_NGGAIN = 8, F_LENINV = 9, F_EDGES = 10, F_IT = 11;
        public const int F_SPLIT = 12, F_SHORT = 13, F_SIGNS = 14, F_SWEDITS = 15;
        public const int F_USER = 16, F_K_PLAUS = 17, F_K_WORST = 18, F_K_INFREQ = 19;
        public const int F_K_FREQB = 20, F_K_LENINV = 21, F_PUNCT = 22, F_SUGG1 = 23;
        public const int F_SUGG = 24, F_OLD = 25, F_OLDHINT = 26, F_K_OLD = 27;
        public const int F_CTX2 = 28, F_SPLITPAIR = 29, F_FORM = 30, F_AGREE = 31;
        public const int F_SPLITTYPO = 32, F_ORTH = 33;
        /// <summary>
        /// N sizes every feature vector, and the weight arrays below each hold exactly N values.
        /// </summary>
        public const int N = 34;

        /// <summary>
        /// Non-letter characters that may appear inside an English-layout core, because on the
        /// Russian layout these keys carry letters and the conversion can turn them into a word.
        /// </summary>
        const string LetterSigns = ",.;'[]<>:\"{}";
        /// <summary>
        /// Single Russian letters that GluedOneCands accepts as a one-letter word glued to the
        /// front of the next word.
        /// </summary>
        const string OneLetterRu = "вскуоиая";
        /// <summary>
        /// Letters that GluedLastCands accepts as a one-letter word glued to the end of the
        /// previous word.
        /// </summary>
        const string OneLetterTailRu = "вск";

        /// <summary>
        /// Each name sits at the index of its F_ constant; LoadWeights looks weights up by these
        /// names and must see the same order.
        /// </summary>
        public static readonly string[] Names = {
            "change", "switch", "cost", "edits", "freq", "nofreq", "invalid", "ctx",
            "nggain", "leninv", "edges", "it", "split", "short", "signs", "swedits", "user",
            "k_plaus", "k_worst", "k_infreq", "k_freqb", "k_leninv", "punct", "sugg1", "sugg",
            "old", "oldhint", "k_old", "ctx2", "splitpair", "form", "agree", "splittypo",
            "ortho"
        };

        static readonly double[] WWin = { -0.278, -2.694, -1.782, 0.317, 6.297, -2.604, -0.944, 0.702, -0.128, -5.096, -0.556, 2.688, -7.120, 0.000, 1.053, 0.255, 8.000, 0.132, 0.357, 2.197, 2.378, 1.091, 1.607, 0.597, 0.834, 2.252, 2.718, -0.002, 0.000, 1.229, 0.600, 0.600, 6.000, 2.000 };
        static readonly double[] W7 = { 1.745, -2.938, -2.109, 0.413, 6.811, -3.466, 0.470, 0.711, 0.049, -4.738, -0.829, 2.740, -7.756, 0.000, 0.961, 0.569, 8.000, 0.025, 0.266, 0.879, 6.764, 2.838, 1.037, 0.365, 0.752, 2.344, 2.011, -0.155, 0.000, 1.382, 0.600, 0.600, 6.000, 2.000 };
        /// <summary>
        /// The starting table is chosen by testing the length of a fixed label string; LoadWeights
        /// can later swap in a new array.
        /// </summary>
        public static double[] W = " (версия со встроенными словарями, подходит для Windows 7)".Length == 0 ? WWin : W7;
        /// <summary>
        /// A winner whose softmax probability is below this is offered as a hint instead of being
        /// applied; a "hint" line in the weights file overrides it.
        /// </summary>
        public static double HintProb = 0.8;
        /// <summary>
        /// UpperMidMaxCost limits typo cost for capitalised mid-sentence words; Budget5 is the
        /// minimum edit budget for five-letter words when TwoTypos5 is on.
        /// </summary>
        public static double UpperMidMaxCost = 1.0, Budget5 = 1.800;
        /// <summary>
        /// Frequency-rank and length thresholds used by the RareBest, WeakKeep, EndForms and
        /// CloseHint decisions after scoring; rank 0 always means "not in the frequency list".
        /// </summary>
        public static int UpperMidMaxRank = 20000, RareBestMin = 10000, RareBestTop = 3000, WeakKeepRank = 30000, EndFormRank = 30000, CloseHintLen = 8, CloseHintRank = 70000;
        /// <summary>
        /// Score gaps and probabilities for the same decisions; SplitTypoMargin is how much cheaper
        /// a split-with-typo must be than the cheapest whole-word fix.
        /// </summary>
        public static double RareBestGap = 2.5, WeakKeepProb = 0.75, SplitTypoMargin = 0.5, EndFormAgree = 1.0;
        /// <summary>
        /// Only these prefixes may become the first word when a glued pair is split; anything else
        /// at the cut is skipped.
        /// </summary>
        static readonly HashSet<string> SplitHeads = new HashSet<string>(new[] { "в", "с", "к", "у", "о", "и", "а", "я", "не", "на", "по", "за", "из", "от", "до", "об", "во", "со", "ко", "но", "же", "ли", "бы", "то", "про", "для", "под", "над", "без", "при", "что", "как", "так", "уже", "еще", "ещё", "это", "мы", "вы", "он", "она", "они", "все", "всё", "мне", "его", "их", "мой", "моя", "наш", "ваш", "тоже", "даже", "чтобы", "если", "или", "очень" });
        /// <summary>
        /// Minimum length, after trimming edges, of an exact layout conversion that SureLayout
        /// applies at once.
        /// </summary>
        public static int SureLen = 7;
        const double OrthoW = 2.0;

        /// <summary>
        /// Reads "name value" pairs separated by spaces or tabs, with invariant-culture numbers.
        /// Malformed lines and unknown names are skipped, and for a repeated name the later line
        /// wins. Because the file is read whole before parsing, a read error throws before W
        /// changes.
        /// </summary>
        public static void LoadWeights(string path)
        {
            // Works on a copy so weights not named in the file keep their current values and W is
            // replaced in one assignment.
            var w = (double[])W.Clone();
            foreach (var line in File.ReadAllLines(path))
            {
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                double v;
                if (p.Length < 2 || !double.TryParse(p[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v))
                    continue;
                // HintProb is set directly, not through the copy.
                if (p[0] == "hint") HintProb = v;
                else { int i = Array.IndexOf(Names, p[0]); if (i >= 0) w[i] = v; }
            }
            W = w;
        }

        static double Clamp(double x, double lo, double hi) => x < lo ? lo : x > hi ? hi : x;

        /// <summary>
        /// One reading of the typed word. Core is lower case with ё folded to е and is used for
        /// lookups. Pattern carries the case to copy back. Lead and Trail are the outer
        /// non-letters, converted when Switched. Signs counts edge characters absorbed into the
        /// conversion. Edits permits a spelling search from this reading. Punct marks a trailing
        /// б/ю that was moved into the trail.
        /// </summary>
        sealed class Src { public string Core, Pattern, Lead, Trail; public Lang Lang; public bool Switched, Edits, Punct, UpperMid; public int Signs; }
        /// <summary>
        /// Text is the final output, edges included. F is filled by whichever builder creates the
        /// candidate and by later passes; U = W·F is set just before ranking.
        /// </summary>
        public sealed class Cand { public string Text, Kind; public Lang Lang; public bool Switched; public int Edits; public readonly double[] F = new double[N]; public double U; }
        /// <summary>
        /// Number of cheapest decoder results kept per source; later results survive only if they
        /// also appear among the spell suggestions.
        /// </summary>
        public const int PerSource = 10;

        /// <summary>
        /// Thread-static and null by default, so feature dumping happens only on threads that set
        /// it.
        /// </summary>
        [ThreadStatic] public static StringBuilder Dump;
        [ThreadStatic] public static int DumpIndex;

        /// <summary>
        /// Returns false when the ranker does not handle the word at all. Returns true with result
        /// null to leave the word as typed, and true with a result for a replacement or a hint
        /// list. The steps run in order: filter, build the keep candidate, run the old steps,
        /// collect sources, generate candidates, post-process, score, de-duplicate, decide.
        /// </summary>
        public static bool TryDecide(string word, Lang cur, AppSettings s, bool sentenceStart, List<Chooser.Prop> props, Func<ProcessResult> oldSteps, out ProcessResult result)
        {
            result = null;
            // Nothing is handled when the feature is off, there is no current layout or the word
            // is empty.
            if (!Features.Ranker || cur == Lang.None || string.IsNullOrEmpty(word)) return false;
            if (word.Length > 30) return false;
            if (word.Any(char.IsDigit) || word.Any(char.IsWhiteSpace) || word.IndexOf('`') >= 0 || word[0] == '~')
                return false;
            // b and e move inward to the first and last letter, so word[b..e) is the core and the
            // outside is edge punctuation.
            int b = 0, e = word.Length;
            while (b < e && !char.IsLetter(word[b])) b++;
            while (e > b && !char.IsLetter(word[e - 1])) e--;
            // Rejects words with no letter, more than two leading or more than three trailing
            // non-letters; for example "((x..." with four trailing dots fails.
            if (e <= b || b > 2 || word.Length - e > 3)
                return false;

            string core = word.Substring(b, e - b);
            bool pure = core.All(char.IsLetter);
            // A non-letter inside the core is tolerated only for the English layout, and only when
            // it is one of LetterSigns.
            if (!pure && !(cur == Lang.En && core.All(ch => char.IsLetter(ch) || LetterSigns.IndexOf(ch) >= 0)))
                return false;
            string letters = new string(core.Where(char.IsLetter).ToArray());
            // Counts letters only; the lower bound is never below four whatever MinWordLength
            // says.
            if (letters.Length < Math.Max(4, s.MinWordLength) || letters.Length > 24)
                return false;
            if (LayoutConverter.ScriptOf(letters) != cur)
                return false;
            // All-caps words and words with a capital after the first letter are left to other
            // code.
            if (letters.All(char.IsUpper) || letters.Skip(1).Any(char.IsUpper))
                return false;
            if (s.LearnedNoTypo.Any(u => string.Equals(u, core, StringComparison.OrdinalIgnoreCase)))
                return false;

            // Spelling fixes need all three settings; with neither fixes nor layout switching
            // there is nothing to rank.
            bool autoFix = s.SpellAutoFix && s.SpellEnabled && s.CorrectionMode >= 1;
            if (!autoFix && !s.AutoSwitch)
                return false;
            // Only a pure word judged invalid (false) goes on; valid (true) or undetermined (null)
            // stops here.
            if (pure && WordProcessor.Validity(core, cur) != false)
                return false;
            if (pure && SpellService.HasCaseVariant(core, cur))
                return false;

            Lang other = LayoutConverter.Other(cur);
            // A capital first letter outside sentence start usually marks a name, so these words
            // later get much stricter typo filtering.
            bool upperMid = char.IsUpper(letters[0]) && !sentenceStart;
            string core0 = core.ToLowerInvariant().Replace('ё', 'е');
            // Words with signs in the core get the floor values -9 and -12 instead of n-gram
            // scores; the clamps keep very unlikely words from dominating.
            double selfPlaus = pure ? NgramModel.Score(core0, cur) : -9;
            if (selfPlaus < -9) selfPlaus = -9;
            double selfWorst = pure ? NgramModel.Worst(core0, cur) : -12;
            if (selfWorst < -12) selfWorst = -12;
            // 0 when the typed word is not in the frequency list; later decisions treat keepRank
            // == 0 as "unknown word".
            int keepRank = pure ? FreqModel.RankX(core0, cur) : 0;

            var cands = new List<Cand>();
            // The keep candidate has F_CHANGE 0 and only the k_ features, so its U comes from
            // those weights alone.
            var keep = new Cand { Text = word, Kind = "оставить", Lang = cur };
            keep.F[F_K_PLAUS] = selfPlaus; keep.F[F_K_WORST] = selfWorst;
            keep.F[F_K_INFREQ] = keepRank > 0 ? 1 : 0;
            keep.F[F_K_FREQB] = FreqModel.BonusX(core0, cur);
            // Short words get a larger value, e.g. 6 letters gives 0.5 and 4 letters gives 0.75.
            keep.F[F_K_LENINV] = 3.0 / letters.Length;
            cands.Add(keep);

            string oldText = null, oldHint = null;
            if (oldSteps != null)
            {
                ProcessResult oldResult = null;
                // A throwing old-step pipeline is logged and treated as if it produced nothing.
                try { oldResult = oldSteps(); } catch (Exception ex) { ErrorLog.Write(ex); }
                // oldText is kept only for a real replacement that differs from the typed word;
                // oldHint is the first hint when the old steps only hinted.
                if (oldResult != null && !oldResult.IsHint && !string.IsNullOrEmpty(oldResult.NewText)
                    && oldResult.NewText != word) oldText = oldResult.NewText;
                if (oldResult != null && oldResult.IsHint && oldResult.Hints != null && oldResult.Hints.Length > 0)
                    oldHint = oldResult.Hints[0];
            }
            // Marks that the old steps left the word alone, which supports keeping it.
            if (oldText == null) keep.F[F_K_OLD] = 1;

            var srcs = new List<Src>();
            // The word's own source exists only for pure words with fixes on; capitalised
            // mid-sentence words need Features.UpperTypos.
            if (pure && autoFix && (!upperMid || Features.UpperTypos))
                srcs.Add(new Src { Core = core0, Pattern = core, Lang = cur,
                    Lead = word.Substring(0, b), Trail = word.Substring(e), Edits = true,
                    UpperMid = upperMid });
            if (s.AutoSwitch)
            {
                // k is how many leading characters stay outside the converted piece and m how many
                // trailing ones. For the Russian layout only k == b, m == trailing count passes,
                // so just the core converts. For English, edge characters may be converted too:
                // with one sign on each side the pairs (1,1), (1,0), (0,1) and (0,0) give four
                // pieces.
                for (int k = b; k >= 0; k--)
                    for (int m = word.Length - e; m >= 0; m--)
                    {
                        string piece = word.Substring(k, (word.Length - k) - m);
                        if (!((k >= b && m >= word.Length - e) || cur == Lang.En))
                            continue;
                        string conv = LayoutConverter.Convert(piece, cur);
                        // An English result may keep one interior apostrophe that is not at the
                        // end, such as a contraction; it then gets no spelling search.
                        bool apos = other == Lang.En && conv.Length > 2
                            && conv.IndexOf('\'') > 0 && conv[conv.Length - 1] != '\''
                            && conv.Count(ch => ch == '\'') == 1;
                        // The converted piece must have at least three characters, consist of
                        // letters (or that apostrophe) and be in the other script.
                        if (conv.Length < 3 || !conv.All(ch => char.IsLetter(ch) || (apos && ch == '\'')) || LayoutConverter.ScriptOf(conv) != other)
                            continue;
                        // Counts edge characters pulled into the conversion; with one leading and
                        // one trailing sign and k = m = 0 this gives 2.
                        int sign = (b - k) + ((word.Length - e) - m);
                        srcs.Add(new Src { Core = conv.ToLowerInvariant().Replace('ё', 'е'),
                            Pattern = conv, Lang = other, Switched = true,
                            Lead = WordProcessor.ConvertLead(word.Substring(0, k), cur),
                            Trail = WordProcessor.ConvertTrail(word.Substring(word.Length - m), cur),
                            Signs = sign,
                        Edits = !apos && (sign == 0 || (k == 0 && m == 0)) });
                    }
                // A Russian word ending in б or ю gets a source that converts it without that last
                // letter. The letter goes into Trail through ConvertTrail, so it is treated as
                // punctuation typed after an English word.
                if (cur == Lang.Ru && pure && core.Length >= 4 && "бюБЮ".IndexOf(core[core.Length - 1]) >= 0)
                {   // пунктуация, прилипшая к переведенному слову
                    var inner = core.Substring(0, core.Length - 1);
                    var ic = LayoutConverter.Convert(inner, cur);
                    if (ic.All(char.IsLetter) && LayoutConverter.ScriptOf(ic) == other)
                        srcs.Add(new Src { Core = ic.ToLowerInvariant(), Pattern = inner, Lang = other,
                            Switched = true, Edits = true, Punct = true,
                            Lead = WordProcessor.ConvertLead(word.Substring(0, b), cur),
                            Trail = WordProcessor.ConvertTrail(word.Substring(e - 1), cur) });
                }
            }

            // Counts sources that reach the spell search; only the first four do, and the rest
            // only contribute their layout candidate.
            int fuzzy = 0;
            foreach (var src in srcs)
            {
                double gain = 0;
                if (src.Switched)
                {
                    // Gain is how much more plausible the converted text is than the typed one: -3
                    // against selfPlaus -8 gives 5. Non-switched sources keep 0, and fuzzy
                    // candidates of a switched source inherit the same gain.
                    gain = Clamp(NgramModel.Score(src.Core, other), -9, 0) - selfPlaus;
                    var c = NewCand(src, src.Core, 0, 0, gain, s);
                    c.Kind = "раскладка";
                    cands.Add(c);
                }
                // The layout candidate is already added above, so sources that cannot be edited
                // still count as a plain conversion.
                if (!autoFix || src.Core.Length < 3 || !src.Edits)
                    continue;
                if (++fuzzy > 4)
                    continue;
                List<string> sug;
                // A failing suggester just means no suggestion features.
                try { sug = SpellService.Suggest(src.Core, src.Lang, 8); }
                catch { sug = new List<string>(); }
                // Folded like Core so suggestion positions can be matched against decoder keys and
                // shortlist words.
                var sugLower = sug.Select(x => x.ToLowerInvariant().Replace('ё', 'е')).ToList();
                Dictionary<string, double> raw;
                // On a decoder failure this source yields no fuzzy candidates but keeps its layout
                // candidate.
                try { raw = SpellDecoder.Candidates(src.Core, src.Lang, sug, true); }
                catch (Exception ex) { ErrorLog.Write(ex); continue; }
                // The 1e-9 slack keeps costs that equal the budget from being lost to rounding.
                double budget = Budget(src.Core.Length);
                // Pre ranks results for the shortlist: cost minus frequency bonus minus 0.2 of
                // each context score, lowest first.
                var pool = raw.Where(kv => kv.Key != src.Core && kv.Value <= budget + 1e-9)
                    .Select(kv => new { W = kv.Key, Cost = kv.Value, Pre = kv.Value - FreqModel.BonusX(kv.Key, src.Lang) - 0.2 * Bigrams.CtxLog(kv.Key, src.Lang) - 0.2 * Bigrams.CtxBonus2(kv.Key, src.Lang) })
                    .OrderBy(x => x.Pre).ToList();
                var shortlist = pool.Take(PerSource).ToList();
                // Results beyond PerSource are kept only if the suggester also proposed them.
                foreach (var extra in pool.Skip(PerSource))
                    if (sugLower.Contains(extra.W)) shortlist.Add(extra);
                // Personal words within budget are added unless already present; their Pre is just
                // the cost.
                foreach (var pe in PersonalWords.Near(src.Core, src.Lang))
                    if (pe.Value <= budget + 1e-9 && !shortlist.Any(x => x.W == pe.Key))
                        shortlist.Add(new { W = pe.Key, Cost = pe.Value, Pre = pe.Value });
                // For a capitalised mid-sentence word only cheap fixes survive: cost ≤
                // UpperMidMaxCost, same first letter, frequency rank 1..UpperMidMaxRank.
                if (src.UpperMid)
                    shortlist = shortlist.Where(x => x.Cost <= UpperMidMaxCost + 1e-9 && x.W.Length > 0
                        && x.W[0] == src.Core[0] && FreqModel.Rank(x.W, src.Lang) > 0
                        && FreqModel.Rank(x.W, src.Lang) <= UpperMidMaxRank).ToList();
                Dictionary<string, double> orthoV = null;
                // Orthographic variants of the own Russian core are added if they are ranked and
                // valid. The shortlist is not re-sorted, so their Pre of 0 has no effect.
                if (Features.Ortho && !src.Switched && src.Lang == Lang.Ru && !src.UpperMid)
                {
                    orthoV = SpellRules.OrthoVariants(src.Core, true);
                    foreach (var kv in orthoV.OrderBy(o => o.Value))
                        if (!shortlist.Any(x => x.W == kv.Key) && FreqModel.RankX(kv.Key, src.Lang) != 0
                            && WordProcessor.Validity(kv.Key, src.Lang) == true)
                            shortlist.Add(new { W = kv.Key, Cost = SpellService.TypingCost(src.Core, kv.Key), Pre = 0.0 });
                }

                foreach (var f in shortlist)
                {
                    // Edit distance with a cap argument of 3 gives F_EDITS and the Cand.Edits used
                    // by later decisions.
                    int ed = SpellGenerator.Distance(src.Core, f.W, 3);
                    var c = NewCand(src, f.W, f.Cost, ed, gain, s);
                    c.Kind = src.Switched ? "раскладка+опечатка" : "опечатка";
                    c.F[F_SWEDITS] = src.Switched ? ed : 0;
                    c.F[F_LENINV] = 3.0 / src.Core.Length;
                    // 1 when the first or last letter does not match in the sense of EdgesAgree.
                    c.F[F_EDGES] = EdgesAgree(src.Core, f.W) ? 0 : 1;
                    int si = sugLower.IndexOf(f.W);
                    // si is the rank among the spell suggestions: 0 marks the top suggestion and
                    // -1 marks words the suggester did not propose.
                    c.F[F_SUGG1] = si == 0 ? 1 : 0;
                    c.F[F_SUGG] = si >= 0 ? 1 : 0;
                    // An orthographic variant scores F_ORTH only if it is not just one vowel
                    // swapped in the last two letters, which VowelInEnding detects.
                    c.F[F_ORTH] = orthoV != null && orthoV.ContainsKey(f.W) && !VowelInEnding(src.Core, f.W) ? 1 : 0;
                    cands.Add(c);
                }

                // Turns spell suggestions that split the core into two letter words into "склейка"
                // candidates; this needs the concatenation to equal Core exactly.
                if (!src.Switched && !src.UpperMid)
                    for (int si = 0; si < sugLower.Count; si++)
                    {
                        var pr = sugLower[si].Split(' ');
                        if (pr.Length != 2 || pr.Any(x => x.Length == 0 || !x.All(char.IsLetter)) || pr[0] + pr[1] != src.Core)
                            continue;
                        var raw2 = sug[si];
                        var pr2 = raw2.Split(' ');
                        // If the suggester upper-cased the first word but the typed prefix of the
                        // same length is not upper case, it is lowered so MatchCase follows the
                        // typed case.
                        if (pr2.Length == 2 && pr2[0].Length > 1 && pr2[0].All(char.IsUpper)
                            && !src.Pattern.Substring(0, pr2[0].Length).All(char.IsUpper))
                            raw2 = pr2[0].ToLowerInvariant() + " " + pr2[1]; // регистр диктует исходное слово
                        var c = new Cand { Text = src.Lead + SpellService.MatchCase(src.Pattern, raw2) + src.Trail, Kind = "склейка", Lang = src.Lang };
                        c.F[F_CHANGE] = 1; c.F[F_SPLIT] = 1;
                        // Average of the word frequency bonuses, with a fixed 0.4 for a one-letter
                        // word.
                        c.F[F_FREQ] = pr.Average(x => x.Length == 1 ? 0.4 : FreqModel.BonusX(x, src.Lang));
                        c.F[F_NOFREQ] = pr.Any(x => x.Length > 1 && FreqModel.RankX(x, src.Lang) == 0) ? 1 : 0;
                        c.F[F_CTX] = Bigrams.CtxLog(pr[0], src.Lang);
                        c.F[F_SPLITPAIR] = PairLog(pr[0], pr[1], src.Lang);
                        c.F[F_SUGG1] = si == 0 ? 1 : 0; c.F[F_SUGG] = 1;
                        cands.Add(c);
                    }
            }

            // Split-with-typo is tried from the first own Russian source only. wholeCost is the
            // cost of the cheapest plain typo fix that is valid and ranked, or double.MaxValue
            // when none exists.
            if (Features.SplitTypo && autoFix)
            {
                foreach (var src in srcs.Where(x => x.Edits && !x.UpperMid && !x.Switched
                                                    && x.Lang == Lang.Ru).Take(1))
                {
                    double wholeCost = cands.Where(c => c.Kind == "опечатка" && !c.Switched
                        && c.F[F_INVALID] == 0 && c.F[F_NOFREQ] == 0).Select(c => c.F[F_COST])
                        .DefaultIfEmpty(double.MaxValue).Min();
                    SplitTypoCands(src, cands, wholeCost);
                }
            }

            // Up to two switched Russian sources that permit edits are tried for a split after
            // conversion.
            if (Features.SplitTypo && autoFix && s.AutoSwitch)
            {
                foreach (var src in srcs.Where(x => x.Switched && x.Edits && x.Lang == Lang.Ru).Take(2))
                    SwitchedSplitCands(src, cands);
            }

            // Caller proposals become candidates in the current layout. Split proposals get split
            // features; the others get typo features measured against core0.
            if (props != null && autoFix)
                foreach (var p in props)
                {
                    if (p == null || string.IsNullOrEmpty(p.Text)) continue;
                    var c = new Cand { Text = p.Text, Kind = p.Source, Lang = cur };
                    string cand = WordProcessor.TrimNonLetters(p.Text).ToLowerInvariant().Replace('ё', 'е');
                    c.F[F_CHANGE] = 1;
                    if (p.Source == "склейка")
                    {
                        string[] pt = cand.Split(' ').Where(x => x.Length > 0).ToArray();
                        c.F[F_SPLIT] = 1;
                        c.F[F_FREQ] = pt.Length == 0 ? 0 : pt.Average(x => x.Length == 1 ? 0.4 : FreqModel.BonusX(x, cur));
                        c.F[F_NOFREQ] = pt.Any(x => x.Length > 1 && FreqModel.RankX(x, cur) == 0) ? 1 : 0;
                        if (pt.Length == 2) { c.F[F_CTX] = Bigrams.CtxLog(pt[0], cur); c.F[F_SPLITPAIR] = PairLog(pt[0], pt[1], cur); }
                    }
                    else
                    {
                        c.F[F_COST] = SpellService.TypingCost(core0, cand);
                        c.F[F_EDITS] = SpellGenerator.Distance(core0, cand, 3);
                        c.F[F_FREQ] = FreqModel.BonusX(cand, cur);
                        c.F[F_NOFREQ] = FreqModel.RankX(cand, cur) == 0 ? 1 : 0;
                        c.F[F_CTX] = Bigrams.CtxLog(cand, cur);
                        c.F[F_CTX2] = Bigrams.CtxBonus2(cand, cur);
                        c.F[F_LENINV] = 3.0 / Math.Max(1, core0.Length);
                        // Proposals whose source starts with "название" count as IT words; all
                        // others set F_SHORT.
                        if (p.Source.StartsWith("название", StringComparison.Ordinal)) c.F[F_IT] = 1; else c.F[F_SHORT] = 1;
                    }
                    cands.Add(c);
                }

            // The old steps' replacement is added only when no existing candidate has the same
            // text ignoring case. Its language comes from its script, falling back to the current
            // layout.
            if (oldText != null && !cands.Any(c => string.Equals(c.Text, oldText, StringComparison.OrdinalIgnoreCase)))
            {
                string oldCore = WordProcessor.TrimNonLetters(oldText).ToLowerInvariant().Replace('ё', 'е');
                var c = new Cand { Text = oldText, Kind = "прежние шаги",
                    Lang = LayoutConverter.ScriptOf(oldText) == Lang.None ? cur : LayoutConverter.ScriptOf(oldText) };
                c.Switched = c.Lang != cur;
                c.F[F_CHANGE] = 1;
                c.F[F_SWITCH] = c.Switched ? 1 : 0;
                c.F[F_FREQ] = oldCore.IndexOf(' ') >= 0 ? 0 : FreqModel.BonusX(oldCore, c.Lang);
                c.F[F_SPLIT] = oldCore.IndexOf(' ') >= 0 ? 1 : 0;
                cands.Add(c);
            }
            foreach (var c in cands)
            {
                // Marks every candidate equal to the old result or old hint ignoring case,
                // including ones built independently above.
                if (oldText != null && string.Equals(c.Text, oldText, StringComparison.OrdinalIgnoreCase)) c.F[F_OLD] = 1;
                if (oldHint != null && string.Equals(c.Text, oldHint, StringComparison.OrdinalIgnoreCase)) c.F[F_OLDHINT] = 1;
            }

            // Rewrites matching typo candidates into "letter + word" or "word + letter" pairs;
            // both passes use the first own Russian editable source.
            if (Features.GluedOne && autoFix)
            {
                var own = srcs.FirstOrDefault(x => x.Edits && !x.Switched && !x.UpperMid && x.Lang == Lang.Ru);
                if (own != null) GluedOneCands(own, cands);
                if (own != null && Features.GluedLast) GluedLastCands(own, cands);
            }

            // If the first two letters differ and are not neighbouring keys, and some own typo or
            // old-step candidate keeps the first letter and is a ranked word other than the core,
            // candidates that are just the core minus its first letter are dropped. Glued
            // candidates have already been relabelled, so they survive.
            if (Features.NoEdgeDrop)
            {
                var own0 = srcs.FirstOrDefault(x => x.Edits && !x.Switched);
                if (own0 != null && own0.Core.Length >= 4 && own0.Core[0] != own0.Core[1] && !SpellService.KeysAdjacent(own0.Core[0], own0.Core[1]))
                {
                    string rest0 = own0.Core.Substring(1);
                    Func<Cand, string> low = c => WordProcessor.TrimNonLetters(c.Text).ToLowerInvariant().Replace('ё', 'е');
                    Func<Cand, bool> own = c => (c.Kind == "опечатка" || c.Kind == "прежние шаги") && !c.Switched && c.F[F_SPLIT] == 0;
                    if (cands.Any(c => own(c) && low(c).Length >= 1 && low(c)[0] == own0.Core[0]
                             && low(c) != own0.Core && FreqModel.RankX(low(c), own0.Lang) > 0))
                        cands.RemoveAll(c => own(c) && low(c) == rest0);
                }
            }

            // Both passes run before scoring, so removals and new F_FORM/F_AGREE values affect U.
            if (Features.ExactLayout) DropTyposOfExactLayout(cands);
            if (Features.WordForm) FormFeatures(cands, keep);

            foreach (var c in cands)
            {
                double u = 0;
                // U is the dot product of the current weights and the features.
                for (int j = 0; j < N; j++) u += W[j] * c.F[j];
                c.U = u;
            }

            if (Dump != null)
            {
                // Dump format: one "#W" header line with index, layout and word, then one "C" line
                // per candidate holding text, kind and all N features in invariant culture.
                Dump.Append("#W\t").Append(DumpIndex).Append('\t').Append(cur).Append('\t').Append(word).Append('\n');
                foreach (var c in cands)
                {
                    Dump.Append("C\t").Append(c.Text).Append('\t').Append(c.Kind).Append('\t');
                    for (int j = 0; j < N; j++)
                    {
                        if (j > 0) Dump.Append(' ');
                        Dump.Append(c.F[j].ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    Dump.Append('\n');
                }
            }
            var uniq = new List<Cand>();
            Func<string, string> foldYo = x => Features.YoMerge ? x.Replace('ё', 'е').Replace('Ё', 'Е') : x;
            // Sorted by descending U, keeping the first candidate of each case-insensitive text,
            // with ё folded when YoMerge is on. The keep candidate is never removed by the passes
            // above, so uniq is never empty; the stable sort lets earlier candidates win ties.
            foreach (var c in cands.OrderByDescending(x => x.U))
                if (!uniq.Any(u => string.Equals(foldYo(u.Text), foldYo(c.Text), StringComparison.OrdinalIgnoreCase))) uniq.Add(c);
            var best = uniq[0];
            // Softmax of the winner: for U values 2, 1 and 0, z ≈ 1 + 0.368 + 0.135 = 1.503 and
            // prob ≈ 0.665.
            double z = uniq.Sum(c => Math.Exp(c.U - best.U));
            double prob = 1 / z;
            Trace("общий выбор по весам: " + string.Join(" | ", uniq.Take(4).Select(c => c.Kind + " «" + c.Text + "» " + c.U.ToString("0.00")))
                + "; вероятность лучшего " + prob.ToString("0.00"));

            if (Features.SureLayout && s.AutoSwitch)
            {
                // A sure conversion is an exact layout candidate with no edits whose text is long
                // enough, only letters or hyphens, and valid.
                var sure = uniq.FirstOrDefault(c => c.Kind == "раскладка" && c.Switched && c.Edits == 0
                    && IsSureLayout(c.Text, other));
                // With SureFreq, a sure conversion that is not ranked gives way to a ranked
                // switched edit that won.
                if (sure != null && Features.SureFreq && !ReferenceEquals(best, sure) && best.Switched
                    && best.Edits > 0 && !IsInFreq(sure.Text, other) && IsInFreq(best.Text, other))
                    sure = null; // точный перевод вне частотного словаря не выигрывает у набранной правки
                // The sure conversion is applied when keep won, when it won itself, or when the
                // winner is uncertain.
                if (sure != null && (ReferenceEquals(best, keep) || ReferenceEquals(best, sure) || prob < HintProb))
                {
                    Trace("точный перевод в длинное настоящее слово «" + sure.Text + "» — ставим сразу");
                    // Margin here is the sure candidate's own softmax probability, not the
                    // winner's.
                    result = new ProcessResult { NewText = CaseOf(sure.Text, oldText, oldHint),
                        SwitchTo = other, Autoswitched = true, Kind = ChangeKind.Switch,
                        Score = -sure.U, Margin = Math.Exp(sure.U - best.U) / z, Feat = "раскладка (длинное слово)" };
                    return true;
                }
            }

            // A rare typo winner can yield to a frequent rival of the same kind and language. The
            // rival must be within RareBestGap, use more edits, rank ≤ RareBestTop, and the winner
            // must be unranked or ranked at least ten times further down. Example: winner rank
            // 50000 and rival rank 800 qualify, since 50000 > 10000 and 50000 ≥ 8000.
            if (Features.RareBest && !ReferenceEquals(best, keep) && best.Kind.IndexOf("опечатка", StringComparison.Ordinal) >= 0)
            {
                // Under Features.Truncated, a winner that only adds letters to the typed core is
                // not challenged.
                var trunc = !Features.Truncated || !Extends(core0, best);
                int rb = RankOfCand(best);
                var derank = trunc && (rb == 0 || rb > RareBestMin) ? uniq.FirstOrDefault(c =>
                    !ReferenceEquals(c, best) && !ReferenceEquals(c, keep)
                    && c.Lang == best.Lang && c.Kind == best.Kind && best.U - c.U <= RareBestGap
                    && c.Edits > best.Edits && RankOfCand(c) > 0 && RankOfCand(c) <= RareBestTop
                    && (rb == 0 || rb >= 10 * RankOfCand(c))) : null;
                if (derank != null)
                {
                    Trace("редкое «" + best.Text + "» обошло частое «" + derank.Text + "» — подсказка, частое первым");
                    // DoubtfulMode 2 leaves the word unchanged. In mode 0 with hints on, a hint
                    // list with the frequent rival first is returned; otherwise the normal flow
                    // continues.
                    if (s.DoubtfulMode == 2) return true;
                    if (s.DoubtfulMode == 0 && Features.Hint)
                    {
                        var many = new List<Cand> { derank, best };
                        // Further hints must carry at least 5% probability; at most three are
                        // shown.
                        many.AddRange(uniq.Where(c => !ReferenceEquals(c, keep) && !ReferenceEquals(c, derank)
                            && !ReferenceEquals(c, best) && Math.Exp(c.U - best.U) / z >= 0.05));
                        result = new ProcessResult { NewText = word, IsHint = true,
                            Hints = many.Take(3).Select(c => CaseOf(c.Text, oldText, oldHint)).ToArray(),
                            Score = -best.U, Margin = prob, Kind = ChangeKind.Typo };
                        return true;
                    }
                }
            }

            // Keep won, or the winner's text equals the typed word; the result is at most a hint.
            if (ReferenceEquals(best, keep) || string.Equals(best.Text, word, StringComparison.Ordinal))
            {
                // A close one-edit variant is hinted only for long words not in the frequency
                // list, and only when keep is the winner.
                string near = Features.CloseHint && Features.Hint && s.DoubtfulMode == 0 && ReferenceEquals(best, keep)
                    && !upperMid && letters.Length >= CloseHintLen && keepRank == 0 ? CloseVariant(cands, cur) : null;
                if (near != null)
                {
                    Trace("оставить лучше, но длинное слово в одной правке от слова «" + near + "» — подсказка");
                    result = new ProcessResult { NewText = word, IsHint = true, Hints = new[] { CaseOf(near, oldText, oldHint) },
                        Score = -best.U, Margin = prob, Kind = ChangeKind.Typo };
                    return true;
                }
                var weakKeep = Features.WeakKeep && Features.Hint && s.DoubtfulMode == 0 && ReferenceEquals(best, keep)
                    && keepRank == 0 && prob < WeakKeepProb ? WeakKeepHints(uniq, keep, best, z, upperMid) : null;
                if (weakKeep != null)
                {
                    Trace("оставить победило неуверенно (" + prob.ToString("0.00") + ") — подсказка «" + weakKeep[0] + "»");
                    result = new ProcessResult { NewText = word, IsHint = true,
                        Hints = weakKeep.Select(x => CaseOf(x, oldText, oldHint)).ToArray(),
                        Score = -best.U, Margin = prob, Kind = ChangeKind.Typo };
                }
                // Returning true with result still null tells the caller to leave the word as
                // typed.
                return true;
            }

            // Uncertain means hints are enabled and the winner's probability is below HintProb.
            bool unsure = Features.Hint && prob < HintProb;
            // When the winner is confident, a choice between several endings of the same stem can
            // still turn into a hint.
            if (!unsure && Features.EndForms && Features.Hint && s.DoubtfulMode != 1
                && !ReferenceEquals(best, keep) && !upperMid)
            {
                var forms = EndFormRivals(core0, best, uniq, keep);
                if (forms != null)
                {
                    Trace("не хватает последней буквы, форм несколько: «"
                        + string.Join("» | «", forms.Select(c => c.Text)) + "» — подсказка");
                    if (s.DoubtfulMode == 2) return true;
                    result = new ProcessResult { NewText = word, IsHint = true,
                        Hints = forms.Take(3).Select(c => CaseOf(c.Text, oldText, oldHint)).ToArray(),
                        Score = -best.U, Margin = prob, Kind = ChangeKind.Typo };
                    return true;
                }
            }

            // DoubtfulMode 2 leaves uncertain words unchanged; mode 0 hints, and any other mode
            // falls through and applies the winner.
            if (unsure && s.DoubtfulMode == 2) return true;
            if (unsure && s.DoubtfulMode == 0)
            {
                // Hints are candidates other than keep with at least 5% probability, in score
                // order, at most three.
                var hints = uniq.Where(c => !ReferenceEquals(c, keep) && Math.Exp(c.U - best.U) / z >= 0.05)
                    .Take(3).Select(c => CaseOf(c.Text, oldText, oldHint)).ToArray();
                result = new ProcessResult { NewText = word, IsHint = true, Hints = hints,
                    Score = -best.U, Margin = prob,
                    Kind = best.Switched && best.Edits == 0 && best.Kind == "раскладка" ? ChangeKind.Switch : ChangeKind.Typo };
                return true;
            }

            // Applies the winner; switched winners also ask for the other layout.
            result = new ProcessResult
            {
                NewText = CaseOf(best.Text, oldText, oldHint), SwitchTo = best.Switched ? other : Lang.None,
                Autoswitched = best.Switched, Kind = best.Kind == "раскладка" ? ChangeKind.Switch : ChangeKind.Typo,
                Score = -best.U, Margin = prob, Feat = best.Kind + " p=" + prob.ToString("0.00")
            };
            return true;
        }

        /// <summary>
        /// The decoder's budget for the length, raised to at least Budget5 for five-letter words
        /// when TwoTypos5 is on.
        /// </summary>
        static double Budget(int n)
        {
            double b = SpellDecoder.Budget(n);
            if (Features.TwoTypos5 && n == 5) b = Math.Max(b, Budget5);
            return b;
        }

        /// <summary>
        /// Multi-word or empty texts have no rank and give 0.
        /// </summary>
        static int RankOfCand(Cand c) // 0 — нет частотного ранга
        {
            string t = WordProcessor.TrimNonLetters(c.Text).ToLowerInvariant().Replace('ё', 'е');
            return t.Length > 0 && t.IndexOf(' ') < 0 ? FreqModel.RankX(t, c.Lang) : 0;
        }

        /// <summary>
        /// Hint candidates after an uncertain keep need at least 10% probability. They must be
        /// either a layout conversion with positive n-gram gain and only letters between the edges,
        /// or (not for capitalised mid-sentence words) a valid non-split word that only adds one or
        /// two letters to the typed one and is personal, an IT word or ranked within WeakKeepRank.
        /// Returns up to three texts in score order, or null.
        /// </summary>
        static string[] WeakKeepHints(List<Cand> uniq, Cand keep, Cand best, double z, bool upperMid)
        {
            string typed = WordProcessor.TrimNonLetters(keep.Text).ToLowerInvariant().Replace('ё', 'е');
            var r = uniq.Where(c => !ReferenceEquals(c, keep) && Math.Exp(c.U - best.U) / z >= 0.10
                && ((c.Kind == "раскладка" && c.F[F_NGGAIN] > 0
                        && WordProcessor.TrimNonLetters(c.Text).All(char.IsLetter))
                    || (!upperMid && c.F[F_SPLIT] == 0 && c.F[F_INVALID] == 0 && OnlyMissing(typed, c)
                        && (c.F[F_USER] > 0 || c.F[F_IT] > 0 || (RankOfCand(c) > 0 && RankOfCand(c) <= WeakKeepRank)))))
                .Select(c => c.Text).Distinct().Take(3).ToArray();
            return r.Length > 0 ? r : null;
        }

        /// <summary>
        /// True when the candidate is one or two letters longer and contains the typed letters in
        /// order. Example: typed "прмер" against "пример" matches all five letters greedily.
        /// </summary>
        static bool OnlyMissing(string typed, Cand c)
        {
            string cand = WordProcessor.TrimNonLetters(c.Text).ToLowerInvariant().Replace('ё', 'е');
            if (cand.Length <= typed.Length || cand.Length > typed.Length + 2) return false;
            int i = 0;
            foreach (char ch in cand)
                if (i < typed.Length && typed[i] == ch) i++;
            return i == typed.Length;
        }

        /// <summary>
        /// Returns the winner followed by rivals when the winner is a non-split, non-switched typo
        /// that adds exactly one letter to the typed core and other ranked one-letter completions
        /// exist; otherwise returns null.
        /// </summary>
        static List<Cand> EndFormRivals(string t0, Cand best, List<Cand> uniq, Cand keep)
        {
            if (ReferenceEquals(best, keep) || best.Switched || best.F[F_SPLIT] != 0
                || best.Kind.IndexOf("опечатка", StringComparison.Ordinal) < 0)
                return null;
            if (t0.Length < 4 || !t0.All(char.IsLetter)) return null;
            Func<Cand, string> low = c => WordProcessor.TrimNonLetters(c.Text).ToLowerInvariant().Replace('ё', 'е');
            Func<Cand, bool> isForm = c => !ReferenceEquals(c, keep) && !c.Switched && c.F[F_SPLIT] == 0
                && c.Lang == best.Lang && low(c).Length == t0.Length + 1 && low(c).StartsWith(t0, StringComparison.Ordinal);
            if (!isForm(best)) return null;
            string bw = low(best);
            var rivals = uniq.Where(c => !ReferenceEquals(c, best) && isForm(c) && low(c) != bw
                && FreqModel.RankX(low(c), c.Lang) > 0 && FreqModel.RankX(low(c), c.Lang) <= EndFormRank).ToList();
            if (rivals.Count == 0) return null;
            string prev = Bigrams.CtxPrev;
            // With a previous word in the same language, strong context keeps the winner. Example:
            // the best rival count 2 requires at least 9 for the winner, plus at least
            // ContextFix.MinPair.
            if (prev != null && Bigrams.CtxPrevLang == best.Lang)
            {
                double bp = Bigrams.Count(prev, bw, best.Lang);
                double op = rivals.Max(c => Bigrams.Count(prev, low(c), c.Lang));
                if (bp >= ContextFix.MinPair && bp >= 3.0 * (op + 1)) return null; // двуграмма держит победителя
                // The three-letter ending mode is chosen from the winner alone, and its agreement
                // score must lead by EndFormAgree.
                bool three = Bigrams.HasEnding3(bw, best.Lang);
                double be = Bigrams.Agree(prev, bw, best.Lang, three);
                double oe = rivals.Max(c => Bigrams.Agree(prev, low(c), c.Lang, three));
                if (be - oe >= EndFormAgree) return null; // согласование держит победителя
            }
            var many = new List<Cand> { best };
            many.AddRange(rivals);
            return many;
        }

        /// <summary>
        /// True when the candidate continues a core of four or more letters by one to three
        /// letters.
        /// </summary>
        static bool Extends(string typedCore, Cand c)
        {
            string t = WordProcessor.TrimNonLetters(c.Text).ToLowerInvariant().Replace('ё', 'е');
            return typedCore.Length >= 4 && t.Length > typedCore.Length && t.Length <= typedCore.Length + 3
                && t.StartsWith(typedCore, StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires exactly one distinct one-edit plain typo that is valid and ranked; it is
        /// returned only if ranked within CloseHintRank.
        /// </summary>
        static string CloseVariant(List<Cand> cands, Lang cur)
        {
            var subs = cands.Where(c => c.Kind == "опечатка" && !c.Switched && c.F[F_EDITS] == 1
                && c.F[F_NOFREQ] == 0 && c.F[F_INVALID] == 0).Select(c => c.Text).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (subs.Count != 1) return null;
            int r = FreqModel.RankX(WordProcessor.TrimNonLetters(subs[0]).ToLowerInvariant().Replace('ё', 'е'), cur);
            return r > 0 && r <= CloseHintRank ? subs[0] : null;
        }

        /// <summary>
        /// Splits the own core after one to five letters, with a tail of at least four letters,
        /// e.g. seven letters allow cuts 1..3.
        /// </summary>
        static void SplitTypoCands(Src src, List<Cand> cands, double wholeCost)
        {
            string core = src.Core;
            for (int cut = 1; cut <= Math.Min(5, core.Length - 4); cut++)
            {
                string head = core.Substring(0, cut), tail = core.Substring(cut);
                // The head must be a known short word and the tail must be invalid on its own.
                if (!SplitHeads.Contains(head)) continue;
                if (WordProcessor.Validity(tail, src.Lang) != false) continue;
                List<string> sug;
                try { sug = SpellService.Suggest(tail, src.Lang, 8); }
                catch { sug = new List<string>(); }
                Dictionary<string, double> raw;
                try { raw = SpellDecoder.Candidates(tail, src.Lang, sug, true); }
                catch (Exception ex) { ErrorLog.Write(ex); continue; }
                double bud = Budget(tail.Length);
                // Corrected tails must cost more than zero, fit the budget, undercut wholeCost by
                // SplitTypoMargin, and be ranked and valid letter words; a one-letter head may not
                // be followed by its own letter. At most the three best by Pre are kept.
                foreach (var f in raw.Where(kv => kv.Key != tail && kv.Value > 0 && kv.Value <= bud + 1e-9
                        && kv.Value + SplitTypoMargin <= wholeCost + 1e-9 && !(head.Length == 1 && kv.Key[0] == head[0])
                        && kv.Key.All(char.IsLetter) && FreqModel.RankX(kv.Key, src.Lang) > 0 && WordProcessor.Validity(kv.Key, src.Lang) == true)
                    .Select(kv => new { W = kv.Key, Cost = kv.Value, Pre = kv.Value - FreqModel.BonusX(kv.Key, src.Lang) - 0.3 * PairLog(head, kv.Key, src.Lang) })
                    .OrderBy(x => x.Pre).Take(3).ToList())
                {
                    string fixedTail = f.W;
                    string cand = head + " " + fixedTail;
                    var c = new Cand { Text = src.Lead + SpellService.MatchCase(src.Pattern, cand) + src.Trail,
                        Kind = "склейка+опечатка", Lang = src.Lang, Switched = src.Switched,
                        Edits = SpellGenerator.Distance(tail, f.W, 3) };
                    c.F[F_CHANGE] = 1; c.F[F_SPLIT] = 1; c.F[F_SWITCH] = src.Switched ? 1 : 0;
                    c.F[F_SIGNS] = src.Signs;
                    c.F[F_COST] = f.Cost;
                    c.F[F_EDITS] = c.Edits;
                    c.F[F_SWEDITS] = src.Switched ? c.Edits : 0;
                    c.F[F_LENINV] = 3.0 / core.Length;
                    // Averages head and tail frequency bonuses, using 0.4 for a one-letter head.
                    c.F[F_FREQ] = ((head.Length == 1 ? 0.4 : FreqModel.BonusX(head, src.Lang)) + FreqModel.BonusX(fixedTail, src.Lang)) / 2;
                    c.F[F_CTX] = Bigrams.CtxLog(head, src.Lang);
                    c.F[F_SPLITPAIR] = PairLog(head, fixedTail, src.Lang);
                    c.F[F_SPLITTYPO] = 1;
                    cands.Add(c);
                }
            }
        }

        // одна буква приклеилась к следующему слову в начале
        static void GluedOneCands(Src src, List<Cand> cands)
        {
            string core = src.Core;
            // Needs five or more letters and a first letter from OneLetterRu; neighbouring keys at
            // the start look like a slip, not a glued word.
            if (core.Length < 5 || OneLetterRu.IndexOf(core[0]) < 0) return;
            if (SpellService.KeysAdjacent(core[0], core[1])) return;
            string pre = core.Substring(0, 1), body = core.Substring(1);
            // Only existing typo or old-step candidates equal to the core minus its first letter
            // are rewritten, and only when that pair has a positive bigram score.
            foreach (var c in cands)
            {
                if (c.Kind != "опечатка" && c.Kind != "прежние шаги") continue;
                if (c.Switched || c.F[F_SPLIT] > 0) continue;
                string t = WordProcessor.TrimNonLetters(c.Text), lo = t.ToLowerInvariant().Replace('ё', 'е');
                if (lo.Length < 3 || !lo.All(char.IsLetter)) continue;
                // Skips a body that begins with the glued letter itself, i.e. a doubled first
                // letter.
                if (lo[0] == core[0] || lo != body) continue;
                double pl = PairLog(pre, lo, Lang.Ru);
                if (pl <= 0) continue;
                // The rewritten text takes its case from the typed pattern and its kind changes,
                // so later filters keyed on "опечатка" no longer touch it.
                c.Text = src.Lead + SpellService.MatchCase(src.Pattern, pre + " " + t.ToLowerInvariant()) + src.Trail;
                c.Kind = "приклеенное слово";
                c.F[F_SPLITPAIR] = pl;
            }
        }

        // последняя буква — отдельное слово, приклеенное в конце
        static void GluedLastCands(Src src, List<Cand> cands)
        {
            // Mirror of GluedOneCands for a single letter at the end: the last letter must be in
            // OneLetterTailRu, differ from the one before it and not sit on a neighbouring key.
            string core = src.Core;
            if (core.Length < 5) return;
            char beforeLast = core[core.Length-2], last = core[core.Length-1];
            if (OneLetterTailRu.IndexOf(last) < 0 || beforeLast == last || SpellService.KeysAdjacent(beforeLast, last)) return;
            string suf = last.ToString(), body = core.Substring(0, core.Length-1);
            foreach (var c in cands)
            {
                if (c.Kind != "опечатка" && c.Kind != "прежние шаги") continue;
                if (c.Switched || c.F[F_SPLIT] > 0) continue;
                string t = WordProcessor.TrimNonLetters(c.Text), lo = t.ToLowerInvariant().Replace('ё', 'е');
                if (lo.Length < 4 || !lo.All(char.IsLetter) || lo != body) continue;
                double pl = PairLog(lo, suf, Lang.Ru);
                if (pl <= 0) continue;
                c.Text = src.Lead + SpellService.MatchCase(src.Pattern, t.ToLowerInvariant() + " " + suf) + src.Trail;
                c.Kind = "приклеенное слово";
                c.F[F_SPLITPAIR] = pl;
            }
        }

        // перевод раскладки + склейка двух слов
        static void SwitchedSplitCands(Src src, List<Cand> cands)
        {
            // Works only from a converted core that is invalid as a whole; tails keep at least
            // three letters.
            string core = src.Core;
            if (WordProcessor.Validity(core, src.Lang) != false) return;
            for (int cut = 1; cut <= Math.Min(5, core.Length - 3); cut++)
            {
                string head = core.Substring(0, cut), tail = core.Substring(cut);
                if (!SplitHeads.Contains(head)) continue;
                if (!tail.All(char.IsLetter)) continue;
                // A one-letter head followed by the same letter is treated as a doubled key, not a
                // split.
                if (head.Length == 1 && tail[0] == head[0]) continue;
                int rank = FreqModel.RankX(tail, src.Lang);
                // The tail must be ranked, and tails under four letters must rank within 3000.
                if (rank == 0 || (tail.Length < 4 && rank > 3000)) continue;
                if (WordProcessor.Validity(tail, src.Lang) != true) continue;
                // No spelling edits are made here, so the candidate carries no cost or edit
                // features.
                var c = new Cand { Text = src.Lead + SpellService.MatchCase(src.Pattern, head + " " + tail) + src.Trail,
                    Kind = "раскладка+склейка", Lang = src.Lang, Switched = true };
                c.F[F_CHANGE] = 1; c.F[F_SPLIT] = 1; c.F[F_SWITCH] = 1; c.F[F_SIGNS] = src.Signs;
                c.F[F_LENINV] = 3.0 / core.Length;
                c.F[F_FREQ] = ((head.Length == 1 ? 0.4 : FreqModel.BonusX(head, src.Lang)) + FreqModel.BonusX(tail, src.Lang)) / 2;
                c.F[F_CTX] = Bigrams.CtxLog(head, src.Lang);
                c.F[F_SPLITPAIR] = PairLog(head, tail, src.Lang);
                c.F[F_SPLITTYPO] = 1;
                cands.Add(c);
            }
        }

        /// <summary>
        /// True when the words have equal length, differ in exactly one of the last two positions,
        /// and both letters there are vowels. Example: "красивае" and "красивое" differ only at
        /// index 6 of 8, а and о.
        /// </summary>
        internal static bool VowelInEnding(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int d = -1;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) { if (d >= 0) return false; d = i; }
            return d >= a.Length - 2 && "аеёиоуыэюя".IndexOf(a[d]) >= 0 && "аеёиоуыэюя".IndexOf(b[d]) >= 0;
        }

        static bool IsSureLayout(string text, Lang lang)
        {
            var w = WordProcessor.TrimNonLetters(text);
            // The trimmed text may contain hyphens and must be valid in the target language.
            return w.Length >= SureLen
                && w.All(ch => char.IsLetter(ch) || ch == '-')
                && WordProcessor.Validity(w, lang) == true;
        }

        static bool IsInFreq(string text, Lang lang)
        {
            var w = WordProcessor.TrimNonLetters(text).ToLowerInvariant().Replace('ё', 'е');
            return w.Length > 0 && FreqModel.RankX(w, lang) > 0;
        }

        /// <summary>
        /// Returns the old steps' own spelling when the text matches it ignoring case, so case
        /// chosen earlier is kept.
        /// </summary>
        static string CaseOf(string text, string oldText, string oldHint) // вид прежнего выбора — сравнение без учета регистра
        {
            if (oldText != null && string.Equals(text, oldText, StringComparison.OrdinalIgnoreCase)) return oldText;
            if (oldHint != null && string.Equals(text, oldHint, StringComparison.OrdinalIgnoreCase)) return oldHint;
            return text;
        }

        static Cand NewCand(Src src, string w, double cost, int edits, double gain, AppSettings s)
        {
            // Personal, application and user words are written in their canonical spelling when
            // PersonalWords has one, and are never marked invalid.
            bool own = PersonalWords.Contains(w, src.Lang) || WordProcessor.IsAppName(w) || WordProcessor.IsUserWord(w, s);
            string wc = own ? (PersonalWords.Canon(w, src.Lang) ?? w) : w;
            var c = new Cand { Text = src.Lead + SpellService.MatchCase(src.Pattern, wc) + src.Trail,
                Lang = src.Lang, Switched = src.Switched, Edits = edits };
            bool it = ItWords.Is(w, src.Lang);
            string core = src.Core;
            // With ItNoTrim, an IT word that is the core minus a non-doubled last letter loses its
            // IT status.
            if (it && Features.ItNoTrim && !src.Switched && w.Length == core.Length - 1 && core.StartsWith(w, StringComparison.Ordinal)
                && core[core.Length-1] != core[core.Length-2]) it = false;
            int fRank = FreqModel.RankX(w, src.Lang);
            c.F[F_CHANGE] = 1;
            c.F[F_SWITCH] = src.Switched ? 1 : 0;
            c.F[F_COST] = cost;
            c.F[F_EDITS] = edits;
            c.F[F_FREQ] = FreqModel.BonusX(w, src.Lang);
            // IT words are spared the "not in frequency list" and "invalid" penalties.
            c.F[F_NOFREQ] = (fRank == 0 && !it) ? 1 : 0;
            c.F[F_INVALID] = (!it && !own && WordProcessor.Validity(w, src.Lang) == false) ? 1 : 0;
            c.F[F_CTX] = Bigrams.CtxLog(w, src.Lang);
            c.F[F_CTX2] = Bigrams.CtxBonus2(w, src.Lang);
            c.F[F_NGGAIN] = gain;
            c.F[F_IT] = it ? 1 : 0;
            c.F[F_SIGNS] = src.Signs;
            c.F[F_USER] = own ? 1 : 0;
            c.F[F_PUNCT] = src.Punct ? 1 : 0;
            return c;
        }

        static void FormFeatures(List<Cand> cands, Cand keep)
        {
            // Context features need a previous word, and only candidates in that word's language
            // are compared.
            string prev = Bigrams.CtxPrev;
            if (prev == null) return;
            var same = new List<KeyValuePair<Cand, string>>();
            foreach (var c in cands)
            {
                if (ReferenceEquals(c, keep) || c.Lang != Bigrams.CtxPrevLang || c.F[F_SPLIT] > 0) continue;
                string lo = WordProcessor.TrimNonLetters(c.Text).ToLowerInvariant().Replace('ё', 'е');
                if (lo.Length < 3 || !lo.All(char.IsLetter)) continue;
                same.Add(new KeyValuePair<Cand, string>(c, lo));
            }
            foreach (var it in same)
            {
                // A group is all same-language candidates sharing a stem with this one; a single
                // distinct form is skipped.
                var group = same.Where(o => SameStem(o.Value, it.Value)).ToList();
                if (group.Select(o => o.Value).Distinct().Count() < 2) continue; // одна форма — решать не с чем

                // Both scores are differences from the group maximum, so the best form gets 0 and
                // others get negatives; pair scores 2.1 and 0.5 give 0 and -1.6.
                double worst = group.Max(o => PairLog(prev, o.Value, o.Key.Lang));
                // Three-letter ending agreement is used only when every form in the group has such
                // an ending.
                bool three = Features.Agree3 && group.All(o => Bigrams.HasEnding3(o.Value, o.Key.Lang));
                double worstAgree = group.Max(o => Bigrams.Agree(prev, o.Value, o.Key.Lang, three));
                it.Key.F[F_FORM] = PairLog(prev, it.Value, it.Key.Lang) - worst;
                it.Key.F[F_AGREE] = Bigrams.Agree(prev, it.Value, it.Key.Lang, three) - worstAgree;
            }
        }

        static void DropTyposOfExactLayout(List<Cand> cands)
        {
            // The reference is the first exact conversion that is at least three letters, valid
            // and ranked 1..20000.
            var exact = cands.Where(c => c.Kind == "раскладка" && c.Edits == 0)
                .Select(c => new { c.Lang, W = WordProcessor.TrimNonLetters(c.Text).ToLowerInvariant().Replace('ё', 'е') })
                .FirstOrDefault(x => x.W.Length >= 3 && x.W.All(char.IsLetter)
                    && WordProcessor.Validity(x.W, x.Lang) == true && FreqModel.RankX(x.W, x.Lang) > 0
                    && FreqModel.RankX(x.W, x.Lang) <= 20000);
            if (exact == null) return;
            // Other switched candidates in that language are dropped unless they are plain
            // conversions, protected personal words, IT words or the same word; keep is never
            // switched, so it stays.
            cands.RemoveAll(c => c.Switched && c.Lang == exact.Lang && c.Kind != "раскладка" && !OwnSpecial(c)
                && c.F[F_IT] == 0 && WordProcessor.TrimNonLetters(c.Text).ToLowerInvariant().Replace('ё', 'е') != exact.W);
        }

        /// <summary>
        /// Personal candidates are protected; with ExactOverUser only multi-word or unranked ones
        /// are.
        /// </summary>
        static bool OwnSpecial(Cand c)
        {
            if (c.F[F_USER] == 0) return false;
            if (!Features.ExactOverUser) return true;
            string w = WordProcessor.TrimNonLetters(c.Text).ToLowerInvariant().Replace('ё', 'е');
            return w.IndexOf(' ') >= 0 || FreqModel.RankX(w, c.Lang) == 0;
        }

        static bool SameStem(string a, string b)
        {
            // Common prefix of three or more letters covering all but the last three of the longer
            // word, e.g. "красная" and "красной" share five letters and 5 ≥ 7 − 3.
            int i = 0; while (i < Math.Min(a.Length, b.Length) && a[i] == b[i]) i++;
            return i >= 3 && i >= Math.Max(a.Length, b.Length) - 3;
        }

        static double PairLog(string a, string b, Lang l)
        {
            double c = Bigrams.Count(a, b, l);
            // Zero or negative counts give 0; otherwise ln(1 + c/50), capped at 6, so c = 50 gives
            // about 0.69.
            return c <= 0 ? 0 : Math.Min(6, Math.Log(1 + c / 50));
        }

        static bool EdgesAgree(string t, string c)
        {
            if (t.Length == 0 || c.Length == 0) return false;
            // The first letter agrees when it is equal or sounds alike, or when the candidate
            // starts with the typed second letter and the first two typed keys are neighbours (a
            // stray extra key); the last letter is checked the same way from the end.
            bool first = t[0] == c[0] || SpellService.SoundAlike(t[0], c[0]) || (t.Length > 1 && t[1] == c[0] && SpellService.KeysAdjacent(t[0], t[1]));
            bool last = t[t.Length-1] == c[c.Length-1] || SpellService.SoundAlike(t[t.Length-1], c[c.Length-1]) || (t.Length > 1 && t[t.Length-2] == c[c.Length-1] && SpellService.KeysAdjacent(t[t.Length-1], t[t.Length-2]));
            return first && last;
        }

        static void Trace(string x)
        {
            // Goes to the diagnostic log and, when a decoder trace is being collected, to that
            // trace with deeper indentation.
            Diag.V("  " + x);
            if (SpellDecoder.Trace != null) SpellDecoder.Trace.AppendLine("      " + x);
        }
    }
}
