using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace KeyReverse
{
    /// <summary>
    /// Что программа выучила сама: движок за LearnGate.Propose. Пишет прямо в живые списки
    /// SettingsStore.Current (LearnGate снимает с них снимок), не сохраняет и возвращает
    /// «Запомнено: …» или null, если нового нет. Слова хранятся в нижнем регистре, как их добавляет вкладка «Слова».
    /// Счётчик незнакомых слов для AutoLearnWords — зашифрованный learn.dat в папке данных.
    /// </summary>
    internal static class WordLearner
    {
        private const int Times = 3;                    // «после трёх верных наборов»
        private static readonly object Lock = new object();
        private static Dictionary<string, int> _counts;

        private static string FilePath { get { return Path.Combine(SettingsStore.DataDir, "learn.dat"); } }

        // Отменили автоматическое исправление или перевод слова — больше его не трогать.
        public static string Keep(string word)
        {
            AppSettings s = SettingsStore.Current;
            string w = Norm(word);
            if (w.Length == 0 || Has(s.UserWords, w)) return null;
            bool ch = Drop(s.LearnedConvert, c => Word(c) == w) | s.LearnedFixes.RemoveAll(f => Norm(f.Trigger) == w) > 0;
            return Add(s.LearnedKeep, w) || ch ? "Запомнено: «" + w + "» не трогать" : null;
        }

        // Отменили исправление опечатки — слово не опечатка (раскладку и регистр править можно).
        public static string NoTypo(string word)
        {
            AppSettings s = SettingsStore.Current;
            string w = Norm(word);
            if (w.Length == 0) return null;
            bool ch = s.LearnedFixes.RemoveAll(f => Norm(f.Trigger) == w) > 0;
            return Add(s.LearnedNoTypo, w) || ch ? "Запомнено: «" + w + "» не считать опечаткой" : null;
        }

        // Перевели слово вручную — переводить его само; typedIn — раскладка, в которой оно набрано («En:jr»).
        public static string Convert(string typed, Lang typedIn)
        {
            AppSettings s = SettingsStore.Current;
            string w = Norm(typed);
            if (w.Length == 0 || (typedIn != Lang.Ru && typedIn != Lang.En)) return null;
            bool ch = Drop(s.LearnedKeep, k => Norm(k) == w);
            return Add(s.LearnedConvert, typedIn + ":" + w) || ch ? "Запомнено: «" + w + "» переводить в другую раскладку" : null;
        }

        // Выбрали подсказку или стёрли исправление и набрали по-своему — исправлять typed на chosen.
        public static string Fix(string typed, string chosen)
        {
            AppSettings s = SettingsStore.Current;
            string t = Norm(typed), c = Norm(chosen);
            if (t.Length == 0 || c.Length == 0 || t == c) return null;
            if (s.LearnedFixes.Any(f => Norm(f.Trigger) == t && Norm(f.Text) == c)) return null;
            s.LearnedFixes.RemoveAll(f => Norm(f.Trigger) == t);
            Drop(s.LearnedKeep, k => Norm(k) == t); Drop(s.LearnedNoTypo, k => Norm(k) == t);
            s.LearnedFixes.Add(new Snippet { Trigger = t, Text = c });
            return "Запомнено: «" + t + "» исправлять на «" + c + "»";
        }

        // Слово набрано и оставлено как есть; valid — WordProcessor.Validity. Незнакомое словарю (false)
        // на третий раз попадает в «Не трогать» (при AutoLearnWords).
        public static string Typed(string word, bool? valid)
        {
            AppSettings s = SettingsStore.Current;
            string w = Norm(word);
            if (!s.AutoLearnWords || valid != false || w.Length < 2 || Has(s.UserWords, w) || Has(s.LearnedKeep, w)) return null;
            lock (Lock)
            {
                Dictionary<string, int> c = Counts();
                int n;
                c.TryGetValue(w, out n);
                if (++n < Times) c[w] = n; else c.Remove(w);
                Write(c);
                if (n < Times) return null;
            }
            s.LearnedKeep.Add(w);
            return "Запомнено: «" + w + "» не трогать";
        }

        // «Забыть всё, чему программа научилась»: списки чистит окно настроек, здесь — счётчик наборов.
        public static void Clear()
        {
            lock (Lock)
            {
                _counts = new Dictionary<string, int>();
                try { File.Delete(FilePath); } catch { }
            }
        }

        private static Dictionary<string, int> Counts()
        {
            if (_counts != null) return _counts;
            _counts = new Dictionary<string, int>();
            try
            {
                // чужой или испорченный файл — начинаем с нуля
                if (File.Exists(FilePath))
                    _counts = new JavaScriptSerializer().Deserialize<Dictionary<string, int>>(Secure.Unprotect(File.ReadAllText(FilePath, Encoding.ASCII))) ?? _counts;
            }
            catch { }
            return _counts;
        }

        private static void Write(Dictionary<string, int> c)
        {
            try { File.WriteAllText(FilePath, Secure.Protect(new JavaScriptSerializer().Serialize(c)), Encoding.ASCII); }
            catch { /* диск недоступен: счётчик живёт в памяти */ }
        }

        private static string Norm(string w) { return (w ?? "").Trim().ToLowerInvariant(); }
        private static string Word(string conv) { int i = (conv ?? "").IndexOf(':'); return i < 0 ? Norm(conv) : Norm(conv.Substring(i + 1)); }
        private static bool Has(List<string> list, string w) { return list.Any(x => string.Equals(Norm(x), w, StringComparison.OrdinalIgnoreCase)); }
        private static bool Add(List<string> list, string w) { if (Has(list, w)) return false; list.Add(w); return true; }
        private static bool Drop(List<string> list, Func<string, bool> match) { return list.RemoveAll(x => match(x)) > 0; }
    }
}
