using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Humanizer;

namespace KeyReverse
{
    /// <summary>
    /// Регистр и число для Ctrl+Break: варианты слова или числа. Число словами — Humanizer,
    /// обратно (русские слова → цифры) — здесь.
    /// </summary>
    internal static class NumberWords
    {
        private static readonly string[] Units = "ноль один два три четыре пять шесть семь восемь девять десять одиннадцать двенадцать тринадцать четырнадцать пятнадцать шестнадцать семнадцать восемнадцать девятнадцать".Split(' ');
        private static readonly string[] Tens = "двадцать тридцать сорок пятьдесят шестьдесят семьдесят восемьдесят девяносто".Split(' ');
        private static readonly string[] Hundreds = "сто двести триста четыреста пятьсот шестьсот семьсот восемьсот девятьсот".Split(' ');

        /// <summary>Варианты: число цифрами ⇄ словами, затем строчные, Первая заглавная, ПРОПИСНЫЕ.</summary>
        public static List<string> Variants(string text, Lang lang)
        {
            var list = new List<string>();
            long? digits = Digits(text), words = digits == null ? Parse(text) : null;
            string basis = digits != null ? digits.Value.ToWords(new CultureInfo(lang == Lang.En ? "en" : "ru")) : text;
            if (words != null) list.Add(Format(words.Value));
            string low = basis.ToLowerInvariant();
            list.Add(low);
            list.Add(low.Length == 0 ? low : char.ToUpperInvariant(low[0]) + low.Substring(1));
            list.Add(basis.ToUpperInvariant());
            return list.Distinct().ToList();
        }

        /// <summary>12250 → «12 250».</summary>
        public static string Format(long n)
        {
            return n.ToString("#,0", new NumberFormatInfo { NumberGroupSeparator = " ", NumberGroupSizes = new[] { 3 } });
        }

        // «12 250» → 12250; не только цифры и пробелы — null
        private static long? Digits(string text)
        {
            string d = text.Replace(" ", "").Replace("\u00A0", "");
            long n;
            return d.Length > 0 && d.Length <= 18 && d.All(char.IsDigit) && long.TryParse(d, out n) ? n : (long?)null;
        }

        /// <summary>«двенадцать тысяч двести пятьдесят» → 12250 (регистр любой); не число — null.</summary>
        public static long? Parse(string text)
        {
            long total = 0, group = 0;
            var words = text.ToLowerInvariant().Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            foreach (var w in words)
            {
                long scale = Scale(w), v = Value(w);
                if (scale > 0) { total += (group == 0 ? 1 : group) * scale; group = 0; }
                else if (v >= 0) group += v;
                else return null;
            }
            return total + group;
        }

        /// <summary>Начало числа, кончающегося словом с позиции start: слова числа или группы цифр перед ним.</summary>
        public static int Start(string text, int start)
        {
            int e = start;
            while (e < text.Length && !char.IsWhiteSpace(text[e])) e++;
            bool digits = Digits(text.Substring(start, e - start)) != null;
            if (!digits && !IsWord(text.Substring(start, e - start))) return start;
            while (start > 1 && text[start - 1] == ' ')
            {
                int s = start - 1;
                while (s > 0 && !char.IsWhiteSpace(text[s - 1])) s--;
                string w = text.Substring(s, start - 1 - s);
                if (w.Length == 0 || (digits ? w.Length > 3 || Digits(w) == null : !IsWord(w))) break;
                start = s;
            }
            return start;
        }

        private static bool IsWord(string w) { w = w.ToLowerInvariant(); return Scale(w) > 0 || Value(w) >= 0; }

        private static long Value(string w)
        {
            if (w == "одна" || w == "одно") return 1;
            if (w == "две") return 2;
            int i = System.Array.IndexOf(Units, w);
            if (i >= 0) return i;
            i = System.Array.IndexOf(Tens, w);
            if (i >= 0) return (i + 2) * 10;
            i = System.Array.IndexOf(Hundreds, w);
            return i >= 0 ? (i + 1) * 100 : -1;
        }

        // тысяча, тысячи, тысяч; миллион(а, ов); миллиард(а, ов)
        private static long Scale(string w)
        {
            return w.StartsWith("тысяч") ? 1000 : w.StartsWith("миллиард") ? 1000000000L : w.StartsWith("миллион") ? 1000000 : 0;
        }
    }
}
