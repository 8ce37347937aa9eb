using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using WeCantSpell.Hunspell;

namespace KeyReverse
{
    // Проверка орфографии в том виде, в каком её зовёт SpellService. Эта версия — со встроенными
    // словарями Hunspell (ru_RU, en_US), от Windows не зависит.

    internal enum CORRECTIVE_ACTION
    {
        CORRECTIVE_ACTION_NONE = 0,
        CORRECTIVE_ACTION_GET_SUGGESTIONS = 1,
        CORRECTIVE_ACTION_REPLACE = 2,
        CORRECTIVE_ACTION_DELETE = 3,
    }

    internal interface ISpellingError
    {
        CORRECTIVE_ACTION CorrectiveAction { get; }
        string Replacement { get; }
    }

    internal interface IEnumSpellingError
    {
        /// <summary>0 — ошибка выдана, 1 — ошибок больше нет (err = null).</summary>
        int Next(out ISpellingError err);
    }

    internal interface IEnumString
    {
        /// <summary>0 — выдано celt строк, 1 — меньше (список кончился).</summary>
        int Next(int celt, string[] rgelt, IntPtr pceltFetched);
    }

    internal interface ISpellChecker
    {
        IEnumSpellingError Check(string text);
        IEnumString Suggest(string word);
    }

    internal interface ISpellCheckerFactory
    {
        /// <summary>1, если словарь языка есть, иначе 0.</summary>
        int IsSupported(string languageTag);
        ISpellChecker CreateSpellChecker(string languageTag);
    }

    /// <summary>Словари лежат в программе (ресурсы ru_RU.dic.gz, ru_RU.aff.gz, en_US.…), грузятся по первому запросу.</summary>
    internal sealed class SpellCheckerFactoryClass : ISpellCheckerFactory
    {
        private static readonly Dictionary<string, WordList> Loaded = new Dictionary<string, WordList>();

        private static WordList Load(string tag)
        {
            string name = tag == "ru-RU" ? "ru_RU" : tag == "en-US" ? "en_US" : null;
            if (name == null) return null;
            lock (Loaded)
            {
                if (Loaded.TryGetValue(name, out var w)) return w;
                var asm = Assembly.GetExecutingAssembly();
                using (var dic = asm.GetManifestResourceStream(name + ".dic.gz"))
                using (var aff = asm.GetManifestResourceStream(name + ".aff.gz"))
                {
                    if (dic == null || aff == null) return Loaded[name] = null;
                    using (var d = new GZipStream(dic, CompressionMode.Decompress))
                    using (var a = new GZipStream(aff, CompressionMode.Decompress))
                        return Loaded[name] = WordList.CreateFromStreams(d, a);
                }
            }
        }

        public int IsSupported(string languageTag) { return Load(languageTag) != null ? 1 : 0; }

        public ISpellChecker CreateSpellChecker(string languageTag)
        {
            var w = Load(languageTag);
            if (w == null) throw new ArgumentException("нет словаря " + languageTag);
            return new Checker(w);
        }

        private sealed class Checker : ISpellChecker
        {
            private readonly WordList _words;
            public Checker(WordList words) { _words = words; }

            // Одно слово — одна ошибка «нужны варианты»; готовой замены словарь не даёт.
            public IEnumSpellingError Check(string text)
            {
                var errors = new List<ISpellingError>();
                if (!string.IsNullOrEmpty(text) && !_words.Check(text)) errors.Add(new Error());
                return new Errors(errors);
            }

            // Для верного слова — само слово, как у проверки Windows.
            public IEnumString Suggest(string word)
            {
                if (string.IsNullOrEmpty(word)) return new Strings(new List<string>());
                return new Strings(_words.Check(word) ? new List<string> { word } : _words.Suggest(word).ToList());
            }
        }

        private sealed class Error : ISpellingError
        {
            public CORRECTIVE_ACTION CorrectiveAction { get { return CORRECTIVE_ACTION.CORRECTIVE_ACTION_GET_SUGGESTIONS; } }
            public string Replacement { get { return null; } }
        }

        private sealed class Errors : IEnumSpellingError
        {
            private readonly List<ISpellingError> _items;
            private int _i;
            public Errors(List<ISpellingError> items) { _items = items; }
            public int Next(out ISpellingError err)
            {
                err = _i < _items.Count ? _items[_i++] : null;
                return err != null ? 0 : 1;
            }
        }

        private sealed class Strings : IEnumString
        {
            private readonly List<string> _items;
            private int _i;
            public Strings(List<string> items) { _items = items; }
            public int Next(int celt, string[] rgelt, IntPtr pceltFetched)
            {
                int n = 0;
                while (n < celt && _i < _items.Count) rgelt[n++] = _items[_i++];
                if (pceltFetched != IntPtr.Zero) System.Runtime.InteropServices.Marshal.WriteInt32(pceltFetched, n);
                return n == celt ? 0 : 1;
            }
        }
    }
}
