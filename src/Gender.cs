using System;
using System.Collections.Generic;
using System.Linq;

namespace KeyReverse
{
    // Согласование прошедшего времени с подлежащим: «она знал» → «она знала», «мы знала» → «мы знали».
    // Подлежащее — предыдущее слово (или слово перед наречием из Between): «он» — мужской род,
    // «она» — женский, «мы/вы/они» — множественное число, «я» — род пользователя.
    // Знаки вокруг слова не трогаются: правится только его буквенная часть.
    //
    // Род пользователя задаётся в настройках или выводится из счётчиков: «я» + форма, которая уверенно
    // встречается только после «он» или только после «она». Нужен четырёхкратный перевес.
    internal static class Gender
    {
        // Наречия и частицы между подлежащим и глаголом: «она уже знала».
        private static readonly HashSet<string> Between = new HashSet<string>(StringComparer.Ordinal) { "уже", "тоже", "не", "ещё", "еще", "же", "ведь", "так", "сразу", "просто", "вчера", "сегодня", "только", "даже", "и", "потом", "всё", "все", "давно", "ничего", "точно", "наверное", "опять", "снова", "тогда", "там", "тут", "здесь", "сейчас", "недавно", "вообще", "лично" };
        /// <summary>
        /// A bigram count decides only when it reaches MinPair and is Ratio times the competing
        /// count, with the competitor floored at 1: against 0 or 1 the bar is 20, against 7 it is
        /// 70.
        /// </summary>
        public static double MinPair = 20d;
        public static double Ratio = 10d;
        // Порог и перевес для рода пользователя, выученного по счётчикам.
        public const int LearnMin = 3;
        public const int LearnRatio = 4;

        private enum G { None, Male, Female, Neuter, Plural }

        private static G Subject(string w, AppSettings s, out bool isI)
        {
            isI = false;
            switch (w)
            {
                case "он": return G.Male;
                case "она": return G.Female;
                // «оно» yields None, so nothing is corrected after it.
                case "оно": return G.None;
                case "мы": case "вы": case "они": return G.Plural;
                case "я": isI = true; return UserGender(s);
            }
            return G.None;
        }

        // Род «я»: сначала выбранный в настройках, потом выученный.
        private static G UserGender(AppSettings s)
        {
            if (s.UserGender == 1) return G.Male;
            if (s.UserGender == 2) return G.Female;
            // 1 and 2 are fixed choices and 0 means learn from the counters; 3 stops Fix and
            // Observe before this point, and any other value gives no fix.
            if (s.UserGender != 0) return G.None;
            // A learned gender needs LearnMin hits and a LearnRatio lead: 3 to 0 gives Male, 8 to
            // 2 gives Male, 7 to 2 gives None, and 0 to 0 gives None.
            if (s.GenderMaleSeen >= LearnMin && s.GenderMaleSeen >= LearnRatio * s.GenderFemaleSeen) return G.Male;
            if (s.GenderFemaleSeen >= LearnMin && s.GenderFemaleSeen >= LearnRatio * s.GenderMaleSeen) return G.Female;
            return G.None;
        }

        private static string Pronoun(G g)
        {
            switch (g)
            {
                case G.Neuter: return "оно";
                case G.Female: return "она";
                case G.Male: return "он";
            }
            return "они";
        }

        // Слово, к которому относится прошедшее, — предыдущее; за наречием из Between — то, что перед ним.
        // После «и», «с», «или», «да» подлежащее неясно.
        private static string SubjectWord(string prev, string prev2)
        {
            string a = Clean(prev);
            if (a == null) return null;
            // Only one word from Between is skipped, and prev2 is then taken without the
            // conjunction check; «и» is itself in Between, so «он и знал» still reads «он».
            if (Between.Contains(a)) return Clean(prev2);
            string b = Clean(prev2);
            // A conjunction or «с» before the pronoun makes the subject compound («ты и он знал»),
            // so nothing is changed.
            if (b == "и" || b == "с" || b == "или" || b == "да") return null;
            return a;
        }

        private static string Clean(string w)
        {
            if (string.IsNullOrEmpty(w)) return null;
            // Only leading quotes, brackets and dashes are stripped; a trailing comma leaves a
            // non-letter, so «он,» gives no subject.
            string t = w.TrimStart('«', '"', '(', '„', '“', '-', '—');
            if (t.Length == 0 || !t.All(char.IsLetter)) return null;
            // Короткое слово, набранное в английской раскладке, читается как русское местоимение.
            if (t.Length <= 3 && LayoutConverter.ScriptOf(t) == Lang.En)
            {
                string x = LayoutConverter.Convert(t, Lang.En);
                // The converted word is used only if it is all letters in Russian script;
                // otherwise the word stays as typed.
                if (x.All(char.IsLetter) && LayoutConverter.ScriptOf(x) == Lang.Ru) t = x;
            }
            return t.ToLowerInvariant();
        }

