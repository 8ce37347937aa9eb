/*
 * Decides whether a lowercase word should be written as a proper name, and rewrites it while
 * keeping the punctuation around it. Apply runs Fix on a word's replacement text, or on each hint,
 * and marks the result as a case change. Fix strips punctuation with Core and handles the English
 * pronoun I. It then tries, in order, the user's own words, the spelling dictionary (vetoed by the
 * typo test in FrequentEnough), the fixed Russian name list and the neighbouring words in
 * ByContext. PrevFix works backwards: when the current word is a capitalized patronymic, it
 * returns the name before it capitalized. The word lists are static read-only sets shared by every
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KeyReverse
{
    /// Имена собственные. Слово, написанное со строчной, получает большую букву в таких случаях:
    ///
    /// 1. «Мои слова» знают его с большой буквы;
    /// 2. словарь знает его только с большой буквы, и оно не похоже на опечатку
    ///    в частом слове;
    /// 3. это заведомое русское имя;
    /// 4. на имя указывает соседнее слово: «зовут Вера», «господин Роман»,
    ///    фамилия рядом с именем.
    ///
    /// Слово из «Моих слов», записанное без большой буквы, не меняется никогда.
    internal static class ProperNames
    {
        /// <summary>
        /// Returns r untouched when the feature is off, the settings are missing or r is a snippet.
        /// Otherwise it returns r with its text capitalized, or a new case-only result when r was
        /// null and the word needs a capital.
        /// </summary>
        public static ProcessResult Apply(string word, ProcessResult r, string prevWord,
            string prevWord2, AppSettings s)
        {
            if (!Features.ProperNames || s == null || !s.ProperNames ||
                r != null && r.IsSnippet) return r;
            // Any exception is logged and the incoming result is returned unchanged, so a failure
            // here never drops an earlier correction.
            try
            {
                if (r != null && r.IsHint)
                {
                    if (r.Hints != null)
                    {
                        string why;
                        // Each hint is fixed on its own, and Distinct then merges hints that
                        // became equal: "вера" and "Вера" both end up as one "Вера". Null hints
                        // stay null, and the per-hint reasons are discarded.
                        r.Hints = r.Hints
                            .Select(h => h != null ? Fix(h, prevWord, prevWord2, s, out why) ?? h : null)
                            .Distinct().ToArray();
                    }
                    return r;
                }
                // Works on the text an earlier step already produced, if any, so a spelling
                // correction is capitalized rather than the raw input.
                string w = r != null ? r.NewText : word;
                // Fix looks at one word only, so texts containing a space are passed through.
                if (string.IsNullOrEmpty(w) || w.IndexOf(' ') >= 0) return r;
                string reason;
                string capitalized = Fix(w, prevWord, prevWord2, s, out reason);
                if (capitalized == null || capitalized == w) return r;
                Diag.Write("  большая буква: " + reason + " → " + Diag.Word(capitalized));
                // No earlier step changed the word, so a fresh result carries only the case
                // change.
                if (r == null) return new ProcessResult { NewText = capitalized, Kind = ChangeKind.Case,
                    Feat = "имя" };
                r.NewText = capitalized;
                // An earlier, stronger kind such as a spelling fix is kept; only a no-op kind
                // becomes Case.
                if (r.Kind == ChangeKind.None) r.Kind = ChangeKind.Case;
                // Feature tags accumulate comma-separated: an existing "x" becomes "x,имя".
                r.Feat = string.IsNullOrEmpty(r.Feat) ? "имя" : r.Feat + ",имя";
                return r;
            }
            catch (Exception e) { ErrorLog.Write(e); return r; }
        }

        /// Исправленное написание или null, если менять нечего; reason — причина исправления.
        public static string Fix(string text, string prev, string prev2, AppSettings s,
            out string reason)
        {
            reason = null;
            int a, b;
            // a and b bound the core inside text so Put can splice it back. For "«вера»," the core
            // is "вера", with a=1 and b=5.
            string core = Core(text, out a, out b);
            // Text made only of stripped punctuation has no core.
            if (core == null) return null;
            // Отдельное английское I и его сокращения
            if (core == "i" || IContractions.Contains(core))
            {
                // В скобках I не поднимается
                if (text.IndexOf(')') >= 0 || text.IndexOf('(') >= 0) return null;
                int pa, pb;
                string p = Core(prev ?? "", out pa, out pb);
                // A previous token with no letters, such as "=" in "x = i", marks i as a variable.
                if (p != null && !p.Any(ch => char.IsLetter(ch))) return null;
                // После русского слова или после слова из программного кода («for i»)
                // это не местоимение
                if (p != null && (LayoutConverter.ScriptOf(p) == Lang.Ru ||
                                  CodeBeforeI.Contains(p.ToLowerInvariant()))) return null;
                reason = "английское I";
                return Put(text, a, b, "I" + core.Substring(1));
            }
            // Words ending or starting in a digit or symbol are left alone.
            if (!char.IsLetter(core[0]) || !char.IsLetter(core[core.Length - 1])) return null;
            // Только буквы, дефис и апостроф, и все буквы строчные
            if (!core.All(ch => char.IsLetter(ch) || ch == '-' || ch == '\'')) return null;
            // A word with any capital letter is treated as typed on purpose and never changed.
            if (!core.Where(char.IsLetter).All(char.IsLower)) return null;
            Lang lg = LayoutConverter.ScriptOf(core);
            // Words whose script ScriptOf reports as None are skipped.
            if (lg == Lang.None) return null;
            // Свои слова первыми: полное совпадение с записанной с большой буквы — это
            // и есть имя, знание пользователя важнее встроенного словаря
            string learned = s.UserWords.FirstOrDefault(u => u != null &&
                u.Length == core.Length && string.Equals(u, core, StringComparison.OrdinalIgnoreCase)
                && u.Any(ch => char.IsUpper(ch)));
            // The learned spelling is copied exactly, so inner capitals survive as the user wrote
            // them.
            if (learned != null) { reason = "так записано в «Моих словах»"; return Put(text, a, b, learned); }
            if (WordProcessor.IsUserWord(core, s)) return null;   // явный запрет
            if (core.Length < 3) return null;
            if (ItWords.Is(core, lg)) return null;
            // Abbreviations skip the dictionary lookup entirely.
            string dict = WordProcessor.IsAbbreviation(core, lg) ? null : DictProper(core, lg);
            if (dict != null)
            {
                // A dictionary-proper word that looks like a typo falls through to the name lists
                // and context instead of being capitalized.
                if (!FrequentEnough(core, lg)) dict = null;        // похоже на опечатку в частом слове
                else
                {
                    reason = "имя или название (словарь знает его только с большой буквы)";
                    return Put(text, a, b, dict);
                }
            }
            // The fixed name list is checked only for words in Russian script.
            if (lg == Lang.Ru && NamesOnly.Contains(core))
                { reason = "имя"; return Put(text, a, b, Title(core)); }
            string ctx = ByContext(core, lg, prev, prev2);
            if (ctx != null) { reason = ctx; return Put(text, a, b, Title(core)); }
            return null;
        }

        /// Следующее слово — отчество с большой буквы (Вера Петровна): имя перед ним
        /// тоже пишется с большой.
        public static string PrevFix(string prevText, string curText, AppSettings s)
        {
            if (!Features.ProperNames || s == null || !s.ProperNames ||
                string.IsNullOrEmpty(prevText) || string.IsNullOrEmpty(curText)) return null;
            try
            {
                int pa, pb, ca, cb;
                string pc = Core(prevText, out pa, out pb), cc = Core(curText, out ca, out cb);
                // pb must equal the text length, so trailing punctuation after the name ("вера,
                // Петровна") breaks the link.
                if (pc == null || cc == null || pb != prevText.Length) return null;
                // All(char.IsLower) also rejects hyphens and apostrophes in the name, and the next
                // word must already begin with a capital.
                if (!pc.All(char.IsLower) || !char.IsUpper(cc[0])) return null;
                // Имя из списков и только перед отчеством
                // Only listed names are raised, and only when the next word has a patronymic
                // ending.
                if (!AmbiguousNames.Contains(pc) && !NamesOnly.Contains(pc)) return null;
                // For "Петровна", the lowercase "петровна" has 8 letters and ends in "овна", so it
                // counts as a patronymic.
                if (!IsPatronymic(cc.ToLowerInvariant())) return null;
                if (WordProcessor.IsUserWord(pc, s)) return null;
                // Opening punctuation is kept: "(вера" becomes "(Вера".
                return prevText.Substring(0, pa) + Title(pc) + prevText.Substring(pb);
            }
            catch (Exception e) { ErrorLog.Write(e); return null; }
        }

        // Написание с большой буквы, если словарь знает слово только так
        private static string DictProper(string core, Lang lg)
        {
            // The word is not proper if its lowercase form is valid or the check gives no answer
            // (null).
            if (SpellService.IsValidExact(core, lg) != false) return null;
            string title = Title(core);
            if (SpellService.IsValidExact(title, lg) == true) return title;
            // Index above zero excludes a leading hyphen. Capitalizing each part covers
            // "санкт-петербург" → "Санкт-Петербург", which Title alone would make
            // "Санкт-петербург".
            if (core.IndexOf('-') > 0)
            {
                // Empty segments from doubled hyphens are kept as they are.
                string parts = string.Join("-", core.Split('-').Select(p => p.Length > 0 ? Title(p) : p));
                if (parts != title && SpellService.IsValidExact(parts, lg) == true) return parts;
            }
            return null;
        }

        // Сокращения с английским I: i'm → I'm
        private static readonly HashSet<string> IContractions = new HashSet<string>
            { "i'm", "i'll", "i've", "i'd", "i’m", "i’ll", "i’ve", "i’d" };

        // Слова программного кода, после которых «i» — переменная, а не местоимение
        private static readonly HashSet<string> CodeBeforeI = new HashSet<string>
            { "for", "int", "let", "var", "each", "foreach", "const", "auto", "long",
              "size_t", "def", "val", "dim" };

        /// <summary>
        /// Lowercase words that announce a name. They are compared with the lowercased core of the
        /// previous word.
        /// </summary>
        private static readonly HashSet<string> Triggers = new HashSet<string>
        {
            "зовут", "звали", "звать", "зовите", "имя", "имени", "именем", "господин",
            "госпожа", "господина", "госпожи", "гражданин", "гражданка", "товарищ",
            "мистер", "миссис", "мисс", "тётя", "тетя", "дядя", "тёти", "тети", "дяди",
            "уважаемый", "уважаемая", "уважаемой", "уважаемому",
            "mr", "mrs", "ms", "miss", "dr", "dear", "named", "uncle", "aunt", "sir"
        };

        /// <summary>
        /// Names that double as ordinary words ("вера", "роман"). Fix never raises them alone, only
        /// through ByContext or before a patronymic in PrevFix.
        /// </summary>
        internal static readonly HashSet<string> AmbiguousNames = new HashSet<string>
        {
            "вера", "надежда", "любовь", "роман", "лев", "слава", "роза", "лилия", "майя",
            "мила", "соня", "паша", "катя", "коля", "валя", "люба", "сева", "тема", "тёма",
            "марка", "максима", "ника", "виктория", "диана", "алла", "нина", "клара", "дина",
            "ян", "яна", "зоя", "ева", "света", "арина", "лада", "белла", "капитолина",
            "ангелина", "ия", "лука", "фома", "кузьма", "тихон", "добрыня", "ярослава",
            "мирон", "лиана", "лина", "ира", "тоня", "дуся", "гуля", "тома", "рита",
            "регина", "ада", "ася", "аля", "уля", "оля", "тая", "стас", "влад", "гоша",
            "тимоша"
        };

        // Заведомо имена: даже без контекста и после фамилии
        internal static readonly HashSet<string> NamesOnly = new HashSet<string>
        {
            "александр", "алексей", "анатолий", "андрей", "антон", "аркадий", "арсений",
            "артём", "артем", "артур", "богдан", "борис", "вадим", "валентин", "валерий",
            "василий", "виктор", "виталий", "владимир", "владислав", "всеволод", "вячеслав",
            "геннадий", "георгий", "глеб", "григорий", "даниил", "данил", "денис", "дмитрий",
            "евгений", "егор", "емельян", "захар", "иван", "игорь", "илья", "кирилл",
            "константин", "леонид", "макар", "максим", "марк", "матвей", "михаил", "никита",
            "николай", "олег", "павел", "пётр", "петр", "руслан", "святослав", "семён",
            "семен", "сергей", "станислав", "степан", "тимофей", "тимур", "фёдор", "федор",
            "филипп", "эдуард", "юрий", "ярослав", "ринат", "рустам", "ильдар", "альберт",
            "эльдар", "марат", "азат", "айдар", "ростислав", "мстислав", "вениамин",
            "ефим", "яков", "савелий", "прохор", "платон", "демид",
            "александра", "алёна", "алена", "алина", "анастасия", "анна", "антонина",
            "валентина", "валерия", "варвара", "вероника", "галина", "дарья", "евгения",
            "екатерина", "елена", "елизавета", "жанна", "инна", "ирина", "карина", "кира",
            "кристина", "ксения", "лариса", "лидия", "людмила", "маргарита", "марина",
            "мария", "милана", "наталья", "наталия", "оксана", "ольга", "полина", "раиса",
            "светлана", "софия", "софья", "таисия", "тамара", "татьяна", "ульяна", "юлия",
            "эльвира", "гульнара", "диляра", "снежана", "злата", "василиса", "есения",
            "алиса", "олеся", "эвелина",
            // разговорные и уменьшительные
            "вася", "петя", "ваня", "вова", "володя", "дима", "миша", "саша", "женя",
            "лёша", "леша", "серёжа", "сережа", "андрюша", "костя", "толя", "юра", "гриша",
            "федя", "лёня", "леня", "витя", "гена", "боря", "вадик",
            "маша", "даша", "наташа", "таня", "аня", "лена", "надя", "настя", "юля",
            "ксюша", "вика", "лиза", "галя", "люда", "катюша", "танюша",
            // уменьшительные с суффиксом
            "машенька", "сашенька", "оленька",
            "серёга", "серега"
        };

        // Английские имена, совпадающие с обычными словами: именем становятся только
        // по контексту («Mr», «named», «my name is»), и только в английском тексте
        private static readonly HashSet<string> EnNames = new HashSet<string>
        {
            "will", "mark", "bill", "rose", "may", "jack", "frank", "grace", "joy", "hope",
            "max", "ray", "dawn", "faith", "ruby", "april", "john", "peter", "pat", "rob",
            "bob", "sue", "sandy", "summer", "victor", "sky", "angel", "lily", "daisy",
            "amber", "crystal", "chase", "hunter", "gene", "art", "dean"
        };

        /// <summary>
        /// Used by LooksSurname, which also needs at least two letters before the ending.
        /// </summary>
        private static readonly string[] SurnameEnds =
            { "ов", "ова", "ев", "ева", "ёв", "ёва", "ин", "ина", "ын", "ына", "ский",
              "ская", "цкий", "цкая", "енко", "ук", "юк", "чук", "ян", "янц", "дзе", "швили" };

        /// <summary>
        /// Includes case forms such as "овича" and "евне", so inflected patronymics are recognized
        /// too.
        /// </summary>
        private static readonly string[] PatronymicEnds = { "ович", "евич", "ьич", "овна",
            "евна", "ична", "инична", "овича", "евича", "овны", "евны", "ичны", "овичу",
            "евичу", "овне", "евне", "ичне" };

        private static bool FrequentEnough(string lw, Lang lg)
        {
            // A word with no rank, or an English word ranked beyond 20000, is not trusted as a
            // proper name.
            int rk = FreqModel.RankX(lw, lg);
            if (rk <= 0 || lg == Lang.En && rk > 20000) return false;
            string alpha = lg == Lang.Ru ? "абвгдеёжзийклмнопрстуфхцчшщъыьэюя"
                                         : "abcdefghijklmnopqrstuvwxyz";
            Func<string, bool> explainsTypo = v =>
            {
                int vr = FreqModel.RankX(v, lg);
                // An edit explains a typo if it gives a valid word ranked within 15000 and more
                // than five times more frequent. For rk=9000, a variant ranked 1000 qualifies
                // (5000 < 9000), but one ranked 2000 does not. The 5L multiplier keeps the product
                // in long.
                return vr > 0 && vr <= 15000 && vr * 5L < rk && SpellService.IsValidExact(v, lg) == true;
            };
            // У форм известного русского имени правки проверяются только в основе,
            // окончание не трогается
            int floor = lw.Length + 1;
            // For "мариной", the name "марина" gives the stem "марин" and floor 5, so only the
            // first five positions are edited and the ending "ой" is left alone.
            if (lg == Lang.Ru)
                foreach (string nm in NamesOnly)
                    if (nm.Length >= 4 && lw.Length <= nm.Length + 2 &&
                        lw.StartsWith(nm.Substring(0, nm.Length - 1), StringComparison.Ordinal))
                        floor = Math.Min(floor, nm.Length - 1);
            // The bound includes lw.Length so that an insertion at the end is tried. Deletion and
            // substitution are guarded against that last index.
            for (int i = 0; i <= lw.Length; i++)
            {
                if (i >= floor) break;
                // The four edits tried at each position are deletion, swap with the next letter,
                // insertion and substitution. Any one that explains a typo rejects the word.
                if (i < lw.Length && explainsTypo(lw.Remove(i, 1))) return false;
                if (i + 1 < lw.Length &&
                    explainsTypo(lw.Substring(0, i) + lw[i + 1] + lw[i] + lw.Substring(i + 2)))
                    return false;
                foreach (char c in alpha)
                {
                    if (explainsTypo(lw.Insert(i, c.ToString()))) return false;
                    if (i < lw.Length && c != lw[i] &&
                        explainsTypo(lw.Substring(0, i) + c + lw.Substring(i + 1)))
                        return false;
                }
            }
            // No single edit leads to a much more frequent valid word.
            return true;
        }

        private static string ByContext(string core, Lang lg, string prev, string prev2)
        {
            int a, b;
            // A null prev yields a null core, so prev.Length is read only when prev exists.
            string p = Core(prev ?? "", out a, out b);
            if (p == null || b != prev.Length) return null;   // между словами не должно быть знаков
            string lp = p.ToLowerInvariant();
            bool inNameList = AmbiguousNames.Contains(core) || NamesOnly.Contains(core) ||
                      lg == Lang.En && EnNames.Contains(core);
            // Besides the triggers, "name is" before an English name counts: in "my name is will",
            // "will" becomes "Will".
            if (inNameList && (Triggers.Contains(lp) ||
                lp == "is" && string.Equals(Core(prev2 ?? "", out a, out b), "name", StringComparison.OrdinalIgnoreCase)))
                return "имя после «" + p + "»";
            // Фамилия после имени и имя после фамилии: только в русском тексте и только
            // после слова с большой буквы
            if (lg != Lang.Ru || LayoutConverter.ScriptOf(p) != Lang.Ru || !char.IsUpper(p[0]) ||
                p.Length < 3 || !p.Skip(1).All(ch => char.IsLower(ch) || ch == '-'))
                return null;
            // At this point the previous word is Russian, capitalized and at least three letters
            // long. "Иван петров" gives "Петров" if "петров" is not among the 10000 most frequent
            // words, and "Петров иван" gives "Иван".
            bool prevIsName = NamesOnly.Contains(lp) || AmbiguousNames.Contains(lp);
            bool surname = !prevIsName && LooksSurname(lp);
            if (prevIsName && LooksSurname(core) && !CommonWord(core)) return "фамилия после имени";
            if (surname && inNameList) return "имя после фамилии";
            return null;
        }

        // Окончание фамилии, а перед ним еще хотя бы две буквы
        private static bool LooksSurname(string lw) =>
            lw.Length >= 4 && SurnameEnds.Any(x => lw.Length > x.Length + 1 && lw.EndsWith(x, StringComparison.Ordinal));
        /// <summary>
        /// At least seven letters are needed, so the short "ильич" is not counted even though it
        /// ends in "ьич".
        /// </summary>
        private static bool IsPatronymic(string lw) =>
            lw.Length >= 7 && PatronymicEnds.Any(x => lw.EndsWith(x, StringComparison.Ordinal));

        // Частое слово фамилией рядом с именем не считается
        private static bool CommonWord(string lw)
        {
            // Uses Rank rather than RankX, and a rank from 1 to 10000 counts as common.
            int r = FreqModel.Rank(lw, Lang.Ru);
            return r > 0 && r <= 10000;
        }

        /// <summary>
        /// Only the first character is uppercased; the rest is kept as given.
        /// </summary>
        private static string Title(string w) =>
            w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1);

        /// <summary>
        /// Replaces the span from a up to b with the new core.
        /// </summary>
        private static string Put(string text, int a, int b, string core) =>
            text.Substring(0, a) + core + text.Substring(b);

        /// <summary>
        /// Strips opening quotes and brackets from the front and closing punctuation from the back.
        /// a is the core's start and b its end, exclusive. Returns null when nothing remains.
        /// </summary>
        private static string Core(string word, out int a, out int b)
        {
            a = 0; b = word.Length;
            while (a < b && "«\"'(„“[".IndexOf(word[a]) >= 0) a++;
            while (b > a && ".,!?:;…»\"')”]".IndexOf(word[b - 1]) >= 0) b--;
            return b > a ? word.Substring(a, b - a) : null;
        }
    }
}
