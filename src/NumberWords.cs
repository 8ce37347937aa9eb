using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Humanizer;

namespace KeyReverse
{
    /// <summary>
    /// Регистр и число для Ctrl+Break: варианты слова или числа (и суммы, проценты, даты). Число словами — Humanizer,
    /// обратно (русские слова → цифры) — здесь.
    /// </summary>
    internal static class NumberWords
    {
        private static readonly string[] Units = "ноль один два три четыре пять шесть семь восемь девять десять одиннадцать двенадцать тринадцать четырнадцать пятнадцать шестнадцать семнадцать восемнадцать девятнадцать".Split(' ');
        private static readonly string[] Tens = "двадцать тридцать сорок пятьдесят шестьдесят семьдесят восемьдесят девяносто".Split(' ');
        private static readonly string[] Hundreds = "сто двести триста четыреста пятьсот шестьсот семьсот восемьсот девятьсот".Split(' ');
        private static readonly CultureInfo Ru = new CultureInfo("ru");

        // цифрами до каретки: «12 250», «1 250,50 руб.», «15%», «01.02.2026», «1 февраля 2026 года»
        private static readonly Regex DigitsTail = new Regex(@"(?<!\S)(?:(?:\d{1,3} )*\d+(?:,\d\d)?(?: руб\.)?|\d+%|\d\d?\.\d\d?\.\d{4}|\d\d? (?:"
            + string.Join("|", Ru.DateTimeFormat.MonthGenitiveNames.Where(m => m != "")) + @") \d{4} года)$");

        /// <summary>Варианты: число цифрами ⇄ словами, затем строчные, Первая заглавная, ПРОПИСНЫЕ.</summary>
        public static List<string> Variants(string text, Lang lang)
        {
            var list = new List<string>();
            long? digits = Digits(text), words = digits == null ? Parse(text) : null;
            string spoken = digits == null ? Spoken(text) : null, written = spoken == null ? Written(text.ToLowerInvariant()) : null;
            string basis = digits != null ? digits.Value.ToWords(new CultureInfo(lang == Lang.En ? "en" : "ru")) : spoken ?? text;
            if (words != null) list.Add(Format(words.Value));
            if (written != null) list.Add(written);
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

        // «15%» → «пятнадцать процентов», «1 250,50 руб.» → «одна тысяча … рублей пятьдесят копеек», «01.02.2026» → «1 февраля 2026 года»; иначе null
        private static string Spoken(string text)
        {
            var m = Regex.Match(text, @"^(\d[\d ]*)%$");
            long? n = m.Success ? Digits(m.Groups[1].Value) : null;
            if (n != null) return n.Value.ToWords(Ru) + " " + Plural(n.Value, "процент", "процента", "процентов");
            m = Regex.Match(text, @"^(\d[\d ]*?)(?:,(\d\d))?( руб\.)?$");
            n = m.Success && (m.Groups[2].Success || m.Groups[3].Success) ? Digits(m.Groups[1].Value) : null;
            int k = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            if (n != null) return n.Value.ToWords(Ru) + " " + Plural(n.Value, "рубль", "рубля", "рублей")
                + (k > 0 ? " " + k.ToWords(GrammaticalGender.Feminine, Ru) + " " + Plural(k, "копейка", "копейки", "копеек") : "");
            System.DateTime d;
            return System.DateTime.TryParseExact(text, "dd.MM.yyyy", Ru, DateTimeStyles.None, out d) ? d.ToString("d MMMM yyyy", Ru) + " года" : null;
        }

        // обратно, из строчных: «пятнадцать процентов» → «15%», суммы — «1 250,50 руб.», даты — «01.02.2026»; иначе null
        private static string Written(string text)
        {
            var m = Regex.Match(text, @"^(.+) процент(?:а|ов)?$");
            long? n = m.Success ? Parse(m.Groups[1].Value) : null;
            if (n != null) return Format(n.Value) + "%";
            m = Regex.Match(text, @"^(.+?) рубл(?:ь|я|ей)(?: (.+) копе(?:йка|йки|ек))?$");
            n = m.Success ? Parse(m.Groups[1].Value) : null;
            long? k = m.Groups[2].Success ? Parse(m.Groups[2].Value) : 0;
            if (n != null && k != null && k < 100) return Format(n.Value) + (k > 0 ? "," + k.Value.ToString("00") : "") + " руб.";
            System.DateTime d;
            return System.DateTime.TryParseExact(text, "d MMMM yyyy 'года'", Ru, DateTimeStyles.None, out d) ? d.ToString("dd.MM.yyyy") : null;
        }

        // 1 процент, 2 процента, 5 процентов; 11–14 — как 5
        private static string Plural(long n, string one, string few, string many)
        {
            long u = n % 10;
            return n % 100 / 10 == 1 || u == 0 || u > 4 ? many : u == 1 ? one : few;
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
            var m = DigitsTail.Match(text.Substring(0, e));
            if (m.Success) return m.Index;
            if (!IsWord(text.Substring(start, e - start))) return start;
            while (start > 1 && text[start - 1] == ' ')
            {
                int s = start - 1;
                while (s > 0 && !char.IsWhiteSpace(text[s - 1])) s--;
                string w = text.Substring(s, start - 1 - s);
                if (w.Length == 0 || !IsWord(w)) break;
                start = s;
            }
            return start;
        }

        // слово числа или его процентов, рублей, копеек
        private static bool IsWord(string w) { w = w.ToLowerInvariant(); return Scale(w) > 0 || Value(w) >= 0 || Regex.IsMatch(w, "^(процент|рубл|копе)"); }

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
