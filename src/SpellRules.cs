/*
 * Generates and ranks spelling corrections for Russian words, with a simpler doubled-letter
 * generator for English. A table of known misspellings is loaded once from an embedded resource
 * and gives direct fixes, with the typed word's case restored. Rule generators propose one-edit
 * variants, each with a cost and a rule name. OrthoVariants and Fix chain two cheap edits into
 * further variants. Fix then filters the candidates by frequency rank, validity and context
 * bonuses, and returns a word only when one candidate clearly wins. If no frequent candidate
 * qualifies, Fix accepts a rare candidate only when exactly one of them is valid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace KeyReverse
{
    // Орфографические правила: шипящие, гласные, парные согласные, приставки, мягкий знак, двойные согласные.
    internal static class SpellRules
    {
        /// <summary>Словарь типичных орфографических ошибок: ошибочное написание → верное (для ru и en).</summary>
        private static Dictionary<string, string> _ru, _en;
        /// <summary>
        /// Guards the one-time load in Ensure, which uses double-checked locking with _ru being
        /// non-null as the "loaded" signal.
        /// </summary>
        private static readonly object Lock = new object();
        private static void Ensure()
        {
            if (_ru != null) return;
            lock (Lock)
            {
                if (_ru != null) return;
                var ru = new Dictionary<string, string>(StringComparer.Ordinal);
                var en = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("misspell.txt"))
                    {
                        // If the resource is missing, both dictionaries stay empty but are still
                        // published, so the load is never retried.
                        if (s != null)
                            using (var r = new StreamReader(s, Encoding.UTF8))
                            {
                                // Entries that appear before any section header go into the
                                // Russian table.
                                var cur = ru; string line;
                                while ((line = r.ReadLine()) != null)
                                {
                                    line = line.Trim();
                                    if (line.Length == 0 || line[0] == '#') continue;
                                    // Any header other than [en] (case-insensitive) switches back
                                    // to the Russian table.
                                    if (line[0] == '[') { cur = line.Trim('[', ']').ToLowerInvariant() == "en" ? en : ru; continue; }
                                    // Skips lines with no '=' and lines whose key would be empty
                                    // (i == 0).
                                    int i = line.IndexOf('='); if (i <= 0) continue;
                                    // Keys get the same lowercasing and ё→е folding as the lookup
                                    // in Misspelled, so both spellings of a word hit the same
                                    // entry. Values are stored as written.
                                    string w = line.Substring(0, i).Trim().ToLowerInvariant().Replace('ё', 'е');
                                    string v = line.Substring(i + 1).Trim();
                                    // For duplicate keys the first entry wins.
                                    if (w.Length > 0 && v.Length > 0 && !cur.ContainsKey(w)) cur[w] = v;
                                }
                            }
                    }
                }
                catch (Exception ex) { ErrorLog.Write(ex); }
                // _en must be assigned before _ru, because another thread may return early as soon
                // as it sees _ru non-null. After an exception, whatever was read up to that point
                // is still published.
                _en = en;
                _ru = ru;
            }
        }
        /// <summary>
        /// Any language other than Ru, including None, counts the English table.
        /// </summary>
        public static int ListCount(Lang l) { Ensure(); return (l == Lang.Ru ? _ru : _en).Count; }
        /// <summary>Если слово есть в списке типичных ошибок — исправленный вариант с сохранением регистра.</summary>
        public static string Misspelled(string core, Lang l)
        {
            if (!Features.Misspellings || string.IsNullOrEmpty(core) || l == Lang.None) return null;
            Ensure();
            string fix;
            if (!(l == Lang.Ru ? _ru : _en).TryGetValue(core.ToLowerInvariant().Replace('ё', 'е'), out fix)) return null;
            // All letters upper case and more than one character means the result is returned
            // fully upper-cased. Non-letters are ignored, so "TEH" gives the fix in capitals. A
            // single capital letter falls through to the next line instead.
            if (core.Length > 1 && core.All(ch => !char.IsLetter(ch) || char.IsUpper(ch))) return fix.ToUpperInvariant();
            // Only the first letter is capitalised; the rest of the stored fix is kept as is.
            if (char.IsUpper(core[0]) && fix.Length > 0) return char.ToUpperInvariant(fix[0]) + fix.Substring(1);
            return fix;
        }


        private const string Vowels = "аеёиоуыэюя";
        private const string Hissing = "жчшщ";
        private const string DoubleOk = "нмслтпрзкдбфжгв"; // согласные, которые удваиваются по правилу
        /// <summary>
        /// Vowel pairs treated as sounding alike; the order within a pair does not matter.
        /// </summary>
        private static readonly string[] SoundVowels = { "ао", "еи", "яи", "яе", "эе", "ыи", "ёо", "ёе" };
        /// <summary>
        /// Voiced/voiceless and hissing pairs used for consonant swaps.
        /// </summary>
        private static readonly string[] SoundCons = { "зс", "дт", "бп", "гк", "вф", "жш", "чш", "щш", "щч" };
        private static bool IsVowel(char c) { return Vowels.IndexOf(c) >= 0; }
        /// <summary>
        /// Only the а..я range counts, so ё and Latin letters are never consonants here.
        /// </summary>
        private static bool IsConsonant(char c) { return c >= 'а' && c <= 'я' && !IsVowel(c) && c != 'ь' && c != 'ъ'; }
        private static bool VowelsSoundAlike(char a, char b) { foreach (var p in SoundVowels) if ((p[0] == a && p[1] == b) || (p[0] == b && p[1] == a)) return true; return false; }
        /// <summary>
        /// Returns the partner from the first pair that contains c, so a letter listed in several
        /// pairs gets only one partner: 'ш' maps to 'ж' and 'щ' maps to 'ш'.
        /// </summary>
        private static char PairOf(char c, string[] pairs) { foreach (var p in pairs) { if (p[0] == c) return p[1]; if (p[1] == c) return p[0]; } return '\0'; }
        /// <summary>
        /// One candidate spelling. Cost is an edit price, and Rule names the rule; chained rules
        /// are joined with '~'.
        /// </summary>
        private struct Var { public string Text; public double Cost; public string Rule; }
        /// <summary>
        /// Each row holds the two spellings of a prefix; Variants swaps one for the other.
        /// </summary>
        private static readonly string[][] Prefixes = new[] {
            new[]{"раз","рас"}, new[]{"роз","рос"}, new[]{"воз","вос"}, new[]{"из","ис"}, new[]{"низ","нис"},
            new[]{"без","бес"}, new[]{"через","черес"}, new[]{"чрез","чрес"}};

        /// <summary>Орфографические варианты одного шага: гласные/шипящие, парные согласные, двойные согласные,
        /// приставки, мягкий знак, причастия и -тся/-ться.</summary>
        private static IEnumerable<Var> Variants(string w)
        {
            // Each yielded variant is exactly one edit of w, and duplicates are possible. Callers
            // keep the lowest cost for each text.
            int n = w.Length;
            for (int i = 0; i < n; i++)
            {
                char c = w[i];
                char prev = i > 0 ? w[i - 1] : '\0';
                // Vowel swaps after ж, ч, ш, щ or ц. ё is offered only after the four hissing
                // letters, so after ц an о can become only е.
                if (prev != 0 && (Hissing.IndexOf(prev) >= 0 || prev == 'ц'))
                {
                    bool hiss = Hissing.IndexOf(prev) >= 0;
                    if (c == 'о' || c == 'е' || c == 'ё') foreach (char x in "оеё") if (x != c && (hiss || x != 'ё')) yield return Rep(w, i, x, 0.3, "шипящие");
                    if (c == 'ы' || c == 'и') yield return Rep(w, i, c == 'ы' ? 'и' : 'ы', 0.3, "шипящие");
                    if (hiss && (c == 'я' || c == 'а')) yield return Rep(w, i, c == 'я' ? 'а' : 'я', 0.3, "шипящие");
                    if (hiss && (c == 'ю' || c == 'у')) yield return Rep(w, i, c == 'ю' ? 'у' : 'ю', 0.3, "шипящие");
                }
                // Every other vowel is offered in place of a vowel, at 0.5 for a sound-alike pair
                // and 0.9 otherwise.
                if (IsVowel(c)) foreach (char x in "аеёиоуыэюя") if (x != c) yield return Rep(w, i, x, VowelsSoundAlike(c, x) ? 0.5 : 0.9, "гласная");
                // A consonant with a pair in SoundCons gets one swap at 0.6.
                if (c >= 'а' && c <= 'я' && !IsVowel(c)) { char p = PairOf(c, SoundCons); if (p != 0) yield return Rep(w, i, p, 0.6, "согласная"); }
                // двойные согласные: одно удаление и одно вставление — дешёвые
                if (i + 1 < n && c == w[i + 1] && DoubleOk.IndexOf(c) >= 0) yield return new Var { Text = w.Remove(i, 1), Cost = 0.5, Rule = "двойная-" };
                // Doubles a consonant by inserting a copy before position i. This never happens at
                // the first or last letter, or next to an identical letter, which avoids making
                // triples.
                if (i > 0 && i + 1 < n && DoubleOk.IndexOf(c) >= 0 && c != w[i + 1] && c != prev) yield return new Var { Text = w.Insert(i, c.ToString()), Cost = 0.5, Rule = "двойная+" };
                // An existing soft or hard sign can be deleted or swapped for the other, each at
                // 1.0.
                if (c == 'ь' || c == 'ъ') { yield return new Var { Text = w.Remove(i, 1), Cost = 1.0, Rule = "мягкий знак" }; yield return Rep(w, i, c == 'ь' ? 'ъ' : 'ь', 1.0, "мягкий знак"); }
                if (i > 0 && IsConsonant(prev) && c != 'ь' && c != 'ъ')
                {
                    // Inserts ь between two consonants, for example before the second letter of a
                    // consonant cluster.
                    if (IsConsonant(c)) yield return new Var { Text = w.Insert(i, "ь"), Cost = 0.8, Rule = "мягкий знак" };
                    // Inserts ъ after a consonant and before е, ё, ю or я, only from the third
                    // position on.
                    if ("еёюя".IndexOf(c) >= 0 && i >= 2) yield return new Var { Text = w.Insert(i, "ъ"), Cost = 0.8, Rule = "твёрдый знак" };
                }
            }
            // Appends a final ь to words of three or more letters that end in a consonant.
            if (n >= 3 && IsConsonant(w[n - 1])) yield return new Var { Text = w + "ь", Cost = 0.8, Rule = "мягкий знак" };
            // Both spellings of each prefix are tried. The swap needs at least three letters after
            // the prefix: a "раз" word must be at least 6 long, since 6 > 3 + 2.
            foreach (var pp in Prefixes) for (int k = 0; k < 2; k++) if (w.StartsWith(pp[k], StringComparison.Ordinal) && w.Length > pp[k].Length + 2) yield return new Var { Text = pp[1 - k] + w.Substring(pp[k].Length), Cost = 0.4, Rule = "приставка" };
            // Walks each "ущ" after position 0 and turns it into "ующ", unless it already follows
            // у. A match at index 0 ends the loop.
            for (int i = w.IndexOf("ущ", StringComparison.Ordinal); i > 0; i = w.IndexOf("ущ", i + 1, StringComparison.Ordinal)) if (w[i - 1] != 'у') yield return new Var { Text = w.Substring(0, i) + "ующ" + w.Substring(i + 2), Cost = 0.5, Rule = "причастие" };
            // Keeps "ащ" minus its щ and appends the rest from щ, which inserts ю: "…ащий" becomes
            // "…ающий".
            for (int i = w.IndexOf("ащ", StringComparison.Ordinal); i > 0; i = w.IndexOf("ащ", i + 1, StringComparison.Ordinal)) yield return new Var { Text = w.Substring(0, i) + "аю" + w.Substring(i + 1), Cost = 0.5, Rule = "причастие" };
            for (int i = w.IndexOf("ящ", StringComparison.Ordinal); i > 0; i = w.IndexOf("ящ", i + 1, StringComparison.Ordinal)) yield return new Var { Text = w.Substring(0, i) + "яю" + w.Substring(i + 1), Cost = 0.5, Rule = "причастие" };
            // -тся ↔ -ться (возвратные глаголы)
            if (w.EndsWith("ться", StringComparison.Ordinal)) yield return new Var { Text = w.Substring(0, n - 4) + "тся", Cost = 0.4, Rule = "-тся/-ться" };
            else if (w.EndsWith("тся", StringComparison.Ordinal)) yield return new Var { Text = w.Substring(0, n - 3) + "ться", Cost = 0.4, Rule = "-тся/-ться" };
            // "…шся" gains the soft sign and becomes "…шься".
            if (w.EndsWith("шся", StringComparison.Ordinal)) yield return new Var { Text = w.Substring(0, n - 3) + "шься", Cost = 0.4, Rule = "-тся/-ться" };
            // A leading "што" becomes "что": "чт" plus the tail from the о onward.
            if (w.StartsWith("што", StringComparison.Ordinal)) yield return new Var { Text = "чт" + w.Substring(2), Cost = 0.4, Rule = "согласная" };
        }
        /// <summary>Орфоварианты слова со стоимостями — одна правка или две подряд.</summary>
        public static Dictionary<string, double> OrthoVariants(string lw, bool twoRules = true)
        {
            // Maps each variant to its lowest accumulated cost.
            var res = new Dictionary<string, double>(StringComparer.Ordinal);
            // Only lowercase Cyrillic words of 3 to 20 letters qualify. Upper-case input yields an
            // empty map.
            if (string.IsNullOrEmpty(lw) || lw.Length < 3 || lw.Length > 20 || !lw.All(c => (c >= 'а' && c <= 'я') || c == 'ё')) return res;
            foreach (var v in Variants(lw))
            {
                // Single steps are capped at 1.0 in two-rule mode and at 0.6 otherwise, so 0.9
                // vowel swaps and 1.0 sign edits drop out in one-step mode.
                if (v.Text == lw || v.Text.Length < 3 || v.Cost > (twoRules ? 1.0 : 0.6) + 1e-9) continue;
                double c; if (!res.TryGetValue(v.Text, out c) || v.Cost < c) res[v.Text] = v.Cost;
            }
            // двухшаговые: две дешёвые орфо-правки подряд (cap 4000)
            if (twoRules && lw.Length >= 5)
            {
                // Iterates a snapshot of the cheap entries, because res grows inside the loop.
                // Only entries costing ≤ 0.6 seed a second step.
                foreach (var kv in res.Where(kv => kv.Value <= 0.6 + 1e-9).ToList())
                {
                    foreach (var v in Variants(kv.Key))
                    {
                        if (v.Text == lw || v.Text.Length < 3 || v.Cost > 0.6 + 1e-9) continue;
                        // The chain cost is the sum of both steps, for example 0.3 + 0.5 = 0.8. It
                        // replaces an existing entry only if it is cheaper.
                        double c = kv.Value + v.Cost;
                        double ex; if (!res.TryGetValue(v.Text, out ex) || c < ex) res[v.Text] = c;
                    }
                    // The size is checked after each seed, so the map can exceed 4000 by one
                    // seed's output.
                    if (res.Count > 4000) break;
                }
            }
            // Drops variants whose first letter changed. Exceptions are з↔с at the start and
            // variants starting with a vowel, so "д…"→"т…" is removed but "с…"→"з…" stays.
            foreach (string k in res.Keys.Where(k => (k.Length > 0 && k[0] != lw[0]) && (!"зс".Contains(k[0]) || !"зс".Contains(lw[0])) && !IsVowel(k[0])).ToList()) res.Remove(k);
            return res;
        }

        /// <summary>Ортографические варианты (одна правка). ru — SpellRules.Variants; en —
        /// простые двойные согласные.</summary>
        private static IEnumerable<Var> VariantsFor(string w, Lang l)
        {
            // Any language other than Ru, including None, uses the English generator.
            return l == Lang.Ru ? Variants(w) : VariantsEn(w);
        }
        private static IEnumerable<Var> VariantsEn(string w)
        {
            int n = w.Length;
            // Starting at 1 means the first letter is never removed or doubled, and w[i-1] on the
            // next lines is always valid.
            for (int i = 1; i < n; i++)
            {
                char c = w[i];
                if (i + 1 < n && c == w[i + 1]) yield return new Var { Text = w.Remove(i, 1), Cost = 0.5, Rule = "double-" };
                if (i + 1 < n && "bcdfglmnprst".IndexOf(c) >= 0 && c != w[i + 1] && c != w[i - 1])
                    yield return new Var { Text = w.Insert(i, c.ToString()), Cost = 0.5, Rule = "double+" };
            }
        }
        /// <summary>Only high-precision rules. Context fallback must not
        /// make outlandish generated spellings out of ordinary sentences.</summary>
        private static bool IsPriorityRule(string rule)
        {
            // A chained rule passes only if every '~'-separated part is one of the listed
            // high-precision rules.
            foreach (string part in rule.Split('~'))
                if (part != "шипящие" && part != "приставка" && part != "причастие"
                    && part != "-тся/-ться" && part != "двойная+" && part != "double+")
                    return false;
            return true;
        }

        public static string Fix(string core, Lang l, bool typedValid, out string rule, bool priorityOnly = false)
        {
            rule = null;
            // Requires letters only and 4 to 20 characters; shorter words are never corrected
            // here.
            if (!Features.SpellRules || l == Lang.None || core.Length < 4 || core.Length > 20 || !core.All(char.IsLetter)) return null;
            // The word's script must match the requested language, or nothing is proposed.
            string lw = core.ToLowerInvariant(); if (LayoutConverter.ScriptOf(lw) != l) return null;
            int typedRank = FreqModel.Rank(lw, l); // 0 — не в списке; больше — реже
            // слова из списка ItWords не правим
            if (ItWords.Is(lw, l)) return null;
            // в приоритетном режиме корректно набранное слово не трогаем
            if (priorityOnly && typedValid) return null;
            // Для каждого варианта берём лучшую стоимость.
            var best = new Dictionary<string, Var>(StringComparer.Ordinal);
            // One-step candidates keep their cheapest variant. In priority mode, low-precision
            // rules are filtered out here.
            foreach (var v in VariantsFor(lw, l))
                if (v.Text != lw && v.Text.Length >= 3 && (!priorityOnly || IsPriorityRule(v.Rule)))
                {
                    Var prev;
                    if (!best.TryGetValue(v.Text, out prev) || v.Cost < prev.Cost) best[v.Text] = v;
                }
            // двухшаговые (орфографическая × орфографическая): стоимость — сумма, каждый шаг не дороже 0.6
            if (lw.Length >= 6) // короткие двухправочные превращают «това́рищем» в «товарищами»
                foreach (var a in best.Values.Where(v => v.Cost <= 0.6).ToList())
                foreach (var b in VariantsFor(a.Text, l))
                {
                    // The second step is capped at 0.6, so a chain costs at most 1.2.
                    if (b.Text == lw || b.Text.Length < 3 || b.Cost > 0.6) continue;
                    if (priorityOnly && !IsPriorityRule(b.Rule)) continue;
                    double cost = a.Cost + b.Cost; Var ex;
                    if (!best.TryGetValue(b.Text, out ex) || cost < ex.Cost) best[b.Text] = new Var { Text = b.Text, Cost = cost, Rule = a.Rule + "~" + b.Rule };
                    // The break leaves only the inner loop, so later seeds still add entries past
                    // 3000.
                    if (best.Count > 3000) break;
                }
            // bc and secondBc hold the best and runner-up adjusted costs, which are compared for
            // the margin at the end.
            string chosen = null; double bc = double.MaxValue, secondBc = double.MaxValue; string cr = null;
            // кандидаты вне частотного списка — проверяются валидатором в конце
            var rareCands = new List<Var>();
            foreach (var kv in best)
            {
                // The 1.2 cap admits any two-step chain of 0.6 + 0.6.
                var v = kv.Value; if (v.Cost > 1.2 + 1e-9) continue;
                string cand = v.Text;
                // полный перевёрнутый хвост длинного слова не лечится словарной
                // орфографической правкой: «лилии→лилим» остаётся явной изменой.
                if (lw.Length >= 7 && cand.Length == lw.Length && ((v.Rule.Contains("гласная") || v.Rule.Contains("согласная")) && LastDiff(lw, cand) >= lw.Length - 3)) continue;
                // Rank 0 means the candidate is absent from the frequency list; a larger rank
                // means a rarer word.
                int r = FreqModel.Rank(cand, l);
                // если набранное слово корректно — только частотное исправление с достаточным запасом
                if (typedValid && !((typedRank <= 0 && r > 0 && r <= 3000 && v.Cost <= 0.6))) continue;
                if ((v.Rule == "согласная" || v.Cost > 0.6) && r > 10000) continue; // парная согласная и дорогие правки — только к частым словам
                if (l == Lang.En && r > 8000) continue; // редкое английское слово
                // Example: with typed rank 5000, a candidate ranked 600 fails (6000 > 5000) while
                // one ranked 400 passes.
                if (typedRank > 0 && r > 0 && r * 10 > typedRank) continue; // кандидат должен быть минимум ×10 частотнее набранного
                if (typedRank > 0 && r == 0) continue; // набранное слово есть в частотном списке — кандидат вне списка ему не сосед (стекол→стёкол)
                // Ranked candidates beyond 50000 reach neither branch, because the else branch
                // needs r == 0.
                if (r > 0 && r <= 50000) { // все частотные соседи проходят проверку валидности
                    var valid = WordProcessor.Validity(cand, l);
                    // Only an explicit false rejects; an unknown (null) validity still counts.
                    if (valid != false)
                    {
                        // Frequency and bigram context bonuses lower the cost, so common or
                        // fitting words win ties in edit price.
                        double cost = v.Cost - FreqModel.Bonus(cand, l) - Bigrams.CtxBonus(cand, l);
                        if (cost < bc) { secondBc = bc; bc = cost; chosen = cand; cr = v.Rule; }
                        else if (cost < secondBc) secondBc = cost;
                    }
                }
                else if (r == 0 && !typedValid && lw.Length >= 5 && v.Cost <= 0.9 && v.Rule.IndexOf('~') < 0 && v.Rule != "согласная") rareCands.Add(v);
            }
            if (chosen != null)
            {
                // Example: bc 0.30 and secondBc 0.35 differ by 0.05 < 0.08, so the ambiguous
                // result is refused.
                if (secondBc - bc < 0.08 && secondBc < double.MaxValue) { Diag.V("  правила: «" + core + "» → «" + chosen + "» неоднозначно, пропускаю"); return null; }
                rule = cr; return chosen; // частотный кандидат с достаточным отрывом
            }
            int validCount = 0; string pick = null, pickRule = null;
            // если набранное слово правдоподобно по n-граммам — редкие кандидаты не рассматриваем
            if (rareCands.Count > 0 && NgramModel.Score(lw, l) >= -3.8) rareCands.Clear();
            // Checks at most the 40 cheapest rare candidates; pick is the cheapest valid one.
            foreach (var v in rareCands.OrderBy(x => x.Cost).Take(40))
                if (WordProcessor.Validity(v.Text, l) == true) { validCount++; if (pick == null) { pick = v.Text; pickRule = v.Rule; } }
            if (validCount == 1) { rule = pickRule; return pick; } // ровно один валидный вариант; иначе неоднозначность — отказ
            return null;
        }

        /// <summary>Близкие варианты: дешёвые орфоправки и замены на соседние клавиши.</summary>
        public static List<string> NearVariants(string lw, Lang l)
        {
            // The set removes duplicates between rule variants and keyboard substitutions.
            var res = new HashSet<string>(StringComparer.Ordinal);
            foreach (var v in VariantsFor(lw, l)) if (v.Cost <= 0.6 + 1e-9 && v.Text != lw && v.Text.Length >= 3) res.Add(v.Text);
            // A neighbour key is used only if it is in the language's script: а..я for Ru, and
            // anything outside а..я for other languages.
            for (int i = 0; i < lw.Length; i++) foreach (char c in SpellService.Neighbors(lw[i]))
                if ((l == Lang.Ru) == (c >= 'а' && c <= 'я')) res.Add(lw.Substring(0, i) + c + lw.Substring(i + 1));
            // Removes the word itself in case a substitution reproduced it.
            res.Remove(lw);
            return res.ToList();
        }
        /// <summary>Индекс последнего различающегося символа.</summary>
        private static int LastDiff(string a, string b)
        {
            // Compares only up to the shorter length; returns −1 when that common part is
            // identical.
            for (int j = Math.Min(a.Length, b.Length) - 1; j >= 0; j--) if (a[j] != b[j]) return j;
            return -1;
        }
        /// <summary>
        /// Replaces the single character at i with x.
        /// </summary>
        private static Var Rep(string w, int i, char x, double cost, string rule) { return new Var { Text = w.Substring(0, i) + x + w.Substring(i + 1), Cost = cost, Rule = rule }; }
    }
}