        public static string Fix(string word, string prev, string prev2, AppSettings s)
        {
            if (!Features.Gender || s == null || s.UserGender == 3 || string.IsNullOrEmpty(word)) return null;
            int a = 0, b = word.Length;
            while (a < b && !char.IsLetter(word[a])) a++;
            while (b > a && !char.IsLetter(word[b - 1])) b--;
            if (b - a < 2) return null;
            string body = word.Substring(a, b - a);
            // A hyphen or digit inside the word, or any non-Russian script, leaves it unchanged.
            if (!body.All(char.IsLetter) || LayoutConverter.ScriptOf(body) != Lang.Ru) return null;
            // A capital after the first letter, as in acronyms or Caps Lock text, leaves the word
            // alone.
            if (body.Skip(1).Any(char.IsUpper)) return null;
            string p = SubjectWord(prev, prev2); if (p == null) return null;
            G g = Subject(p, s, out bool isI); if (g == G.None) return null;
            string t = body.ToLowerInvariant();
            // Forms ending in «о» or «ось» are never a source or a target of a fix.
            if (t.EndsWith("о", StringComparison.Ordinal) || t.EndsWith("ось", StringComparison.Ordinal)) return null;

            // Выученное «оставить как есть» после «я» не исправляется.
            if (isI && s.LearnedKeep != null && s.LearnedKeep.Any(k => string.Equals(k, t, StringComparison.OrdinalIgnoreCase))) return null;

            // «я» carries no gender, so bigrams after «я» are looked up with the user's own
            // pronoun.
            string subj = isI ? Pronoun(g) : p;

            // После «я» форма должна уверенно встречаться после местоимения другого рода.
            double have = Bigrams.Count(subj, t, Lang.Ru);
            string want = null; double wantCount = 0;
            if (isI)
            {
                string rival = g == G.Male ? "она" : "он";
                double o = Bigrams.Count(rival, t, Lang.Ru);
                // After «я» the typed form must itself belong to the other gender: for a male
                // user, «она»+«сказала» seen 500 times against «он»+«сказала» 30 times passes (500
                // ≥ 300), 200 against 30 does not.
                if (o < MinPair || o < Ratio * Math.Max(have, 1.0)) return null;
            }
            foreach (string f in Forms(t))
            {
                if (f == t || f.EndsWith("о", StringComparison.Ordinal) || f.EndsWith("ось", StringComparison.Ordinal)) continue;
                if (WordProcessor.Validity(f, Lang.Ru) != true) continue;
                double c = Bigrams.Count(subj, f, Lang.Ru);
                // Strict > keeps the earlier form from Forms when counts are equal.
                if (c > wantCount) { wantCount = c; want = f; }
            }
            // Биграммы не решили — форма выбирается по окончанию.
            if (want == null || wantCount < MinPair || wantCount < Ratio * Math.Max(have, 1.0))
            {
                // Plural subjects get no other pronoun, so GrammarForm returns null for them and
                // only bigrams can fix them.
                string other = isI ? (g == G.Male ? "она" : "он") : (g == G.Female ? "он" : g == G.Male ? "она" : null);
                want = GrammarForm(t, g, other, have);
                if (want == null) return null;
            }

            string newBody = WordProcessor.WithTypedYo(body, want);   // набранная «ё» сохраняется
            // Only the first letter needs its case restored, because the body had no other
            // capitals.
            if (char.IsUpper(body[0])) newBody = char.ToUpperInvariant(newBody[0]) + newBody.Substring(1);
            // Characters around the word, such as quotes or a trailing comma, are put back
            // unchanged.
            return word.Substring(0, a) + newBody + word.Substring(b);
        }

        // Форма по окончанию: только для мужского и женского рода, когда слово заметно чаще встречается
        // после местоимения другого рода и подходящая форма одна.
        private static string GrammarForm(string t, G g, string otherPronoun, double have)
        {
            if (otherPronoun == null || (g != G.Male && g != G.Female)) return null;
            double o = Bigrams.Count(otherPronoun, t, Lang.Ru);
            if (o < MinPair || o < Ratio * Math.Max(have, 1.0)) return null;
            Func<string, bool> fits = g == G.Female
                ? (c => c.EndsWith("а", StringComparison.Ordinal) || c.EndsWith("ась", StringComparison.Ordinal))
                : (c => c.EndsWith("ся", StringComparison.Ordinal) || "бвгджзйклмнпрстфхцчшщ".IndexOf(c[c.Length - 1]) >= 0);
            var cand = Forms(t).Where(c => c != t && fits(c) && WordProcessor.Validity(c, Lang.Ru) == true).ToList();
            // When the ending fits more than one valid form, there is no change.
            return cand.Count == 1 ? cand[0] : null;
        }

