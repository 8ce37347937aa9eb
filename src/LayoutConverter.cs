namespace KeyReverse
{
    /// <summary>
    /// Те же клавиши в другой раскладке: US (0409) ⇄ русская ЙЦУКЕН (0419), с Shift и знаками.
    /// «ghbdtn» → «привет», «,tp» → «без», «руддщ» → «hello». Чего нет в таблице, остаётся как есть.
    /// </summary>
    internal static class LayoutConverter
    {
        private const string EnKeys = "`qwertyuiop[]asdfghjkl;'zxcvbnm,./~QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>?@#$^&|";
        private const string RuKeys = "ёйцукенгшщзхъфывапролджэячсмитьбю.ЁЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮ,\"№;:?/";

        /// <summary>from — раскладка, в которой текст набран; результат — то, что дали бы те же клавиши в другой.</summary>
        public static string Convert(string text, Lang from)
        {
            if (string.IsNullOrEmpty(text) || (from != Lang.Ru && from != Lang.En)) return text;
            string src = from == Lang.En ? EnKeys : RuKeys, dst = from == Lang.En ? RuKeys : EnKeys;
            var r = new char[text.Length];
            int letters = 0, upper = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsLetter(c)) { letters++; if (char.IsUpper(c)) upper++; }
                int k = src.IndexOf(c);
                r[i] = k >= 0 ? dst[k] : c;
            }
            string s = new string(r);
            // Слово капсом (Caps Lock): клавиши знаков дают тогда заглавные буквы, «`KRF» → «ЁЛКА».
            return letters >= 2 && upper == letters ? s.ToUpperInvariant() : s;
        }

        /// <summary>Ru — все буквы кириллица, En — все латиница; нет букв или смесь — None.</summary>
        public static Lang ScriptOf(string text)
        {
            bool ru = false, en = false;
            foreach (char c in text ?? "")
            {
                if (!char.IsLetter(c)) continue;
                if (c >= '\u0400' && c <= '\u04FF') ru = true;
                else if (c < '\u0250') en = true;
                else return Lang.None;
            }
            return ru == en ? Lang.None : ru ? Lang.Ru : Lang.En;
        }

        public static Lang Other(Lang l)
        {
            return l == Lang.Ru ? Lang.En : l == Lang.En ? Lang.Ru : Lang.None;
        }
    }
}
