using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace KeyReverse
{
    /// <summary>
    /// Личный словарь: свои слова, выученное «не менять», выученные переводы раскладки
    /// и названия программ. Слово отсюда считается настоящим словом своего языка.
    ///
    /// Снимок собирается из AppSettings и пересобирается в Use, когда источники изменились.
    /// </summary>
    internal static class PersonalWords
    {
        /// <summary>
        /// Stamp -1 forces the first Use to build. The snapshot is replaced whole, never edited, so
        /// readers holding an old one stay consistent.
        /// </summary>
        static volatile Snapshot _snap = new Snapshot { Stamp = -1 };

        // пересобираю снимок, только если отпечаток источников сменился
        public static void Use(AppSettings s)
        {
            if (s == null) return;
            int stamp = StampOf(s);
            // Two different sources can produce the same hash; then the old snapshot is kept until
            // something else changes.
            if (stamp != _snap.Stamp) _snap = Build(s, stamp);
        }

        // отпечаток: размеры и содержимое всех источников словаря
        static int StampOf(AppSettings s)
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + s.UserWords.Count;
                h = h * 31 + s.LearnedKeep.Count;
                h = h * 31 + s.LearnedConvert.Count;
                // App names count through their number and their names (summed, as the set has no
                // order), so one app replaced by another also triggers a rebuild.
                h = h * 31 + WordProcessor.AppNameCount();
                foreach (string a in WordProcessor.AppNamesSnapshot())
                    h += a.GetHashCode();
                foreach (string a in s.UserWords)
                    h = h * 31 + (a ?? "").GetHashCode();
                foreach (string a in s.LearnedKeep)
                    h = h * 31 + (a ?? "").GetHashCode();
                foreach (string a in s.LearnedConvert)
                    h = h * 31 + (a ?? "").GetHashCode();
                return h;
            }
        }

        static Snapshot Build(AppSettings s, int stamp)
        {
            Snapshot snap = new Snapshot { Stamp = stamp };
            foreach (string w in s.UserWords)
                Add(snap, w);
            foreach (string w in s.LearnedKeep)
                Add(snap, w);
            // у LearnedConvert формат «Ru:ghbdtn»/«En:руддщц» — в словарь идёт слово после перевода раскладки
            foreach (string p in s.LearnedConvert)
            {
                if (string.IsNullOrEmpty(p)) continue;
                int i = p.IndexOf(':');
                // Entries without a colon, or starting with one, are skipped.
                if (i <= 0) continue;
                // The prefix must be exactly "Ru" or "En", case-sensitive; anything else is
                // ignored.
                Lang l = p.Substring(0, i) == "Ru" ? Lang.Ru : p.Substring(0, i) == "En" ? Lang.En : Lang.None;
                if (l == Lang.None) continue;
                Add(snap, LayoutConverter.Convert(p.Substring(i + 1), l));
            }
            foreach (string w in WordProcessor.AppNamesSnapshot())
                Add(snap, w);
            return snap;
        }

        // только слова из букв (дефис внутри можно), от 3 до 30 знаков, с буквой по краям
        static void Add(Snapshot snap, string w)
        {
            if (string.IsNullOrEmpty(w)) return;
            w = w.Trim();
            // For example, "ab" or "e-" is rejected, while "кто-то" is accepted.
            if (w.Length < 3 || w.Length > 30 || !char.IsLetter(w[0]) || !char.IsLetter(w[w.Length - 1])) return;
            if (!w.All(ch => char.IsLetter(ch) || ch == '-')) return;
            Lang lang = LayoutConverter.ScriptOf(w);
            // Words whose script is mixed or unknown have no dictionary and are dropped.
            if (lang == Lang.None) return;
            var map = lang == Lang.Ru ? snap.Ru : snap.En;
            string key = Norm(w);
            // если слово выучено в двух обличьях — сберегаю то, где есть заглавные
            string cur;
            // The first spelling wins unless a later one has capitals where the stored one has
            // none; between two capitalized forms the first stays.
            if (!map.TryGetValue(key, out cur) || (!cur.Any(char.IsUpper) && w.Any(char.IsUpper)))
                map[key] = w;
        }

        static string Norm(string w)
        {
            // Keys are lower-case with ё folded to е, so "Ёлка" and "елка" share one entry.
            return w.ToLowerInvariant().Replace('ё', 'е');
        }

        static Dictionary<string, string> Dict(Lang l)
        {
            // The snapshot is read once so both the switch and the caller use the same instance
            // even if Use swaps it meanwhile.
            Snapshot snap = _snap;
            switch (l)
            {
                case Lang.En: return snap.En;
                case Lang.Ru: return snap.Ru;
                default: return null;
            }
        }

        public static bool Contains(string w, Lang l)
        {
            var map = Dict(l);
            return map != null && map.Count > 0 && !string.IsNullOrEmpty(w) && map.ContainsKey(Norm(w));
        }

        /// <summary>Написание слова из словаря, если в нём есть заглавные; иначе null.</summary>
        public static string Canon(string w, Lang l)
        {
            var map = Dict(l);
            string c;
            if (map == null || string.IsNullOrEmpty(w) || !map.TryGetValue(Norm(w), out c))
                return null;
            return c.Any(char.IsUpper) ? c : null;
        }

        /// <summary>Слова словаря, близкие по SpellGenerator.Distance к данному слову «как напечатал», с ценой набора.</summary>
        public static List<KeyValuePair<string, double>> Near(string s, Lang l)
        {
            var found = new List<KeyValuePair<string, double>>();
            var map = Dict(l);
            // Words shorter than 4 letters get no near matches at all.
            if (map == null || map.Count == 0 || string.IsNullOrEmpty(s) || s.Length < 4) return found;
            // две правки — только для слов от 6 букв, короче — одна
            int thr = s.Length >= 6 ? 2 : 1;
            foreach (string c in map.Keys)
            {
                // The input is compared as typed against normalized keys, so a case difference
                // alone can count as an edit.
                if (c == s || c.Length < 4 || Math.Abs(c.Length - s.Length) > thr) continue;
                // Hyphenated dictionary words are never offered as near matches.
                if (c.IndexOf('-') >= 0) continue;
                if (SpellGenerator.Distance(s, c, thr) <= thr)
                    found.Add(new KeyValuePair<string, double>(c, SpellService.TypingCost(s, c)));
            }
            return found;
        }

        public static int Count
        {
            get { Snapshot snap = _snap; return snap.Ru.Count + snap.En.Count; }
        }

        sealed class Snapshot
        {
            public int Stamp;
            public readonly Dictionary<string, string> Ru = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