        // Формы одного корня. Буква «л» — ещё не пол: «его судил суд»; «судила» — женская,
        // «судил» — мужская, «судили» — множественная, «судило» — средняя.
        internal static IEnumerable<string> Forms(string t)
        {
            // Candidates come from suffix rules alone and include non-words; callers keep only
            // those that WordProcessor.Validity accepts. «пришёл» gives «пришла», «пришли»,
            // «пришёла», «пришёли».
            var r = new List<string>();
            Action<string> add = x => { if (x.Length >= 2 && !r.Contains(x)) r.Add(x); };
            // Reflexive forms return early, so the rules below never see them: «училась» gives
            // «учился», «училась», «училось», «учились».
            if (t.EndsWith("лась", StringComparison.Ordinal) || t.EndsWith("лось", StringComparison.Ordinal) || t.EndsWith("лись", StringComparison.Ordinal))
            {
                string b = t.Substring(0, t.Length - 4);
                add(b + "лся"); add(b + "лась"); add(b + "лось"); add(b + "лись"); return r;
            }
            if (t.EndsWith("лся", StringComparison.Ordinal)) { string b = t.Substring(0, t.Length - 3); add(b + "лась"); add(b + "лось"); add(b + "лись"); return r; }
            if (t.EndsWith("ла", StringComparison.Ordinal) || t.EndsWith("ло", StringComparison.Ordinal) || t.EndsWith("ли", StringComparison.Ordinal))
            {
                string b = t.Substring(0, t.Length - 2);
                add(b + "л"); add(b); add(b + "ёл"); add(b + "ел"); add(b + "ла"); add(b + "ло"); add(b + "ли");
            }
            else if (t.EndsWith("ёл", StringComparison.Ordinal) || t.EndsWith("ел", StringComparison.Ordinal))
            {
                string b = t.Substring(0, t.Length - 2);
                add(b + "ла"); add(b + "ли"); add(t + "а"); add(t + "и");
            }
            else if (t.EndsWith("л", StringComparison.Ordinal))
            { add(t + "а"); add(t + "о"); add(t + "и"); }
            // This chain also runs after the «л» chain, so «знала» additionally gets «зналы».
            if (t.EndsWith("ен", StringComparison.Ordinal))
            {
                string b = t.Substring(0, t.Length - 2);
                add(b + "на"); add(b + "ны"); add(t + "а"); add(t + "ы");
            }
            else if (t.EndsWith("на", StringComparison.Ordinal) || t.EndsWith("ны", StringComparison.Ordinal))
            {
                string b = t.Substring(0, t.Length - 2);
                add(b + "ен"); add(t.Substring(0, t.Length - 1)); add(b + "на"); add(b + "ны");
            }
            else if (t.EndsWith("а", StringComparison.Ordinal) || t.EndsWith("ы", StringComparison.Ordinal) || t.EndsWith("о", StringComparison.Ordinal))
            {
                string b = t.Substring(0, t.Length - 1);
                add(b); add(b + "а"); add(b + "ы");
            }
            else if (!t.EndsWith("л", StringComparison.Ordinal) && "бвгджзклмнпрстфхцчшщ".IndexOf(t[t.Length - 1]) >= 0)
            {
                add(t + "ла"); add(t + "ли"); add(t + "а"); add(t + "ы");
            }
            return r;
        }

        // «я знал» / «я знала» — счётчики рода пользователя.
        public static bool Observe(string prev, string word, AppSettings s)
        {
            if (!Features.Gender || s == null || s.UserGender == 3) return false;
            if (Clean(prev) != "я" || string.IsNullOrEmpty(word)) return false;
            string v = WordProcessor.TrimNonLetters(word).ToLowerInvariant();
            if (v.Length < 2 || !v.All(char.IsLetter) || LayoutConverter.ScriptOf(v) != Lang.Ru) return false;
            double m = Bigrams.Count("он", v, Lang.Ru), f = Bigrams.Count("она", v, Lang.Ru);
            // Each strong «я» + verb pair adds one to a counter kept in the settings; true means a
            // counter changed.
            if (m >= MinPair && m >= Ratio * Math.Max(f, 1.0)) { s.GenderMaleSeen++; return true; }
            if (f >= MinPair && f >= Ratio * Math.Max(m, 1.0)) { s.GenderFemaleSeen++; return true; }
            return false;
        }
    }
}
